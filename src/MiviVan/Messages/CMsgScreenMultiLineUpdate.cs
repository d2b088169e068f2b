/*
 * Carries several changed screen lines in one message, each line's pixels run-length compressed. A
 * sender creates it with the screen size and bytes per pixel and calls Add for each line.
 * ToByteArray writes a 16-byte header (width, height, bytes per pixel, update count). For each
 * update it then writes x, y, offset, original length and compressed length, followed by the
 * compressed bytes. FromByteArray reads this back from pos and rebuilds each line with DeCompress,
 * so Compress and DeCompress must agree on one format. A count byte above 128 is followed by
 * (count - 128) literal pixels; a count byte up to 128 is followed by one 4-byte pixel repeated
 * count times.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using DalroMex;

namespace MiviVan.Messages
{
    public class CMsgScreenMultiLineUpdate : CMessage, IMessage
    {
        /// <summary>
        /// ab holds the uncompressed line and abCompressed its encoded form; abCompressed is filled
        /// only on the receiving side.
        /// </summary>
        public struct Update
        {
            public int x;
            public int y;
            public int iOffset;
            public int iLength;
            public byte[] ab;
            public byte[] abCompressed;
            public Update(int iBytesPerPixel, int x, int y, int uiOffset, int uiLength, byte[] ab)
            {
                this.x = x;
                this.y = y;
                this.iOffset = uiOffset;
                this.iLength = uiLength;
                this.ab = ab;
                this.abCompressed = null;

            }
        };

        public int iScreenWidth, iScreenHeight, iBytesPerPixel;


        public List<Update> lUpdates = new List<Update>();

        private CMsgScreenMultiLineUpdate()
        {
            ThisMessageType = MessageType.ScreenMultiLineUpdate;
        }
        public CMsgScreenMultiLineUpdate(int iScreenWidth, int iScreenHeight, int iBytesPerPixel)
        {
            ThisMessageType = MessageType.ScreenMultiLineUpdate;
            this.iScreenWidth = iScreenWidth;
            this.iScreenHeight = iScreenHeight;
            this.iBytesPerPixel = iBytesPerPixel;
        }

        ~CMsgScreenMultiLineUpdate()
        {
        }

        /// <summary>
        /// A negative offset is only reported to debug output; the update is still added.
        /// </summary>
        public void Add(int x, int y, int iOffset, int uiLength, byte[] ab)
        {
            if(iOffset < 0)
            {
                System.Diagnostics.Debug.Print("INTERNAL ERROR.");
            }
            
                
            lUpdates.Add(new Update(iBytesPerPixel, x, y, iOffset, uiLength, ab));
        }


        /// <summary>
        /// Expands count bytes back into pixels. For example, 82 p1 p2 03 q (p and q being 4-byte
        /// pixels) yields p1 p2 q q q, 20 bytes. Literal runs copy count × iBytesPerPixel bytes,
        /// while repeat runs always read a 4-byte pixel.
        /// </summary>
        public static byte[] DeCompress(int iBytesPerPixel, byte[] ab)
        {
            
            // Three times the input length is only an initial capacity; the list grows if more is
            // decoded.
            List<byte> lstab = new List<byte>(ab.Length * 3);

            int pos = 0;
            try
            {
                while (pos < ab.Length)
                {
                    byte b = ab[pos++];
                    if (b > 128)
                    {
                        byte b2 = (byte)(b - 128);

                        int diffByteCount = (int)b2 * iBytesPerPixel;
                        byte[] abSegment = new byte[diffByteCount];
                        Buffer.BlockCopy(ab, pos, abSegment, 0, diffByteCount);
                        lstab.AddRange(abSegment);

                        pos += diffByteCount;
                    }
                    else
                    {
                        int iTimes = b;
                        int sameByteCount =4;
                        byte[] abPixel = new byte[sameByteCount];
                        Buffer.BlockCopy(ab, pos, abPixel, 0, sameByteCount);

                        pos += 4;

                        for (int x = 0; x < iTimes; ++x)
                        {
                            lstab.AddRange(abPixel);
                        }
                    }
                        
                }
            }
            catch (Exception ex)
            {
                // Truncated input makes BlockCopy throw. The error is logged and the bytes decoded
                // so far are returned, so only the caller's length check shows the shortfall.
                CTrace.vLogException(ex);
            }
            

            return lstab.ToArray();
        }

        /// <summary>
        /// Only 4-byte pixels are handled; any other size returns an empty array. Each step
        /// compares the pixel at pos (old) with the one after it (next). An equal pair extends a
        /// repeat run and an unequal pair extends a literal run. A run is written when the other
        /// kind begins, when it reaches 127, or at the end of the line.
        /// </summary>
        public static byte[] Compress(int iBytesPerPixel, byte[] ab, bool bDebug = false)
        {
            
            List<byte> lstab = new List<byte>();

            int pos = 0;
           
            if(iBytesPerPixel == 4)
            {
                //32 bit colour
                int iDiffPos = -1;
                int iSamePos = -1;

                // A line of one pixel has no next pixel, and an empty line none at all.
                int old = ab.Length >= 4 ? BitConverter.ToInt32(ab, pos) : 0;
                int next = ab.Length >= 8 ? BitConverter.ToInt32(ab, pos + 4) : old;

                byte bSame = 0, bDiff = 0;

                bool bAddSame = false;
                bool bAddDiff = false;
                // iMaxPos is where the last pixel starts. Once pos reaches it, next is no longer
                // reloaded and any open runs are flushed.
                int iMaxPos = ab.Length - 4;
                // Example: pixels A A B (12 bytes) give 81 A 01 A 01 B, 15 bytes in all. The first
                // step opens a repeat run for A. The second sees A then B, so it writes a
                // one-pixel literal run holding the pixel at pos 4 and then the repeat run. The
                // last pixel, compared with itself, is written as a repeat of one.
                while(pos < ab.Length)
                {
                    bAddSame = false;
                    bAddDiff = false;

                    if(next == old)
                    {
                        if (iDiffPos >= 0)
                        {
                            bAddDiff = true;
                        }
                        if(iSamePos == -1)
                        {
                            iSamePos = pos;
                            bSame = 1;
                        }
                        else
                            ++bSame;
                    }
                    else
                    {
                        if (iSamePos >= 0)
                        {
                            bAddSame = true;
                        }
                        if (iDiffPos == -1)
                        {
                            iDiffPos = pos;
                            bDiff = 1;
                        }
                        else
                            ++bDiff;
                    }

                    // Counts stop at 127, so a repeat count stays below 128 and a literal count
                    // plus 128 still fits in a byte (at most 255).
                    if (bSame == 127)
                        bAddSame = true;

                    if (bDiff == 127)
                        bAddDiff = true;

                    old = next;

                    pos += 4;
                    if (pos < iMaxPos)
                        next = BitConverter.ToInt32(ab, pos + 4);
                    else
                    {
                        if (iDiffPos >= 0)
                            bAddDiff = true;
                        if (iSamePos >= 0)
                            bAddSame = true;
                    }

                    if (bAddDiff)
                    {
                        //write out
                        byte b = bDiff;
                        // Adding 128 marks a literal run; DeCompress treats any count byte above
                        // 128 this way.
                        b += 128;
                        lstab.Add(b);
                        int iLength = bDiff * iBytesPerPixel;

                        byte[] abPixelDifferences = new byte[iLength];

                        Buffer.BlockCopy(ab, iDiffPos, abPixelDifferences, 0, iLength);
                        lstab.AddRange(abPixelDifferences);

                        if(bDebug)
                        {
                            String s = "";
                            for (int i = 0; i < abPixelDifferences.Length; ++i)
                            {
                                s += "0x" + abPixelDifferences[i].ToString("X2") + " ";

                            }
                            System.Diagnostics.Debug.Print("DiffS   Times: {0} {1}", bDiff, s);
                            
                        }
                        iDiffPos = -1;
                        bDiff = 0;
                    }


                    if (bAddSame)
                        {
                        //write out
                        byte b = bSame;
                        // A repeat run writes its count and one 4-byte pixel taken from where the
                        // run started.
                        lstab.Add(b);
                        int iLength = 4;

                        byte[] abPixelDifferences = new byte[iLength];

                        Buffer.BlockCopy(ab, iSamePos, abPixelDifferences, 0, iLength);
                        lstab.AddRange(abPixelDifferences);

                        if (bDebug)
                        {
                            String s = "";
                            for (int i = 0; i < abPixelDifferences.Length; ++i)
                            {
                                s += "0x" + abPixelDifferences[i].ToString("X2") + " ";

                            }
                            System.Diagnostics.Debug.Print("Same   Times: {0} {1}", bSame, s);

                        }
                        iSamePos = -1;
                        bSame = 0;
                    }


                }
            }
            else
            {
                System.Diagnostics.Debug.Print("Bytes Per Pixel !=4");
            }

            return lstab.ToArray();
        }




        public Byte[] ToByteArray()
        {

            List<byte> lstab = new List<byte>();

            //Screen dimensions and bytes per pixel at top of array.

            lstab.AddRange(BitConverter.GetBytes(this.iScreenWidth));
            lstab.AddRange(BitConverter.GetBytes(this.iScreenHeight));
            lstab.AddRange(BitConverter.GetBytes(this.iBytesPerPixel));
            // Records have no terminator, so this count is how FromByteArray knows how many
            // follow.
            lstab.AddRange(BitConverter.GetBytes(lUpdates.Count));

            for(int i =0; i < lUpdates.Count; ++i)
            {
                // u is a copy of the stored struct, so setting abCompressed below leaves the entry
                // in lUpdates unchanged.
                Update u = lUpdates[i];

                lstab.AddRange(BitConverter.GetBytes(u.x));
                lstab.AddRange(BitConverter.GetBytes(u.y));
                lstab.AddRange(BitConverter.GetBytes(u.iOffset));
                // Each record header is x, y, offset, uncompressed length and compressed length,
                // 20 bytes in all. For example, two lines compressing to 15 and 10 bytes make 16 +
                // 35 + 30 = 81 bytes.
                lstab.AddRange(BitConverter.GetBytes(u.iLength));



                    // From the third update on (i > 1), a line equal byte for byte to the one
                    // before is sent as compressed length 0 with no data. FromByteArray then
                    // reuses the previous update's array.
                    if (i > 1 && lUpdates[i].ab.SequenceEqual(lUpdates[i - 1].ab))
                    {
                        lstab.AddRange(BitConverter.GetBytes(0));
                        continue;
                    }


                    u.abCompressed = Compress(this.iBytesPerPixel, u.ab);

                    // An empty result comes from an empty line or a pixel size other than 4. The
                    // line is dumped to debug output and its zero length is still written below.
                    if (u.abCompressed.Length == 0)
                    {
                        System.Diagnostics.Debug.Print("Internal Error. Compression failed.");

                        String s = "";
                        for (int z = 0; z < u.ab.Length; ++z)
                        {
                            s += "0x"+u.ab[z].ToString("X2") + ",";

                        }
                        s=s.TrimEnd(new char[] { ','});
                        System.Diagnostics.Debug.Print("Orig: " + s);
                    }

                    
                    lstab.AddRange(BitConverter.GetBytes(u.abCompressed.Length));
                    lstab.AddRange(u.abCompressed);
            }

            return lstab.ToArray();
        }

        /// <summary>
        /// pos must point at the message header; it ends just past the last update read.
        /// </summary>
        public void FromByteArray(byte[] ab, ref int pos)
        {
            this.iScreenWidth = BitConverter.ToInt32(ab, pos);
            pos += 4;

            this.iScreenHeight = BitConverter.ToInt32(ab, pos);
            pos += 4;

            this.iBytesPerPixel = BitConverter.ToInt32(ab, pos);
            pos += 4;


            int c = BitConverter.ToInt32(ab, pos);
            pos += 4;

            // The count sets the list's capacity, so a negative count makes this constructor throw
            // before any update is read.
            lUpdates = new List<Update>(c);
            for (int i = 0; i < c; ++i)
            {
                Update u = new Update();
                try
                {
                    u.x = BitConverter.ToInt32(ab, pos);
                    pos += 4;

                    u.y = BitConverter.ToInt32(ab, pos);
                    pos += 4;

                    u.iOffset = BitConverter.ToInt32(ab, pos);
                    pos += 4;


                    u.iLength = BitConverter.ToInt32(ab, pos);
                    pos += 4;

                    int iCompressedLength = BitConverter.ToInt32(ab, pos);
                    pos += 4;

                    if (iCompressedLength == 0)
                    {
                        // A zero length means this line is the previous update's array, shared by
                        // reference rather than copied. For the first update, index -1 throws and
                        // the catch below drops it.
                        u.ab = lUpdates[i - 1].ab;
                    }
                    else
                    {

                        u.abCompressed = new byte[iCompressedLength];

                        Buffer.BlockCopy(ab, pos, u.abCompressed, 0, iCompressedLength);

                        u.ab = DeCompress(this.iBytesPerPixel, u.abCompressed);

                        // iLength, the sender's uncompressed length, is compared only to report a
                        // mismatch; the decoded bytes are kept either way.
                        if (u.iLength != u.ab.Length)
                        {
                            System.Diagnostics.Debug.Print("INTERNAL ERROR.");
                            String s = "";
                            for (int y = 0; y < u.ab.Length; ++y)
                            {
                                s += "0x" + u.ab[y].ToString("X2") + " ";

                            }
                            System.Diagnostics.Debug.Print("OrIg: " + s);
                        }


                        pos += iCompressedLength;
                    }



                    lUpdates.Add(u);
                }
                catch (Exception ex)
                {
                    // An exception in one update is logged and that update is left out. pos stays
                    // where the failure happened, and the loop goes on to the next index.
                    DalroMex.CTrace.vLogException(ex);
                }
            }


        }

        public static CMsgScreenMultiLineUpdate CreateFromByteArray(byte[] ab, ref int pos)
        {
            CMsgScreenMultiLineUpdate msg = new CMsgScreenMultiLineUpdate();
            msg.FromByteArray(ab, ref pos);

            return msg;
        }
    }
}
