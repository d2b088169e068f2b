/*
 * Turns a TraceStream value into a stream name by formatting a stored template with the caller's
 * arguments. The template table is a static dictionary that is built on first use. For example,
 * ExceptionInstance with argument 42 gives "ExceptionInstance.42". A value with no template, or a
 * formatting error, gives null, and the error is logged through CTrace.
 */
using System;
using System.Collections.Generic;

namespace DalroMex
{
    public static class CTraceStream
    {
        #region Init
        static void vInit()
        {
            try
            {
                // Built once; later calls return at once.
                if (aStreamNames != null)
                    return;
                // Filled before it is shared, so another thread never sees it half made.
                Dictionary<TraceStream, string> d = new Dictionary<TraceStream, string>();
                d.Add(TraceStream.ExceptionInstance, @"ExceptionInstance.{0}");
                d.Add(TraceStream.ExceptionInstanceMiniDump, @"ExceptionInstance.{0}.MiniDump");
                aStreamNames = d;
            }
            catch (Exception ex)
            {
                CTrace.vLogException(ex);
            }
        }
        #endregion
        public enum TraceStream
        {
            ExceptionInstance,
            ExceptionInstanceMiniDump
        }
        public static string strStreamName(TraceStream s, params object[] a)
        {
            try
            {
                vInit();
                if (aStreamNames.ContainsKey(s))
                {
                    // Extra arguments beyond {0} are ignored, while a missing one throws and the
                    // method returns null.
                    return string.Format(aStreamNames[s], a);
                }
            }
            catch (Exception ex)
            {
                CTrace.vLogException(ex);
            }
            return null;
        }
        static Dictionary<TraceStream, string> aStreamNames = null;
    }
}
