/*
 * Carries a whole file in one message: two path strings and the file's bytes. ToByteArray copies
 * the three public fields into the private serializable Msg, serializes it with BinaryFormatter
 * and puts a 4-byte length in front. FromByteArray reverses this starting at pos and copies Msg
 * back into the fields. Unlike CMsgFileSystem there is no subtype byte, so the body is just length
 * and payload. CreateFromByteArray makes an empty instance and fills it this way.
 */
using System;
using System.Linq;
using System.Text;

using System.Runtime.Serialization.Formatters.Binary;
using System.IO;
using System.Security.Permissions;

using DalroMex;


namespace MiviVan.Messages
{
    public class CMsgFileTransferExpress : CMessage, IMessage
    {
        [Serializable]
        private class Msg
        {
            public string strRemoteFileSystem = null;
            public string strLocalFileSystem = null;
            public byte[] abFileData;
        };

        public string strRemoteFileSystem = null;
        public string strLocalFileSystem = null;
        public byte[] abFileData;

        private CMsgFileTransferExpress()
        {
            ThisMessageType = MessageType.FileTransferExpress;
        }
        public CMsgFileTransferExpress(string strRemoteFileSystem, string strLocalFileSystem, byte[] abFileData)
        {
            ThisMessageType = MessageType.FileTransferExpress;

            this.strRemoteFileSystem = strRemoteFileSystem;
            this.strLocalFileSystem = strLocalFileSystem;
            this.abFileData = abFileData;
        }

        ~CMsgFileTransferExpress()
        {
            
        }


        public Byte[] ToByteArray()
        {
            Msg L = new Msg();

            L.strLocalFileSystem = strLocalFileSystem;
            L.strRemoteFileSystem = strRemoteFileSystem;
            L.abFileData = abFileData;

            byte[] abData = null;
            using (MemoryStream ms = new MemoryStream())
            {
                BinaryFormatter bformatter = new BinaryFormatter();
                bformatter.Serialize(ms, L);
                abData = ms.ToArray();
            }

            // For example, a 300-byte serialization yields 304 bytes, with the length in bytes
            // 0..3.
            byte[] ab = new byte[4 + abData.Length];          //4 for length, n for data.

            byte[] abLen = BitConverter.GetBytes(abData.Length);
            Buffer.BlockCopy(abLen, 0, ab, 0, abLen.Length);
            Buffer.BlockCopy(abData, 0, ab, 4, abData.Length);

            

            return ab;
        }


        public void FromByteArray(byte[] ab, ref int pos)
        {
            Msg L=null;
            int uiLength = BitConverter.ToInt32(ab, pos);
            pos += 4;

            byte[] data = new byte[uiLength];
            Buffer.BlockCopy(ab, pos, data, 0, uiLength);
            // pos advances past the whole payload before deserializing, since deserialization
            // reads from the copied array.
            pos += uiLength;

            using (MemoryStream ms = new MemoryStream(data))
            {
                BinaryFormatter bformatter = new BinaryFormatter();
                // Msg is the only allowed type name. Any other type named in the stream throws
                // SerializationException out of this method.
                bformatter.Binder = new CRestrictedBinder(typeof(Msg));
                L = (Msg)bformatter.Deserialize(ms);
            }

            strRemoteFileSystem = L.strRemoteFileSystem;
            strLocalFileSystem = L.strLocalFileSystem;
            abFileData = L.abFileData;
        }

        public static CMsgFileTransferExpress CreateFromByteArray(byte[] ab, ref int pos)
        {
            CMsgFileTransferExpress msg = new CMsgFileTransferExpress();
            msg.FromByteArray(ab, ref pos);

            return msg;
        }
    }
}
