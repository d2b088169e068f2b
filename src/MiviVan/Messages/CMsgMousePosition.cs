/*
 * Carries a cursor position as two 4-byte integers, X then Y, with no length prefix, so each body
 * is exactly 8 bytes and FromByteArray advances pos by 8.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace MiviVan.Messages
{
    public class CMsgMousePosition : CMessage, IMessage
    {
        public int X;
        public int Y;

        private CMsgMousePosition()
        {
            ThisMessageType = MessageType.MousePosition;
        }
        ~CMsgMousePosition()
        {
        }



        public CMsgMousePosition(int X, int Y)
        {
            ThisMessageType = MessageType.MousePosition;
            this.X = X;
            this.Y = Y;
        }
        /// <summary>
        /// For example, X=1 and Y=2 give 01 00 00 00 02 00 00 00 on a little-endian machine, as
        /// BitConverter uses machine byte order.
        /// </summary>
        public Byte[] ToByteArray()
        {
            List<byte> lstab = new List<byte>();

            lstab.AddRange(BitConverter.GetBytes(X));
            lstab.AddRange(BitConverter.GetBytes(Y));

            return lstab.ToArray();
        }

        public void FromByteArray(byte[] ab, ref int pos)
        {
            X = BitConverter.ToInt32(ab, pos);
            pos += 4;

            Y = BitConverter.ToInt32(ab, pos);
            pos += 4;
        }

        public static CMsgMousePosition CreateFromByteArray(byte[] ab, ref int pos)
        {
            CMsgMousePosition msg = new CMsgMousePosition();
            msg.FromByteArray(ab, ref pos);

            return msg;
        }

    };
}
