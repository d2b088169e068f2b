using System;
using System.IO;
using System.Net;

namespace DalroMex
{
    /// <summary>
    /// WebDAV requests. Failures throw to the caller.
    /// </summary>
    public static class CWebRequest
    {
        /// <summary>
        /// DELETE. A file that is not there is no error.
        /// </summary>
        public static void vDeleteFile(string strUrl)
        {
            HttpWebRequest objRequest = (HttpWebRequest)WebRequest.Create(strUrl);
            objRequest.Method = "DELETE";
            try
            {
                objRequest.GetResponse().Close();
            }
            catch (WebException e)
            {
                HttpWebResponse objResponse = e.Response as HttpWebResponse;
                if (objResponse == null || objResponse.StatusCode != HttpStatusCode.NotFound)
                    throw;
            }
        }

        /// <summary>
        /// PUT of the bytes. Credentials and content type are applied only when given.
        /// </summary>
        public static void vPut(string strUrl, byte[] ab, ICredentials objCredentials, int iTimeoutMs, string strContentType)
        {
            HttpWebRequest objRequest = (HttpWebRequest)WebRequest.Create(strUrl);
            objRequest.Method = "PUT";
            objRequest.Timeout = iTimeoutMs;
            if (objCredentials != null)
                objRequest.Credentials = objCredentials;
            if (strContentType != null)
                objRequest.ContentType = strContentType;
            objRequest.ContentLength = ab.Length;

            using (Stream s = objRequest.GetRequestStream())
            {
                s.Write(ab, 0, ab.Length);
            }
            objRequest.GetResponse().Close();
        }
    }
}
