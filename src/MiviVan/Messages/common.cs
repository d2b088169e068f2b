using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Text;
using System.Threading;
using DalroMex;

namespace MiviVan.Messages
{
    /// <summary>
    /// Marker interface with no members.
    /// </summary>
    public interface IMessage
    {
    }

    /// <summary>
    /// CMessage is the base messaeg.
    /// </summary>
    public class CMessage : IMessage
    {
        public MessageType ThisMessageType;

        public enum MessageType
        {
            ScreenBlockUpdate,
            Environment,
            ScreenLineRunUpdate,
            ScreenMultiLineUpdate,
            MousePosition,
            MouseDetails,
            FileSystem,
            FileTransferExpress,
            Rdp,
            RdpSwitchRoles
        };

        public byte[] ab = null;

        /// <summary>
        /// Dispatches on ThisMessageType to the subclass serializer. A type with no case here yields
        /// null.
        /// </summary>
        public byte[] ToByteArray()
        {
            switch (ThisMessageType)
            {
                case MessageType.ScreenBlockUpdate:
                    return (((CMsgScreenBlockUpdate)this).ToByteArray());
                case MessageType.Environment:
                    return (((CMsgEnvironment)this).ToByteArray());
                case MessageType.ScreenLineRunUpdate:
                    return (((CMsgScreenLineRunUpdate)this).ToByteArray());
                case MessageType.ScreenMultiLineUpdate:
                    return (((CMsgScreenMultiLineUpdate)this).ToByteArray());
                case MessageType.MousePosition:
                    return (((CMsgMousePosition)this).ToByteArray());
                case MessageType.MouseDetails:
                    return (((CMsgMouseDetails)this).ToByteArray());
                case MessageType.FileSystem:
                    return (((CMsgFileSystem)this).ToByteArray());
                case MessageType.FileTransferExpress:
                    return (((CMsgFileTransferExpress)this).ToByteArray());
                case MessageType.Rdp:
                    return (((CMsgRdp)this).ToByteArray());
                case MessageType.RdpSwitchRoles:
                    return (((CMsgRdpSwitchRoles)this).ToByteArray());

                default:
                    CTrace.vLog("Internal error. Unknown Msg type");
                    return (null);
            }
        }

        /// <summary>
        /// Frame layout: int32 body length, int32 type, body, all in host byte order from
        /// BitConverter. Example: a 21-byte body gives a 29-byte frame. A null body is logged, then
        /// .Length throws NullReferenceException.
        /// </summary>
        public byte[] ToStreamBytes()
        {
            List<byte> l = new List<byte>();

            byte[] abMsg = ToByteArray();
            if (abMsg == null)
                CTrace.vLog("Internal error. abMsg==null");
            l.AddRange(BitConverter.GetBytes(abMsg.Length));
            l.AddRange(BitConverter.GetBytes((int)ThisMessageType));
            l.AddRange(abMsg);

            return (l.ToArray());
        }

        public virtual void FromByteArray(byte[] ab, ref int pos)
        {
            throw (new NotImplementedException("Override."));
        }

        /// <summary>
        /// Parses as many whole frames as ab holds. The bytes after the last whole frame come back
        /// in abRemainder for the next call.
        /// </summary>
        public static CMessage[] GetMessages(byte[] ab, out byte[] abRemainder)
        {
            abRemainder = new byte[0];

            int iPos = 0;
            int iRemLength = -1;
            int iObjPos = -1;

            List<CMessage> l = new List<CMessage>();
            int iLengthOfMessage = 0;
            int iTypeOfMessage = -1;
            MessageType msgtype;

            CMessage obj = null;

            try
            {
                for (; ; )
                {
                    if (iPos == ab.Length)
                        break;

                    // Needs more than 4 bytes left before reading the 4-byte length. Then a check
                    // against 8 makes sure the whole header and body are present.
                    if (iPos + 4 >= ab.Length)
                        break;

                    iLengthOfMessage = BitConverter.ToInt32(ab, iPos);
                    // A negative length throws. The catch below then drops the whole buffer, since
                    // abRemainder is still empty.
                    if (iLengthOfMessage < 0)
                        throw (new FormatException("Invalid message length."));
                    if (iLengthOfMessage > (ab.Length - iPos - 8))
                    {
                        break;
                    }
                    iPos += 4;

                    iTypeOfMessage = BitConverter.ToInt32(ab, iPos);
                    iPos += 4;

                    msgtype = (MessageType)iTypeOfMessage;

                    iObjPos = iPos;

                    // Subclass readers advance iObjPos only. iPos moves by the declared length, so
                    // the next frame is found even if a reader reads fewer bytes.
                    switch (msgtype)
                    {
                        case MessageType.ScreenBlockUpdate:
                            obj = CMsgScreenBlockUpdate.CreateFromByteArray(ab, ref iObjPos);
                            break;
                        case MessageType.ScreenLineRunUpdate:
                            obj = CMsgScreenLineRunUpdate.CreateFromByteArray(ab, ref iObjPos);
                            break;
                        case MessageType.ScreenMultiLineUpdate:
                            obj = CMsgScreenMultiLineUpdate.CreateFromByteArray(ab, ref iObjPos);
                            break;
                        case MessageType.MousePosition:
                            obj = CMsgMousePosition.CreateFromByteArray(ab, ref iObjPos);
                            break;
                        case MessageType.MouseDetails:
                            obj = CMsgMouseDetails.CreateFromByteArray(ab, ref iObjPos);
                            break;
                        case MessageType.FileSystem:
                            obj = CMsgFileSystem.CreateFromByteArray(ab, ref iObjPos);
                            break;
                        case MessageType.FileTransferExpress:
                            obj = CMsgFileTransferExpress.CreateFromByteArray(ab, ref iObjPos);
                            break;
                        case MessageType.Rdp:
                            obj = CMsgRdp.CreateFromByteArray(ab, ref iObjPos);
                            break;
                        case MessageType.RdpSwitchRoles:
                            obj = CMsgRdpSwitchRoles.CreateFromByteArray(ab, ref iObjPos);
                            break;
                        // An unknown type is skipped by its length and adds nothing.
                        default:
                            CTrace.vLog("Internal Error. Unhandled Msg Type");
                            obj = null;
                            break;
                    }

                    iPos += iLengthOfMessage;

                    if (obj != null)
                        l.Add(obj);
                }

                // Nothing parsed: the whole buffer is returned unchanged for the next read to
                // extend.
                if (iPos == 0)
                {
                    abRemainder = ab;
                }
                else
                {
                    iRemLength = ab.Length - iPos;
                    abRemainder = new byte[iRemLength];
                    Buffer.BlockCopy(ab, iPos, abRemainder, 0, iRemLength);
                }
            }
            catch (Exception e)
            {
                CTrace.vLogException(e);
            }
            return (l.ToArray());
        }
    }


    public class CMsgRdpSwitchRoles : CMessage
    {
        private CMsgRdpSwitchRoles()
        {
            ThisMessageType = MessageType.RdpSwitchRoles;
        }

        /// <summary>
        /// Sent as a single byte, so values must stay below 256.
        /// </summary>
        public enum RdpRole
        {
            GarvirioViewer,
            GarvirioSharer
        }

        public Guid _uid = new Guid();
        public RdpRole _role;
        public string _str = null;

        public CMsgRdpSwitchRoles(Guid uid, RdpRole role, string str)
        {
            ThisMessageType = MessageType.RdpSwitchRoles;
            _uid = uid;
            _role = role;
            _str = str;
        }

        /// <summary>
        /// Body: 16-byte Guid, 1 role byte, int32 byte count, UTF-16LE text. Example: "ab" gives
        /// 16+1+4+4 = 25 bytes. A null _str throws.
        /// </summary>
        public byte[] ToByteArray()
        {
            List<byte> l = new List<byte>();

            byte[] abUid = _uid.ToByteArray();
            l.AddRange(abUid);

            int iEnum = (int)_role;
            byte b = (byte)iEnum;
            l.Add(b);

            UnicodeEncoding ue = new UnicodeEncoding();
            byte[] abStr = ue.GetBytes(_str);
            int iLen = abStr.Length;
            byte[] abLen = BitConverter.GetBytes(iLen);
            l.AddRange(abLen);
            l.AddRange(abStr);

            return (l.ToArray());
        }

        public void FromByteArray(byte[] ab, ref int pos)
        {
            _uid = new Guid();
            byte[] abUid = _uid.ToByteArray();
            Buffer.BlockCopy(ab, pos, abUid, 0, abUid.Length);
            _uid = new Guid(abUid);
            pos = pos + abUid.Length;

            byte b = ab[pos];
            pos = pos + 1;
            int iEnum = b;
            _role = (RdpRole)iEnum;

            int iLen = BitConverter.ToInt32(ab, pos);
            pos = pos + 4;
            // Rejects a negative length or one past the buffer end before allocating.
            if (iLen < 0 || iLen > ab.Length - pos)
                throw (new FormatException("Invalid string length."));
            byte[] abStr = new byte[iLen];
            Buffer.BlockCopy(ab, pos, abStr, 0, abStr.Length);
            pos = pos + iLen;
            UnicodeEncoding ue = new UnicodeEncoding();
            _str = ue.GetString(abStr);
        }

        public static CMsgRdpSwitchRoles CreateFromByteArray(byte[] ab, ref int pos)
        {
            CMsgRdpSwitchRoles o = new CMsgRdpSwitchRoles();
            o.FromByteArray(ab, ref pos);
            return (o);
        }
    }

    public class CMsgRdp : CMessage
    {
        public Guid _uid = new Guid();
        public string _str = null;

        private CMsgRdp()
        {
            ThisMessageType = MessageType.Rdp;
        }
        public CMsgRdp(Guid uid, string str)
        {
            ThisMessageType = MessageType.Rdp;
            _uid = uid;
            _str = str;
        }

        /// <summary>
        /// Body: 16-byte Guid, int32 byte count, UTF-16LE text. Same layout as CMsgRdpSwitchRoles
        /// without the role byte.
        /// </summary>
        public byte[] ToByteArray()
        {
            List<byte> l = new List<byte>();

            byte[] abUid = _uid.ToByteArray();
            l.AddRange(abUid);

            UnicodeEncoding ue = new UnicodeEncoding();
            byte[] abStr = ue.GetBytes(_str);
            int iLen = abStr.Length;
            byte[] abLen = BitConverter.GetBytes(iLen);
            l.AddRange(abLen);
            l.AddRange(abStr);

            return (l.ToArray());
        }

        public void FromByteArray(byte[] ab, ref int pos)
        {
            _uid = new Guid();
            byte[] abUid = _uid.ToByteArray();
            Buffer.BlockCopy(ab, pos, abUid, 0, abUid.Length);
            _uid = new Guid(abUid);
            pos = pos + abUid.Length;

            int iLen = BitConverter.ToInt32(ab, pos);
            pos = pos + 4;
            if (iLen < 0 || iLen > ab.Length - pos)
                throw (new FormatException("Invalid string length."));
            byte[] abStr = new byte[iLen];
            Buffer.BlockCopy(ab, pos, abStr, 0, abStr.Length);
            pos = pos + iLen;
            UnicodeEncoding ue = new UnicodeEncoding();
            _str = ue.GetString(abStr);
        }

        public static CMsgRdp CreateFromByteArray(byte[] ab, ref int pos)
        {
            CMsgRdp o = new CMsgRdp();
            o.FromByteArray(ab, ref pos);
            return (o);
        }
    }



    public class CMsgEnvironment : CMessage
    {
        public string strComputerName = null;
        public string strTaskList = null;
        public System.Data.DataTable dtInstalledPrograms = null;

        private CMsgEnvironment()
        {
            ThisMessageType = MessageType.Environment;
        }

        public static CMsgEnvironment CreateEnvironmentMessage()
        {
            CMsgEnvironment o = new CMsgEnvironment();
            o.GetTaskList();
            o.GetInstalledPrograms();

            return (o);
        }

        private void GetInstalledPrograms()
        {
            try
            {
                dtInstalledPrograms = new System.Data.DataTable("InstalledPrograms");
                dtInstalledPrograms.Columns.Add("RegKey");

                string registry_key = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
                // Reads the 64-bit registry view only.
                using (Microsoft.Win32.RegistryKey bkey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                {
                    using (Microsoft.Win32.RegistryKey key = bkey.OpenSubKey(registry_key))
                    {

                        // Throws NullReferenceException if the key is missing. The catch then
                        // leaves the table partly filled.
                        foreach (string subkey_name in key.GetSubKeyNames())
                        {
                            using (Microsoft.Win32.RegistryKey subkey = key.OpenSubKey(subkey_name))
                            {
                                System.Data.DataRow dr = dtInstalledPrograms.NewRow();
                                dr["RegKey"] = subkey_name;
                                foreach (string vn in subkey.GetValueNames())
                                {
                                    object ov = subkey.GetValue(vn);
                                    if (!dtInstalledPrograms.Columns.Contains(vn))
                                    {
                                        // A column is added per value name seen in any subkey.
                                        // Rows without that value keep DBNull.
                                        dtInstalledPrograms.Columns.Add(vn);
                                    }
                                    // Every value is stored as text, so numbers and multi-string
                                    // values lose their type.
                                    dr[vn] = ov.ToString();
                                }
                                dtInstalledPrograms.Rows.Add(dr);
                            }
                        }
                    }
                }


            }
            catch (Exception e)
            {
                CTrace.vLogException(e);
            }
        }

        private void GetTaskList()
        {
            try
            {
                int timeout = 30000;
                StringBuilder sbOutput = new StringBuilder();
                StringBuilder sbError = new StringBuilder();
                using (Process process = new Process())
                {
                    using (AutoResetEvent outputWaitHandle = new AutoResetEvent(false))
                    using (AutoResetEvent errorWaitHandle = new AutoResetEvent(false))
                    {
                        process.StartInfo.FileName = "Tasklist.exe";
                        process.StartInfo.Arguments = "/v";
                        process.StartInfo.RedirectStandardOutput = true;
                        process.StartInfo.RedirectStandardError = true;
                        process.StartInfo.UseShellExecute = false;
                        process.StartInfo.CreateNoWindow = true;
                        process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                        process.StartInfo.WorkingDirectory = Environment.GetEnvironmentVariable("TEMP", EnvironmentVariableTarget.Machine);
                        process.OutputDataReceived += (sender, e) =>
                        {
                            if (e.Data == null)
                            {
                                outputWaitHandle.Set();
                            }
                            else
                            {
                                sbOutput.AppendLine(e.Data);
                            }
                        };
                        process.ErrorDataReceived += (sender, e) =>
                        {
                            if (e.Data == null)
                            {
                                errorWaitHandle.Set();
                            }
                            else
                            {
                                sbError.AppendLine(e.Data);
                            }
                        };

                        process.Start();

                        process.BeginOutputReadLine();
                        process.BeginErrorReadLine();

                        // Waiting for both null-data events makes sure all redirected output is
                        // read in before it is copied. Any wait over 30 s leaves strTaskList null.
                        if (process.WaitForExit(timeout) && outputWaitHandle.WaitOne(timeout) && errorWaitHandle.WaitOne(timeout))
                        {
                            strTaskList = sbOutput.ToString();
                        }
                        else
                        {
                            // Timed out.
                        }
                    }
                }
            }
            catch (Exception e)
            {
                CTrace.vLogException(e);
            }
        }

        /// <summary>
        /// Serializes nothing. The task list and programs are never put into the body.
        /// </summary>
        public byte[] ToByteArray()
        {
            List<byte> l = new List<byte>();

            return (l.ToArray());
        }

        public void FromByteArray(byte[] ab, int pos = 0)
        {
        }


        public static CMsgEnvironment CreateFromByteArray(byte[] ab)
        {
            CMsgEnvironment o = new CMsgEnvironment();
            o.FromByteArray(ab, 0);
            return (o);
        }

    }
}
