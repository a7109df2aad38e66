using System;
using System.Collections.Generic;

namespace TELLATOR.Model
{
    public class NetworkAdapterManager
    {
        /// <summary>
        /// Handlers receive the manager's own list rather than a copy, and run while the lock is
        /// held.
        /// </summary>
        public delegate void AdaptersChangeHandler(List<LE.Model.NetworkAdapter> adapters);

        LE.Model.NetworkAdapter m_defaultNetworkAdapter;
        /// <summary>
        /// Empty until the first scan; each scan swaps in a new list object.
        /// </summary>
        List<LE.Model.NetworkAdapter> m_adapters = new List<LE.Model.NetworkAdapter>();
        readonly object m_lockObject = new object();

        public NetworkAdapterManager()
        {
            m_defaultNetworkAdapter = new LE.Model.NetworkAdapter();
            m_defaultNetworkAdapter.ip = "127.0.0.1";
            m_defaultNetworkAdapter.ipBytes = new byte[] { 127, 0, 0, 1 };
            // The mac fields reuse the loopback address text and bytes.
            m_defaultNetworkAdapter.mac = "127.0.0.1";
            m_defaultNetworkAdapter.macBytes = new byte[] { 127, 0, 0, 1 };
            // An all-ones mask makes the broadcast address equal to the IP itself.
            m_defaultNetworkAdapter.mask = "255.255.255.255";
            m_defaultNetworkAdapter.maskBytes = new byte[] { 255, 255, 255, 255 };
            m_defaultNetworkAdapter.broadcastIp = "127.0.0.1";
            m_defaultNetworkAdapter.type = System.Net.NetworkInformation.NetworkInterfaceType.Loopback;
            m_defaultNetworkAdapter.name = "Inside this computer only";

            System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged += new System.Net.NetworkInformation.NetworkAddressChangedEventHandler(NetworkChange_NetworkAddressChanged);
            System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged += new System.Net.NetworkInformation.NetworkAvailabilityChangedEventHandler(NetworkChange_NetworkAvailabilityChanged);
        }

        public event AdaptersChangeHandler AdaptersChange;

        public void scanForAdapters()
        {
            // Network change events arrive on pool threads, so scans and copies take turns.
            lock (m_lockObject)
            {
                collectNetworkInterfaceInformation();
                // Collection always assigns a fresh list, so inserting here puts loopback at index
                // 0 exactly once per scan.
                m_adapters.Insert(0, m_defaultNetworkAdapter);
                if (AdaptersChange != null)
                {
                    // Calling NetworkAdapters from a handler on this thread works because C# lock
                    // is reentrant for the owning thread.
                    AdaptersChange(m_adapters);
                }
            }
        }

        public List<LE.Model.NetworkAdapter> NetworkAdapters
        {
            get
            {
                lock (m_lockObject)
                {
                    // Copies the list only; the adapter objects are shared with the manager.
                    return new List<LE.Model.NetworkAdapter>(m_adapters);
                }
            }
        }

        public LE.Model.NetworkAdapter LoopbackAdapter
        {
            get
            {
                return m_defaultNetworkAdapter;
            }
        }

        void collectNetworkInterfaceInformation()
        {
            List<LE.Model.NetworkAdapter> adapters = new List<LE.Model.NetworkAdapter>();
            System.Net.NetworkInformation.IPGlobalProperties computerProperties = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties();
            System.Net.NetworkInformation.NetworkInterface[] nics = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces();
            // With no interfaces the list is left empty, and the scan still adds loopback.
            if (nics == null || nics.Length < 1)
            {
                m_adapters = adapters;
                return;
            }

            foreach (System.Net.NetworkInformation.NetworkInterface adapter in nics)
            {
                if (adapter.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up || adapter.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Dormant)
                {
                    LE.Model.NetworkAdapter newAdapter = new LE.Model.NetworkAdapter();
                    newAdapter.name = adapter.Description;
                    newAdapter.type = adapter.NetworkInterfaceType;

                    newAdapter.mac = adapter.GetPhysicalAddress().ToString();
                    newAdapter.macBytes = adapter.GetPhysicalAddress().GetAddressBytes();
                    System.Net.NetworkInformation.IPInterfaceProperties adapterProperties = adapter.GetIPProperties();
                    bool validAdapter = false;
                    // Only the first IPv4 unicast address is used because of the break; an adapter
                    // with only IPv6 addresses stays invalid and is dropped.
                    foreach (System.Net.NetworkInformation.UnicastIPAddressInformation ip in adapterProperties.UnicastAddresses)
                    {
                        if (ip.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                        {
                            newAdapter.ip = ip.Address.ToString();
                            newAdapter.ipBytes = ip.Address.GetAddressBytes();

                            if (ip.IPv4Mask != null)
                            {
                                newAdapter.mask = ip.IPv4Mask.ToString();
                                newAdapter.maskBytes = ip.IPv4Mask.GetAddressBytes();
                            }
                            else
                            {
                                // With no mask reported the adapter is treated as a single host,
                                // so its broadcast equals its IP.
                                newAdapter.mask = "255.255.255.255";
                                newAdapter.maskBytes = new byte[] { 255, 255, 255, 255 };
                            }

                            newAdapter.broadcastIp = computeBroadcastIp(newAdapter.ipBytes, newAdapter.maskBytes);
                            validAdapter = newAdapter.ip != m_defaultNetworkAdapter.ip;

                            break;
                        }
                    }

                    if (validAdapter)
                    {
                        adapters.Add(newAdapter);
                    }
                }
            }

            // Assigned only once the new list is complete, so an exception part way through leaves
            // the previous list in place.
            m_adapters = adapters;
        }

        string computeBroadcastIp(byte[] ipBytes, byte[] maskBytes)
        {
            string broadcastResult = "";
            for (int idx = 0; idx < 4; idx++)
            {
                // The ~ operator widens to int and sets the high bits; the byte cast keeps only
                // the low eight bits.
                byte bcastByte = (byte)(ipBytes[idx] | ~maskBytes[idx]);
                broadcastResult += bcastByte.ToString();
                if (idx < 3)
                {
                    broadcastResult += ".";
                }
            }
            return broadcastResult;
        }

        private void NetworkChange_NetworkAvailabilityChanged(object? sender, System.Net.NetworkInformation.NetworkAvailabilityEventArgs e)
        {
            try
            {
                // Exceptions are swallowed so a failed scan on the event thread does not escape
                // the callback; it just raises no AdaptersChange.
                scanForAdapters();
            }
            catch (Exception)
            {
            }
        }

        void NetworkChange_NetworkAddressChanged(object? sender, EventArgs e)
        {
            try
            {
                // Same handling as the availability handler: rescan and ignore any failure.
                scanForAdapters();
            }
            catch (Exception)
            {
            }
        }
    }
}
