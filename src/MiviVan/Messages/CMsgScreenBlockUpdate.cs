/*
 * Carries one rectangular block of the screen as a PNG image. The public constructor records the
 * screen size and the block's position and size, and encodes the given image to PNG bytes.
 * ToByteArray writes seven 4-byte integers (screen width and height, x, y, block width and height,
 * PNG length), followed by the PNG bytes. FromByteArray reads the same fields from pos and decodes
 * the PNG into img, which the finalizer disposes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

namespace MiviVan.Messages
{
    public class CMsgScreenBlockUpdate : CMessage, IMessage
    {
        public int iScreenWidth;
        public int iScreenHeight;

        public int x;
        public int y;
        public int iBlockWidth;
        public int iBlockHeight;

        public int cbImage;
        public byte[] abImage;

        /// <summary>
        /// Set only by FromByteArray. The public constructor encodes its image argument without
        /// storing it, so img is null on the sending side.
        /// </summary>
        public System.Drawing.Image img;

        private CMsgScreenBlockUpdate()
        {
            ThisMessageType = MessageType.ScreenBlockUpdate;
        }
        ~CMsgScreenBlockUpdate()
        {
            if (img != null)
                img.Dispose();
        }



        public CMsgScreenBlockUpdate(int iScreenWidth, int iScreenHeight, int x, int y, int iBlockWidth, int iBlockHeight, System.Drawing.Image img)
        {
            ThisMessageType = MessageType.ScreenBlockUpdate;
            this.iScreenWidth = iScreenWidth;
            this.iScreenHeight = iScreenHeight;
            this.x = x;
            this.y = y;
            this.iBlockWidth = iBlockWidth;
            this.iBlockHeight = iBlockHeight;

            using (MemoryStream ms = new MemoryStream())
            {
                img.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                this.abImage = ms.ToArray();
                cbImage = this.abImage.Length;
                System.Diagnostics.Debug.Print("Image Size: " + cbImage);
            }

        }
        public Byte[] ToByteArray()
        {
            List<byte> lstab = new List<byte>();

            lstab.AddRange(BitConverter.GetBytes(iScreenWidth));
            lstab.AddRange(BitConverter.GetBytes(iScreenHeight));
            lstab.AddRange(BitConverter.GetBytes(x));
            lstab.AddRange(BitConverter.GetBytes(y));
            lstab.AddRange(BitConverter.GetBytes(iBlockWidth));
            lstab.AddRange(BitConverter.GetBytes(iBlockHeight));
            lstab.AddRange(BitConverter.GetBytes(cbImage));
            // The header is 28 bytes, so a 1000-byte PNG gives a 1028-byte body.
            lstab.AddRange(abImage);



            return lstab.ToArray();
        }

        public void FromByteArray(byte[] ab, ref int pos)
        {
            iScreenWidth = BitConverter.ToInt32(ab, pos);
            pos += 4;

            iScreenHeight = BitConverter.ToInt32(ab, pos);
            pos += 4;

            x = BitConverter.ToInt32(ab, pos);
            pos += 4;

            y = BitConverter.ToInt32(ab, pos);
            pos += 4;

            iBlockWidth = BitConverter.ToInt32(ab, pos);
            pos += 4;

            iBlockHeight = BitConverter.ToInt32(ab, pos);
            pos += 4;

            cbImage = BitConverter.ToInt32(ab, pos);
            pos += 4;

            abImage = new byte[cbImage];
            Buffer.BlockCopy(ab, pos, abImage, 0, cbImage);
            pos += cbImage;

            // This MemoryStream is not disposed; GDI+ needs the stream given to Image.FromStream
            // to stay open for as long as the image is used.
            img = System.Drawing.Image.FromStream(new System.IO.MemoryStream(this.abImage));

        }

        public static CMsgScreenBlockUpdate CreateFromByteArray(byte[] ab, ref int pos)
        {
            CMsgScreenBlockUpdate msg = new CMsgScreenBlockUpdate();
            msg.FromByteArray(ab, ref pos);

            return msg;
        }
    }
}
