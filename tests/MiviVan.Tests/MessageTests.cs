using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;

using MiviVan.Agents;
using MiviVan.Messages;
using Xunit;

namespace MiviVan.Tests
{
    public class MessageTests
    {
        public MessageTests()
        {
            TestSupport.vInit();
        }

        static byte[] abPixels(params int[] a)
        {
            // Each int becomes four bytes in machine order, one 32-bit pixel.
            return (a.SelectMany(BitConverter.GetBytes).ToArray());
        }

        [Fact]
        public void EveryMessageTypeComesBackAlsoWhenAFrameIsSplitOverTwoReads()
        {
            Guid uid = Guid.NewGuid();
            byte[] abLine = abPixels(7, 7, 7, 7, 1, 2, 3, 3);
            byte[] abOther = abPixels(4, 5, 5, 5);

            CMsgScreenMultiLineUpdate multi = new CMsgScreenMultiLineUpdate(640, 480, 4);
            multi.Add(0, 1, 0, abLine.Length, abLine);
            multi.Add(0, 2, 32, abOther.Length, abOther);
            multi.Add(0, 3, 64, abOther.Length, abOther);
            multi.Add(0, 4, 96, 4, abPixels(9));

            CMsgFileSystem.FileSystemMsgData data = new CMsgFileSystem.FileSystemMsgData();
            data.data = new CMsgFileSystem.FileTransferDataBlock { uid = uid, blocknum = 3, offset = 1024, ab = new byte[] { 9, 8, 7 } };

            CMessage[] aSent = new CMessage[]
            {
                new CMsgScreenBlockUpdate(640, 480, 64, 128, 2, 2, new Bitmap(2, 2)),
                new CMsgScreenLineRunUpdate(640, 480, 12345, 3, new byte[] { 1, 2, 3 }),
                multi,
                new CMsgMousePosition(-5, 300),
                new CMsgMouseDetails(new CAgentMousePosition.CursorDetails { x = 11, y = 12, abImage = new byte[] { 137, 80 } }),
                new CMsgFileSystem(new CMsgFileSystem.fscTransferFile { uid = uid, strLocalFilePath = "a.txt", strRemoteFilePath = "b.txt" }),
                new CMsgFileSystem(data),
                new CMsgFileTransferExpress("remote.txt", "local.txt", new byte[] { 4, 2 }),
                new CMsgRdp(uid, "rdp"),
                new CMsgRdpSwitchRoles(uid, CMsgRdpSwitchRoles.RdpRole.GarvirioViewer, "roles"),
            };

            byte[] ab = aSent.SelectMany(m => m.ToStreamBytes()).ToArray();
            // Cutting 20 bytes before the end splits the last frame, so the first pass yields the
            // other nine and returns the cut frame's start in abRemainder.
            int iSplit = ab.Length - 20;
            byte[] abRemainder;
            List<CMessage> l = CMessage.GetMessages(ab.Take(iSplit).ToArray(), out abRemainder).ToList();
            Assert.Equal(9, l.Count);
            // The split frame parses only when its remainder is put in front of the bytes that
            // follow.
            l.AddRange(CMessage.GetMessages(abRemainder.Concat(ab.Skip(iSplit)).ToArray(), out abRemainder));
            Assert.Empty(abRemainder);

            Assert.Equal(aSent.Select(m => m.ThisMessageType), l.Select(m => m.ThisMessageType));

            CMsgScreenBlockUpdate block = (CMsgScreenBlockUpdate)l[0];
            Assert.Equal(new[] { 64, 128, 2, 2 }, new[] { block.x, block.y, block.iBlockWidth, block.iBlockHeight });
            Assert.Equal(2, block.img.Width);

            CMsgScreenLineRunUpdate run = (CMsgScreenLineRunUpdate)l[1];
            Assert.Equal(12345UL, run.ui64Offset);
            Assert.Equal(new byte[] { 1, 2, 3 }, run.ab);

            CMsgScreenMultiLineUpdate multiBack = (CMsgScreenMultiLineUpdate)l[2];
            Assert.Equal(new[] { abLine, abOther, abOther, abPixels(9) }, multiBack.lUpdates.Select(u => u.ab));
            Assert.Equal(new[] { 1, 2, 3, 4 }, multiBack.lUpdates.Select(u => u.y));

            Assert.Equal(300, ((CMsgMousePosition)l[3]).Y);

            CAgentMousePosition.CursorDetails cd = ((CMsgMouseDetails)l[4]).cd;
            Assert.Equal(new byte[] { 137, 80 }, cd.abImage);
            Assert.Equal(12, cd.y);

            Assert.Equal("b.txt", ((CMsgFileSystem.fscTransferFile)((CMsgFileSystem)l[5]).fsc).strRemoteFilePath);
            CMsgFileSystem.FileTransferDataBlock blockBack = (CMsgFileSystem.FileTransferDataBlock)((CMsgFileSystem)l[6]).data.data;
            // offset comes back as ulong, hence 1024UL.
            Assert.Equal(new object[] { uid, 3, 1024UL }, new object[] { blockBack.uid, blockBack.blocknum, blockBack.offset });
            Assert.Equal(new byte[] { 9, 8, 7 }, blockBack.ab);

            CMsgFileTransferExpress express = (CMsgFileTransferExpress)l[7];
            Assert.Equal("remote.txt", express.strRemoteFileSystem);
            Assert.Equal(new byte[] { 4, 2 }, express.abFileData);

            Assert.Equal("rdp", ((CMsgRdp)l[8])._str);
            CMsgRdpSwitchRoles roles = (CMsgRdpSwitchRoles)l[9];
            Assert.Equal(uid, roles._uid);
            Assert.Equal(CMsgRdpSwitchRoles.RdpRole.GarvirioViewer, roles._role);
            Assert.Equal("roles", roles._str);

            // Each reader leaves its position after the body, for a caller that reads on from there.
            foreach (CMessage m in aSent)
            {
                // CreateFromByteArray takes the position by ref, and reflection writes the final
                // value back into aArgs[1].
                object[] aArgs = { m.ToByteArray(), 0 };
                m.GetType().GetMethod("CreateFromByteArray").Invoke(null, aArgs);
                Assert.Equal(((byte[])aArgs[0]).Length, (int)aArgs[1]);
            }
        }

        [Fact]
        public void GetMessagesDropsANegativeLengthAndATypeTheBinderRefuses()
        {
            byte[] abGood = new CMsgMousePosition(1, 2).ToStreamBytes();
            // A header with length 0 and the unknown type 99.
            byte[] abUnknown = BitConverter.GetBytes(0).Concat(BitConverter.GetBytes(99)).ToArray();
            // Length -1 with a valid type and eight trailing bytes; all of it is consumed and
            // yields no message.
            byte[] abNegative = BitConverter.GetBytes(-1).Concat(BitConverter.GetBytes((int)CMessage.MessageType.MousePosition)).Concat(new byte[8]).ToArray();
            byte[] abRemainder;

            CMessage[] a = CMessage.GetMessages(abGood.Concat(abUnknown).Concat(abNegative).ToArray(), out abRemainder);
            Assert.Single(a);
            Assert.Empty(abRemainder);

            byte[] abForeign;
            using (MemoryStream ms = new MemoryStream())
            {
                // A well-formed BinaryFormatter body of a type the message's binder must refuse.
                new BinaryFormatter().Serialize(ms, new List<int> { 1 });
                abForeign = ms.ToArray();
            }
            // A MouseDetails body is a four-byte length followed by the serialized bytes.
            byte[] abBody = BitConverter.GetBytes(abForeign.Length).Concat(abForeign).ToArray();
            byte[] abFrame = BitConverter.GetBytes(abBody.Length).Concat(BitConverter.GetBytes((int)CMessage.MessageType.MouseDetails)).Concat(abBody).ToArray();

            // A refused type yields no message rather than an exception.
            Assert.Empty(CMessage.GetMessages(abFrame, out abRemainder));
        }

        [Fact]
        public void TestClassAnswersTest()
        {
            Assert.Equal("Test", new CTest().strTest());
        }

        [Fact]
        public void CompressRoundTripsRunsLongerThanOneCountByte()
        {
            // 300 equal pixels exceed what one count byte holds (255); 200 distinct pixels and a
            // few short runs follow.
            int[] aRuns = Enumerable.Repeat(6, 300).Concat(Enumerable.Range(0, 200)).Concat(new[] { 1, 1, 2, 3, 3 }).ToArray();
            byte[] ab = abPixels(aRuns);

            byte[] abCompressed = CMsgScreenMultiLineUpdate.Compress(4, ab);

            Assert.Equal(ab, CMsgScreenMultiLineUpdate.DeCompress(4, abCompressed));
            // The input is 505 × 4 = 2020 bytes, and the 300-pixel run must shrink enough to bring
            // the output under 1010.
            Assert.True(abCompressed.Length < ab.Length / 2);
        }
    }
}
