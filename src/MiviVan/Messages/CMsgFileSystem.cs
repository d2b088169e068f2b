/*
 * Encodes and decodes the file-system message, which carries either a transfer command (fsc) or a
 * data block wrapped in FileSystemMsgData (data). ToByteArray picks the form by which field is
 * set, checking fsc first, and writes a leading subtype byte. Subtype 1 is a command serialized
 * with BinaryFormatter behind a 4-byte length; subtype 2 is a block laid out field by field.
 * FromByteArray reads the subtype byte at pos and advances pos past exactly what it consumed, so
 * several messages can be read from one buffer in turn. CreateFromByteArray builds an empty
 * instance through the private constructor and fills it this way.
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
    public class CMsgFileSystem : CMessage, IMessage
    {
        [Serializable]
        public class FileSystemMsgData
        {
            public Guid uid;
            public FileSystemrOperation operation;
            public object data = null;
        };

        [Serializable]
        public class FileSystemCommand
        {
            public Guid uid;
            public FileSystemrOperation operation;
        };

        public FileSystemCommand fsc = null;
        public FileSystemMsgData data = null;

        public enum FileSystemrOperation
        { 
            TranferFile = 0
        };

        public enum FileOperationStatus
        {
            Requested = 0,
            Underway = 1,
            CompletedSuccess = 2,
            CompletedFailure = 3,
            CompletedPartFailure = 4,
            CompletedIncomplete =5
        };

        [Serializable]
        public class fscTransferFile : FileSystemCommand
        {
            public string strLocalFilePath = null;
            public string strRemoteFilePath = null;

            public int iPri = 1;
        };

        [Serializable]
        private struct FileTransferCommandResponse
        {
            public Guid uid;

            private FileSystemrOperation operation;

            public string strOutcome;

            public FileOperationStatus status;

            public int hr;
        };

        /// <summary>
        /// On the wire this is a 16-byte uid, a 4-byte blocknum, an 8-byte offset, a 4-byte length
        /// of ab, then ab itself. BitConverter uses the machine's byte order, so both ends must
        /// share it.
        /// </summary>
        [Serializable]
        public struct FileTransferDataBlock
        {
            public Guid uid;
            public int blocknum;
            public UInt64 offset;
            public byte[] ab;
        };


        /// <summary>
        /// In the code shown, only CreateFromByteArray calls this. Both fsc and data stay null
        /// until FromByteArray sets one of them.
        /// </summary>
        private CMsgFileSystem()
        {
            ThisMessageType = MessageType.FileSystem;
        }
        ~CMsgFileSystem()
        {
           
        }


        public CMsgFileSystem(FileSystemCommand  fsc)
        {
            ThisMessageType = MessageType.FileSystem;
            this.fsc = fsc;
        }

        public CMsgFileSystem(FileSystemMsgData data)
        {
            ThisMessageType = MessageType.FileSystem;
            this.data = data;
        }



        public Byte[] ToByteArray()
        {
            if (fsc != null)
            {
                byte[] abData = null;
                using (MemoryStream ms = new MemoryStream())
                {
                    BinaryFormatter bformatter = new BinaryFormatter();
                    bformatter.Serialize(ms, this.fsc);
                    abData = ms.ToArray();
                }

                // Subtype byte at index 0, length at 1..4, serialized command from index 5. For
                // example, a 200-byte serialization gives a 205-byte array.
                byte[] ab = new byte[1 + abData.Length + 4];         //1 For Msg Type 1 4 for length, n for data.

                ab[0] = 1;

                byte[] abLen = BitConverter.GetBytes(abData.Length);
                Buffer.BlockCopy(abLen, 0, ab, 1, abLen.Length);
                Buffer.BlockCopy(abData, 0, ab, 1 + 4, abData.Length);

                return ab;
            }
            else if (data != null)
            {
                // This is an unboxing cast, so data.data must hold a FileTransferDataBlock. Any
                // other object throws InvalidCastException, and null throws
                // NullReferenceException.
                FileTransferDataBlock block = (FileTransferDataBlock)data.data;
                // 33 = 1 subtype + 16 Guid + 4 blocknum + 8 offset + 4 length. A 10-byte block
                // gives 43 bytes, with its data starting at index 33.
                byte[] ab = new byte[33 + block.ab.Length];         //33 data + n bytes for block.

                ab[0] = 2;

                byte[] abuid = block.uid.ToByteArray();
                Buffer.BlockCopy(abuid, 0, ab, 1, abuid.Length);

                byte[] abBlocknum = BitConverter.GetBytes(block.blocknum);
                Buffer.BlockCopy(abBlocknum, 0, ab, 1+16, abBlocknum.Length);

                byte[] abOffset = BitConverter.GetBytes(block.offset);
                Buffer.BlockCopy(abOffset, 0, ab, 1+16+4, abOffset.Length);

                byte[] abLength = BitConverter.GetBytes(block.ab.Length);
                Buffer.BlockCopy(abLength, 0, ab, 1 + 16 + 4+8, abLength.Length);



                Buffer.BlockCopy(block.ab, 0, ab, 1+ 16 + 4+8 + 4, block.ab.Length);


                return ab;
            }
            else
            {
                // With neither field set, the caller gets null instead of bytes.
                CTrace.vLog("INTERNAL ERROR - UNKNOWN FILESYSTEM MSG SUBTYPE");
                return null;
            }
        }


        public void FromByteArray(byte[] ab, ref int pos)
        {
            // pos must point at the subtype byte; every branch reads past it.
            byte type = ab[pos];
            ++pos;

            if (type == 1)
            {

                int uiLength = BitConverter.ToInt32(ab, pos);
                pos += 4;

                byte[] data = new byte[uiLength];
                Buffer.BlockCopy(ab, pos, data, 0, uiLength);

                using (MemoryStream ms = new MemoryStream(data))
                {
                    BinaryFormatter bformatter = new BinaryFormatter();
                    // Only these four types may be resolved. Any other type named in the stream
                    // makes Deserialize throw SerializationException, which this method does not
                    // catch.
                    bformatter.Binder = new CRestrictedBinder(typeof(FileSystemCommand), typeof(fscTransferFile), typeof(FileSystemrOperation), typeof(Guid));
                    this.fsc = (FileSystemCommand)bformatter.Deserialize(ms);
                }
                // Deserialization read from the copied array, not from ab, so pos is moved past
                // the serialized bytes here.
                pos += uiLength;
            }
            else if (type == 2)
            {
                // The wrapper's uid and operation stay at their default values, because
                // ToByteArray writes only the block. The block's own uid identifies the transfer.
                data = new FileSystemMsgData();

                FileTransferDataBlock block = new FileTransferDataBlock();

                byte[] uid = new byte[16];
                Buffer.BlockCopy(ab, pos, uid, 0, 16);
                block.uid = new Guid(uid);
                pos += 16;

                block.blocknum = BitConverter.ToInt32(ab, pos);
                pos += 4;

                block.offset = BitConverter.ToUInt64(ab, pos);
                pos += 8;

                int uiLength = BitConverter.ToInt32(ab, pos);
                pos += 4;

                block.ab = new byte[uiLength];

                Buffer.BlockCopy(ab, pos, block.ab, 0, uiLength);
                pos += uiLength;

                data.data = block;
            }
            else
            {
                // Both fields stay null, and pos has moved only past the subtype byte.
                CTrace.vLog("INTERNAL ERROR - UNKNOWN FILESYSTEM MSG SUBTYPE");
            }
        }

        public static CMsgFileSystem CreateFromByteArray(byte[] ab, ref int pos)
        {
            CMsgFileSystem msg = new CMsgFileSystem();
            msg.FromByteArray(ab, ref pos);

            return msg;
        }
    }
}
