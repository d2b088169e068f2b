using System;
using System.Collections.Generic;
using System.IO;

namespace DalroMex
{
    /// <summary>
    /// Named streams of a file, "&lt;file&gt;:&lt;stream&gt;": an alternate data stream on NTFS,
    /// elsewhere a file of that name beside the log. 0 means success; a failure returns its
    /// HRESULT.
    /// </summary>
    public static class CNTFSSTream
    {
        /// <summary>
        /// Holds each FileStream while the caller keeps only the raw handle; otherwise the stream
        /// could be finalized and its handle closed.
        /// </summary>
        private static Dictionary<IntPtr, FileStream> dctOpenFiles = new Dictionary<IntPtr, FileStream>();

        private static string strStreamPath(string strFilePath, string strStreamName)
        {
            return (strFilePath + ":" + strStreamName);
        }

        public static int hrAppendNTFSStream(string strFilePath, string strStreamName, byte[] ab)
        {
            try
            {
                // FileMode.Append creates the stream when missing and writes after its existing
                // bytes.
                using (FileStream fs = new FileStream(strStreamPath(strFilePath, strStreamName), FileMode.Append, FileAccess.Write))
                {
                    fs.Write(ab, 0, ab.Length);
                }
                return (0);
            }
            catch (Exception e)
            {
                CTrace.vLastResortLog("hrAppendNTFSStream", "Exception " + e);
                return (e.HResult);
            }
        }

        public static int hrAppendNTFSStream(string strFilePath, string strStreamName, long lValue)
        {
            // Appends the eight bytes of the long in machine byte order, little-endian on x86 and
            // x64.
            return (hrAppendNTFSStream(strFilePath, strStreamName, BitConverter.GetBytes(lValue)));
        }

        public static int hrReadNTFSStream(string strFilePath, string strStreamName, out byte[] ab)
        {
            // ab stays null on any failure.
            ab = null;
            try
            {
                ab = File.ReadAllBytes(strStreamPath(strFilePath, strStreamName));
                return (0);
            }
            catch (Exception e)
            {
                CTrace.vLastResortLog("hrReadNTFSStream", "Exception " + e);
                return (e.HResult);
            }
        }

        /// <summary>
        /// Creates the stream for writing. The handle stays open until vCloseHandle.
        /// </summary>
        public static int hrCreateFile(string strFilePath, string strStreamName, out IntPtr hFile)
        {
            hFile = IntPtr.Zero;
            try
            {
                FileStream fs = new FileStream(strStreamPath(strFilePath, strStreamName), FileMode.Create, FileAccess.Write);
                // The raw handle value is the dictionary key that vCloseHandle looks the stream up
                // by.
                hFile = fs.SafeFileHandle.DangerousGetHandle();
                lock (dctOpenFiles)
                {
                    dctOpenFiles[hFile] = fs;
                }
                return (0);
            }
            catch (Exception e)
            {
                CTrace.vLastResortLog("hrCreateFile", "Exception " + e);
                return (e.HResult);
            }
        }

        public static void vCloseHandle(IntPtr hFile)
        {
            lock (dctOpenFiles)
            {
                FileStream fs;
                // An unknown or already closed handle is ignored, so closing twice does nothing.
                if (dctOpenFiles.TryGetValue(hFile, out fs))
                {
                    dctOpenFiles.Remove(hFile);
                    fs.Close();
                }
            }
        }
    }
}
