using System;
using System.IO;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.Threading;

namespace DalroMex
{
    /// <summary>
    /// Settings and state shared by the trace classes. The host program names itself through
    /// strPathCompany and strPathApplication before it logs.
    /// </summary>
    public static class CGlobal
    {
        public static string strPathCompany = "DalroMex";
        public static string strPathApplication = null;

        public static AutoResetEvent evtShutdown = new AutoResetEvent(false);

        public static bool bShutdown = false;

        /// <summary>
        /// The folder under CommonApplicationData\company\application, created when missing.
        /// </summary>
        public static string strPath(string strFolder)
        {
            string strFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\" + strPathCompany + @"\" + strPathApplication + @"\" + strFolder;
            if (!Directory.Exists(strFolderPath))
                Directory.CreateDirectory(strFolderPath);

            return (strFolderPath);
        }

        public static bool IsOffline
        {
            get { return (!NetworkInterface.GetIsNetworkAvailable()); }
        }

        /// <summary>
        /// 0 (System Account) when the process runs as the system account, otherwise 2
        /// (Interactive).
        /// </summary>
        public static int iLogonType
        {
            get
            {
                using (WindowsIdentity objIdentity = WindowsIdentity.GetCurrent())
                {
                    return (objIdentity.IsSystem ? 0 : 2);
                }
            }
        }
    }
}
