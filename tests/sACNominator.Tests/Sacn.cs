using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using LE.Model;
using TELLATOR.Model;

namespace sACNominator.Tests;

/// <summary>
/// Builds E1.31 packets by hand and runs an ACNServer on the loopback adapter only.
/// </summary>
static class Sacn
{
    /// <summary>
    /// Every test uses the loopback adapter of one NetworkAdapterManager, created here.
    /// </summary>
    public static readonly NetworkAdapter Loopback = new NetworkAdapterManager().LoopbackAdapter;

    public static byte[] Data(Guid cid, string name, byte priority, byte sequence, int universe, params byte[] levels)
    {
        // There are 126 header bytes plus one per level, so three levels make 129 bytes.
        var p = new byte[126 + levels.Length];
        p[1] = 0x10;
        Encoding.ASCII.GetBytes("ASC-E1.17").CopyTo(p, 4);
        p[21] = 0x04;                       // root vector 4: data
        cid.ToByteArray().CopyTo(p, 22);
        Encoding.UTF8.GetBytes(name).CopyTo(p, 44);
        p[43] = 0x02;                       // framing vector 2: data
        p[108] = priority;
        p[111] = sequence;
        // The universe is stored big-endian: 300 gives 0x01 then 0x2C.
        p[113] = (byte)(universe >> 8);
        p[114] = (byte)universe;
        p[117] = 0x02;                      // DMP vector
        // The slot count is stored big-endian; three levels give a count of 4.
        p[123] = (byte)((levels.Length + 1) >> 8);
        p[124] = (byte)(levels.Length + 1); // count includes the start code at 125
        levels.CopyTo(p, 126);
        return p;
    }

    public static byte[] Sync(byte sequence, int address)
    {
        var p = new byte[49];
        p[1] = 0x10;
        Encoding.ASCII.GetBytes("ASC-E1.17").CopyTo(p, 4);
        p[21] = 0x08;
        p[43] = 0x01;
        p[44] = sequence;
        p[45] = (byte)(address >> 8);
        p[46] = (byte)address;
        return p;
    }

    public static void Send(params byte[][] packets)
    {
        // Each call uses a new client, which is disposed after sending.
        using var client = new UdpClient();
        foreach (var packet in packets)
            client.Send(packet, packet.Length, "127.0.0.1", ACNServer.DEFAULT_ARTNET_PORT);
    }

    /// <summary>Starts a server on loopback and resends the packet until its source is detected.</summary>
    public static ACNServer Start(byte[] first)
    {
        var server = new ACNServer();
        var detected = false;
        server.ArtnetNodeDetected += _ => detected = true;
        server.start([Loopback]);
        // The packet is resent on each poll because packets can arrive before the server is
        // listening.
        Assert.True(WaitUntil(() => { Send(first); return detected; }), "no source detected");
        return server;
    }

    /// <summary>
    /// The type is fixed to Ethernet and the name copies the MAC, so these adapters differ only by
    /// IP and MAC.
    /// </summary>
    public static NetworkAdapter Adapter(string ip, string mac) => new()
    {
        ip = ip, ipBytes = IPAddress.Parse(ip).GetAddressBytes(), mac = mac, name = mac, type = NetworkInterfaceType.Ethernet
    };

    public static bool WaitUntil(Func<bool> condition, int timeoutMs = 5000)
    {
        // The condition is checked before any sleep, so a condition that is already true returns
        // at once; after that it is polled every 50 ms until the deadline passes.
        var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!condition())
        {
            if (DateTime.UtcNow > end)
                return false;
            Thread.Sleep(50);
        }
        return true;
    }
}
