/*
 * Plain data holder for one network interface: its name, type, and IP, MAC, mask and broadcast
 * addresses, the first three also in byte form; ToString shows the IP followed by the name in
 * parentheses.
 */
using System.Net.NetworkInformation;

namespace LE.Model
{
    public class NetworkAdapter
    {
        public string name;
        public string ip;
        public byte[]? ipBytes;
        public string mac;
        public byte[]? macBytes;
        public string mask;
        public byte[]? maskBytes;
        public string broadcastIp;

        public NetworkInterfaceType type;

        public override string ToString()
        {
            return ip + " (" + name + ")";
        }

    }
}
