using System;
using System.Net.NetworkInformation;

namespace DalroMex
{
    /// <summary>
    /// Raises AddrChangedEvent when the machine's network addresses change.
    /// </summary>
    public class CNetworkAddressChange
    {
        public event EventHandler<EventArgs> AddrChangedEvent = null;

        public CNetworkAddressChange()
        {
            // The static NetworkChange event holds this handler, so the instance stays reachable
            // while the process runs.
            NetworkChange.NetworkAddressChanged += NetworkChange_NetworkAddressChanged;
        }

        private void NetworkChange_NetworkAddressChanged(object sender, EventArgs e)
        {
            if (AddrChangedEvent != null)
                AddrChangedEvent(this, e);
        }
    }
}
