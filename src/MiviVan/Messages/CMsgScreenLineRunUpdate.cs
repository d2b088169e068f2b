/*
 * Carries one run of raw screen bytes together with the screen size. The body is screen width and
 * height (4 bytes each), a 64-bit offset, a 32-bit length and then the bytes, giving a 20-byte
 * header. FromByteArray reads it back from pos and advances pos past the run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace MiviVan.Messages
{
    public class CMsgScreenLineRunUpdate : CMessage, IMessage
    {
        public int iScreenWidth;
        public int iScreenHeight;

        public UInt64 ui64Offset;
        public uint uiLength;

        public Byte[] ab;

        private CMsgScreenLineRunUpdate()
        {
            ThisMessageType = MessageType.ScreenLineRunUpdate;
        }
        ~CMsgScreenLineRunUpdate()
        {
        }



        public CMsgScreenLineRunUpdate(int iScreenWidth, int iScreenHeight, UInt64 ui64Offset, uint uiLength, byte[] ab)
        {
            ThisMessageType = MessageType.ScreenLineRunUpdate;
            this.iScreenWidth = iScreenWidth;
            this.iScreenHeight = iScreenHeight;
            this.ui64Offset = ui64Offset;
            this.uiLength = uiLength;
            this.ab = ab;
        }

        public Byte[] ToByteArray()
        {
            List<byte> lstab = new List<byte>();

            lstab.AddRange(BitConverter.GetBytes(this.iScreenWidth));
            lstab.AddRange(BitConverter.GetBytes(this.iScreenHeight));
            lstab.AddRange(BitConverter.GetBytes(this.ui64Offset));
            lstab.AddRange(BitConverter.GetBytes(this.uiLength));

            // All of ab is written, while the reader copies uiLength bytes. uiLength must
            // therefore equal ab.Length, or everything after this message is read from the wrong
            // place.
            lstab.AddRange(this.ab);

            return lstab.ToArray();
        }

        public void FromByteArray(byte[] ab, ref int pos)
        {
            this.iScreenWidth = BitConverter.ToInt32(ab, pos);
            pos += 4;

            this.iScreenHeight = BitConverter.ToInt32(ab, pos);
            pos += 4;

            this.ui64Offset = BitConverter.ToUInt64(ab, pos);
            pos += 8;


            uiLength = BitConverter.ToUInt32(ab, pos);
            pos += 4;

            this.ab = new byte[uiLength];
            // uiLength is cast to int for BlockCopy, so values above int.MaxValue turn negative
            // and make the copy throw.
            Buffer.BlockCopy(ab, pos, this.ab, 0, (int)uiLength);
            pos += (int)uiLength;

        }

        public static CMsgScreenLineRunUpdate CreateFromByteArray(byte[] ab, ref int pos)
        {
            CMsgScreenLineRunUpdate msg = new CMsgScreenLineRunUpdate();
            msg.FromByteArray(ab, ref pos);

            return msg;
        }
    }
}
