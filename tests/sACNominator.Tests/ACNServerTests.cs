/*
 * Runs ACNServer against real UDP traffic on the loopback adapter and checks what it reports:
 * sources with names, addresses and levels, adapter choice and bind errors, starting-universe
 * changes, multicast group membership, tick statistics, HTP and LTP merging, a busy port and
 * malformed packets. Each test builds packets with Sacn and starts a server through Sacn.Start or
 * ACNServer.start. Reception happens off the test thread, so results are polled with
 * Sacn.WaitUntil. Every test stops its server in a finally block, so the port is released even
 * when an assertion fails.
 */
using System.Net;
using System.Net.Sockets;
using sACNominator.ViewModels;
using static sACNominator.ACNServer;

namespace sACNominator.Tests;

/// <summary>
/// DisableParallelization keeps this collection from running alongside other collections, because
/// every test here binds the same UDP port and overlapping runs would make a bind fail.
/// </summary>
[CollectionDefinition("port 5568", DisableParallelization = true)]
public class Port5568 { }

[Collection("port 5568")]
public class ACNServerTests
{
    /// <summary>
    /// Three source ids shared by the tests; A and B mostly send at priority 100 and C at 50.
    /// </summary>
    static readonly Guid CidA = Guid.NewGuid(), CidB = Guid.NewGuid(), CidC = Guid.NewGuid();

    [Fact]
    public void ReceivesTwoSourcesWithTheirNamesAddressesAndLevels()
    {
        // Start returns only after desk A's packet has been detected, so the server is already
        // bound when desk B is sent.
        var server = Sacn.Start(Sacn.Data(CidA, "Desk A", 100, 1, 1, 10, 20, 30));
        try
        {
            Sacn.Send(Sacn.Data(CidB, "Desk B", 100, 1, 2, 40, 50));
            // The count is polled because packets are handled asynchronously.
            Assert.True(Sacn.WaitUntil(() => server.ServerNodes.Count == 2));

            // Sorting by name gives each desk a fixed index whatever order the packets arrived in.
            var nodes = server.ServerNodes.OrderBy(n => n.longName).ToList();
            Assert.Equal(["Desk A", "Desk B"], nodes.Select(n => n.longName));
            Assert.All(nodes, n => Assert.Equal(IPAddress.Loopback, n.ipAddress));
            // Universe 1 is slot 0 of the window and desk B's universe 2 is slot 1, which is why
            // the next line reads index 1.
            Assert.Equal([10, 20, 30], nodes[0].universeActivities[0].data.Take(3));
            Assert.Equal([40, 50], nodes[1].universeActivities[1].data.Take(2));
            // Only desk A sends universe 1, so the merged view of slot 0 equals its levels.
            Assert.Equal([10, 20, 30], server.getMergedUniverseStats(0).data.Take(3));
        }
        finally
        {
            server.stop();
        }
    }

    [Fact]
    public void StartPicksPreferredMacThen2xThenNonLoopbackAndReportsTheFailedBind()
    {
        // None of these addresses is on this machine: each bind fails and nothing is sent.
        var ethernet = Sacn.Adapter("198.51.100.7", "ETHERNET");
        var other = Sacn.Adapter("203.0.113.7", "OTHER");
        var twoNet = Sacn.Adapter("2.0.0.7", "TWONET");
        var server = new ACNServer();
        try
        {
            // The three start calls walk the order in the test name: the ETHERNET adapter wins
            // over a 2.x address, and without it the 2.x address wins over OTHER; loopback is not
            // picked in any of these calls.
            server.start([Sacn.Loopback, ethernet]);
            Assert.Same(ethernet, server.CurNetworkAdapter);
            // The error reaches Status asynchronously, hence the poll.
            Assert.True(Sacn.WaitUntil(() => server.Status.ToString().Contains("Error setting network adapter.")));

            server.start([Sacn.Loopback, twoNet, ethernet]);
            Assert.Same(ethernet, server.CurNetworkAdapter);

            server.start([Sacn.Loopback, other, twoNet]);
            Assert.Same(twoNet, server.CurNetworkAdapter);

            // Choosing a working adapter after the error rebinds and receives.
            var detected = false;
            server.ArtnetNodeDetected += _ => detected = true;
            // Setting CurNetworkAdapter alone, with no new start call, is expected to rebind.
            server.CurNetworkAdapter = Sacn.Loopback;
            // The packet is resent on every poll because packets sent before the rebind completes
            // are not received.
            Assert.True(Sacn.WaitUntil(() => { Sacn.Send(Sacn.Data(CidA, "A", 100, 1, 1, 1)); return detected; }));
            Assert.True(Sacn.WaitUntil(() => !server.Status.HasErrors));
        }
        finally
        {
            server.stop();
        }
    }

    [Fact]
    public void NewStartingUniverseForgetsSourcesAndTakesOnlyItsWindow()
    {
        var server = Sacn.Start(Sacn.Data(CidA, "A", 100, 1, 1, 1));
        var cleared = false;
        // A null argument to ArtnetNodeChange means the whole source list was cleared.
        server.ArtnetNodeChange += node => cleared = node == null;
        try
        {
            // Moving the window must drop every known source at once, without waiting for them to
            // time out.
            server.StartingUniverse = 100;
            Assert.Empty(server.ServerNodes);
            Assert.True(cleared);

            // A's universe 1 now lies outside the window starting at 100 and is ignored, while B's
            // universe 100 is slot 0.
            Sacn.Send(Sacn.Data(CidA, "A", 100, 2, 1, 1), Sacn.Data(CidB, "B", 100, 1, 100, 7, 8));
            Assert.True(Sacn.WaitUntil(() => server.ServerNodes.Count > 0));
            // Single also proves that A's packet created no node.
            var node = Assert.Single(server.ServerNodes);
            Assert.Equal(CidB, node.sourceId);
            Assert.Equal([7, 8], node.universeActivities[0].data.Take(2));
            Assert.Equal([7, 8], server.getMergedUniverseStats(0).data.Take(2));
        }
        finally
        {
            server.stop();
        }
    }

    [Fact]
    public void MulticastJoinsTheWindowOnLoopbackAndLeavesItWhenCleared()
    {
        // 239.255.0.u as /proc/net/igmp writes it.
        var groups = Enumerable.Range(1, 16).Select(u => $"{u:X2}00FFEF").ToList();
        var server = Sacn.Start(Sacn.Data(CidA, "A", 100, 1, 1, 1));
        try
        {
            server.MulticastEnabled = true;
            // The group list is reread on each poll; all 16 groups for universes 1 to 16 must
            // appear, e.g. u = 5 gives 0500FFEF.
            Assert.True(Sacn.WaitUntil(() => groups.All(LoopbackGroups().Contains)));

            server.MulticastEnabled = false;
            // Turning multicast off must leave every one of those groups.
            Assert.True(Sacn.WaitUntil(() => !groups.Any(LoopbackGroups().Contains)));
        }
        finally
        {
            server.stop();
        }
    }

    /// <summary>
    /// Parses /proc/net/igmp, so the test runs on Linux only: a line starting with a non-blank
    /// character names an interface in its second field, and the indented lines below it list that
    /// interface's groups in their first field; only groups under lo are collected.
    /// </summary>
    static List<string> LoopbackGroups()
    {
        var groups = new List<string>();
        var onLoopback = false;
        // Skip(1) drops the header line.
        foreach (var line in File.ReadLines("/proc/net/igmp").Skip(1))
        {
            // A null separator array splits on any run of whitespace.
            var fields = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (!char.IsWhiteSpace(line[0]))
                onLoopback = fields[1] == "lo";
            else if (onLoopback)
                groups.Add(fields[0]);
        }
        return groups;
    }

    [Fact]
    public void TickReportsActivitySeveralSourcesSequenceGapsAndSyncThenDropsSilentSources()
    {
        var server = Sacn.Start(Sacn.Data(CidA, "A", 100, 1, 1, 1));
        var removed = new List<ArtnetServerNode>();
        server.ArtnetNodeChange += node => { lock (removed) removed.Add(node); };
        try
        {
            var stats = server.getUniverseStats(0);
            // Evaluated afresh each time, so it sees the current list and returns null once A has
            // been dropped.
            Func<ArtnetServerNode?> nodeA = () => server.ServerNodes.FirstOrDefault(n => n.sourceId == CidA);
            // Three gaps of 3 in each burst; a tick counts them.
            Sacn.WaitUntil(() =>
            {
                // A and B send the same universe, which should count as several senders, and each
                // burst ends with a Sync packet that should set IsReceivedACNSync.
                foreach (byte sequence in new byte[] { 10, 13, 16, 19 })
                    Sacn.Send(Sacn.Data(CidA, "A", 100, sequence, 1, 1), Sacn.Data(CidB, "B", 100, sequence, 1, 2), Sacn.Sync(sequence, 1));
                return stats.packetsPerSecond > 0 && stats.hasMultipleSenders && nodeA()?.universeActivities[0].sequenceError == true && server.IsReceivedACNSync;
            });
            // The WaitUntil result above is not asserted; these asserts report which of the
            // conditions did not hold.
            Assert.True(stats.isActive);
            Assert.True(stats.packetsPerSecond > 0);
            Assert.True(stats.hasMultipleSenders);
            Assert.True(nodeA()?.universeActivities[0].sequenceError);
            Assert.True(server.IsReceivedACNSync);

            // No more packets are sent, so the sources should time out and be removed; the wait is
            // 8 s.
            Assert.True(Sacn.WaitUntil(() => server.ServerNodes.Count == 0, 8000));
            // The tick raises the removal after it releases the lock that ServerNodes takes.
            Assert.True(Sacn.WaitUntil(() => { lock (removed) return removed.Any(node => node.sourceId == CidA); }));
        }
        finally
        {
            server.stop();
        }
    }

    [Fact]
    public void MergesHtpAmongTheTopPriorityAndLtpFromTheNewestTopPrioritySource()
    {
        var server = Sacn.Start(Sacn.Data(CidA, "A", 100, 1, 1, 10, 200, 0));
        try
        {
            Sacn.Send(Sacn.Data(CidC, "C", 50, 1, 1, 255, 255, 255));
            // The pause puts B's arrival clearly after A's and C's, which the LTP case relies on.
            Thread.Sleep(20);
            Sacn.Send(Sacn.Data(CidB, "B", 100, 1, 1, 50, 100, 0));
            Assert.True(Sacn.WaitUntil(() => server.ServerNodes.Count == 3));
            var merged = server.getMergedUniverseStats(0);

            server.CurrentMergeMode = MergeMode.Htp;
            // HTP takes the highest level per slot among the priority-100 sources only:
            // max(10,50)=50, max(200,100)=200, max(0,0)=0; C's 255s are left out because C is at
            // priority 50.
            server.updateMergedUniverseStats();
            Assert.Equal([50, 200, 0], merged.data.Take(3));
            Assert.Equal(100, merged.priority);
            // activeSourceCount still counts all three sources, C included.
            Assert.Equal(3, merged.activeSourceCount);

            server.CurrentMergeMode = MergeMode.Ltp;
            server.updateMergedUniverseStats();
            // LTP copies B, the newest priority-100 source: 50, 100, 0.
            Assert.Equal([50, 100, 0], merged.data.Take(3));
            Assert.Equal(CidB, merged.lastSenderNode.sourceId);

            // C leaves universe 1 but goes on sending universe 2: after 4 s only A and B merge.
            Assert.True(Sacn.WaitUntil(() =>
            {
                // All three are resent on each poll, so A and B stay live while C's universe 1
                // ages out.
                Sacn.Send(Sacn.Data(CidA, "A", 100, 1, 1, 10, 200, 0), Sacn.Data(CidB, "B", 100, 1, 1, 50, 100, 0), Sacn.Data(CidC, "C", 50, 1, 2, 1));
                server.updateMergedUniverseStats();
                return merged.activeSourceCount == 2;
            }, 8000));

            // The two merge-mode flags exclude each other: setting one clears the other.
            var details = new UniverseDetailsViewModel { IsLtpSelected = true };
            Assert.False(details.IsHtpSelected);
            details.IsHtpSelected = true;
            Assert.False(details.IsLtpSelected);
        }
        finally
        {
            server.stop();
        }
    }

    [Fact]
    public void AnotherProgramOnThePortIsReportedWithTheFailedBind()
    {
        // Holding the port first makes the server's bind fail.
        using var other = new UdpClient(new IPEndPoint(IPAddress.Loopback, DEFAULT_ARTNET_PORT));
        var server = new ACNServer();
        try
        {
            server.start([Sacn.Loopback]);
            Assert.True(Sacn.WaitUntil(() => server.Status.ToString().Contains("Error setting network adapter.")));
            // AnotherAppIsUsingPort is expected to tell this case apart from an adapter address
            // that is not local.
            Assert.True(server.AnotherAppIsUsingPort);
        }
        finally
        {
            server.stop();
        }
    }

    [Fact]
    public void IgnoresPacketsThatAreNotLevelsOfAValidUniverse()
    {
        // Each spoilt packet starts as a valid data packet from a fresh source named spoilt, then
        // has one or two bytes changed.
        static byte[] Spoilt(Action<byte[]> spoil)
        {
            var packet = Sacn.Data(Guid.NewGuid(), "spoilt", 100, 1, 1, 9);
            spoil(packet);
            return packet;
        }

        var server = Sacn.Start(Sacn.Data(CidA, "A", 100, 1, 1, 1));
        try
        {
            Sacn.Send(
                Spoilt(p => p[4] = (byte)'X'),                  // identifier
                Spoilt(p => p[21] = 0x08),                      // root vector: not data
                Spoilt(p => p[125] = 0xDD),                     // start code
                Spoilt(p => p[114] = 0),                        // universe 0
                Spoilt(p => { p[113] = 0xFA; p[114] = 0x00; }), // universe 64000
                Spoilt(p => p[124] = 3),                        // two slots counted, one sent
                Sacn.Data(CidB, "B", 100, 1, 1, 1));
            // B is sent last in the same batch, so waiting for B gives the spoilt packets before
            // it time to arrive.
            Assert.True(Sacn.WaitUntil(() => server.ServerNodes.Any(n => n.sourceId == CidB)));
            Assert.DoesNotContain(server.ServerNodes, n => n.longName == "spoilt");
        }
        finally
        {
            server.stop();
        }
    }
}
