/*
 * Sends one local file to a remote path over a CTransport as two file-system messages. The
 * constructor only stores the transport, both paths and the priority. Start then reads the whole
 * file into memory and sends a transfer command carrying the paths and priority. It then sends one
 * data block holding every byte of the file. Both messages share a fresh Guid, which Start returns
 * so a caller can match later traffic to this transfer.
 */
using System;

using MiviVan.Transport;
using MiviVan.Messages;
using MiviVan.Global;

using DalroMex;

using System.IO;



namespace MiviVan.Agents
{
    public class CAgentFileTransfer
    {

        CTransport objTransport = null;

        String strFromLocalFilePath = null;
        String strToRemoteFilePath = null;
        int iPriority = 1;
        Guid uid = new Guid();

        public CAgentFileTransfer()
        {

        }

        public CAgentFileTransfer(CTransport objTransport, String strFromLocalFilePath, String strToRemoteFilePath, int iPriority =1)
        {
            try
            {
                this.objTransport = objTransport;
                this.strFromLocalFilePath = strFromLocalFilePath;
                this.strToRemoteFilePath = strToRemoteFilePath;
                this.iPriority = iPriority;
            }
            catch(Exception ex)
            {
                CTrace.vLogException(ex);
            }
        }


        /// <summary>
        /// Any failure is logged rather than thrown, and the Guid made at the start is still
        /// returned. Failures include a missing file, or null paths left by the parameterless
        /// constructor. With a null transport nothing is sent, but the Guid is returned the same
        /// way.
        /// </summary>
        public Guid Start()
        {
            try
            {
                uid = Guid.NewGuid();

                byte[] ab = File.ReadAllBytes(strFromLocalFilePath);

                CMsgFileSystem.fscTransferFile fsc = new CMsgFileSystem.fscTransferFile();
                fsc.operation = CMsgFileSystem.FileSystemrOperation.TranferFile;
                fsc.uid = this.uid;
                fsc.strLocalFilePath = this.strFromLocalFilePath;
                fsc.strRemoteFilePath = this.strToRemoteFilePath;
                fsc.iPri = this.iPriority;


                // The whole file becomes a single block numbered 1 at offset 0; no further blocks
                // are sent.
                CMsgFileSystem.FileTransferDataBlock block = new CMsgFileSystem.FileTransferDataBlock();
                block.blocknum = 1;
                block.offset = 0;
                block.uid = uid;
                
                block.ab = ab;
                

                CMsgFileSystem.FileSystemMsgData data = new CMsgFileSystem.FileSystemMsgData();
                data.uid = uid;
                data.operation = CMsgFileSystem.FileSystemrOperation.TranferFile;
                data.data = block;

                if (objTransport != null)
                {
                    // The command goes out before the block. The block carries uid inside itself,
                    // because CMsgFileSystem writes only the block's fields for a data message.
                    objTransport.SendMsg(new CMsgFileSystem(fsc));

                    objTransport.SendMsg(new CMsgFileSystem(data));
                }
            }
            catch (Exception ex)
            {
                CTrace.vLogException(ex);
            }

            return uid;

            

        }




    }
}
