using System;
using Microsoft.Win32;

namespace DalroMex
{
    /// <summary>
    /// Settings kept between runs under HKCU\Software\company\application.
    /// </summary>
    public static class CDynamic
    {
        private static string strKey
        {
            get { return (@"Software\" + CGlobal.strPathCompany + @"\" + CGlobal.strPathApplication); }
        }

        public static int iGet(string strName, int iDefault)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(strKey))
            {
                // OpenSubKey gives null until a first Set has created the key, so a new user gets
                // iDefault.
                object o = key == null ? null : key.GetValue(strName);
                return (o == null ? iDefault : Convert.ToInt32(o));
            }
        }

        public static void Set(string strName, string strValue)
        {
            // CreateSubKey opens the key or creates it, so the first Set needs no setup.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(strKey))
            {
                key.SetValue(strName, strValue);
            }
        }
    }
}
