using System.Net;
using static sACNominator.ACNServer;

namespace sACNominator.Tests;

[CollectionDefinition("port 5568", DisableParallelization = true)]
public class Port5568 { }

[Collection("port 5568")]
public class ACNServerTests
{
    static readonly Guid CidA = Guid.NewGuid(), CidB = Guid.NewGuid();

    [Fact]
    public void ReceivesTwoSourcesWithTheirNamesAddressesAndLevels()
    {
        var server = Sacn.Start(Sacn.Data(CidA, "Desk A", 100, 1, 1, 10, 20, 30));
        try
        {
            Sacn.Send(Sacn.Data(CidB, "Desk B", 100, 1, 2, 40, 50));
            Assert.True(Sacn.WaitUntil(() => server.ServerNodes.Count == 2));

            var nodes = server.ServerNodes.OrderBy(n => n.longName).ToList();
            Assert.Equal(["Desk A", "Desk B"], nodes.Select(n => n.longName));
            Assert.All(nodes, n => Assert.Equal(IPAddress.Loopback, n.ipAddress));
            Assert.Equal([10, 20, 30], nodes[0].universeActivities[0].data.Take(3));
            Assert.Equal([40, 50], nodes[1].universeActivities[1].data.Take(2));
            Assert.Equal([10, 20, 30], server.getMergedUniverseStats(0).data.Take(3));
        }
        finally
        {
            server.stop();
        }
    }
}
