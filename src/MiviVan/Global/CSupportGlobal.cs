/*
 * Holds process-wide static state: a shutdown event and flag, a row height and cell width of 64,
 * and the TCP port.
 */
using System.Threading;

namespace MiviVan.Global
{
    public static class CSupportGlobal
    {
        public static AutoResetEvent evtShutdown = new AutoResetEvent(false);

        public static bool bShutdown = false;

        public static int iRowHeight = 64;
        public static int iCellWidth = 64;

        public static int iTcpPort = 8212;
    }
}
