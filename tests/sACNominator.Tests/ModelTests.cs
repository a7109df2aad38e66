/*
 * Checks the model and view-model pieces that need no packets: adapter scanning and choice, the
 * starting universe and its slots, status passed up from child to parent, the Constants helpers
 * and DMXHistory. Each test builds its own objects and checks them only through public members.
 */
using LE.Model;
using sACNominator.ViewModels;
using TELLATOR.Model;

namespace sACNominator.Tests;

public class ModelTests
{
    [Fact]
    public void ScanPutsTheLoopbackAdapterFirst()
    {
        var manager = new NetworkAdapterManager();
        List<NetworkAdapter>? reported = null;
        manager.AdaptersChange += adapters => reported = adapters;
        // The test expects scanForAdapters to raise AdaptersChange with the same list it stores in
        // NetworkAdapters.
        manager.scanForAdapters();

        var adapters = manager.NetworkAdapters;
        Assert.Same(manager.LoopbackAdapter, adapters[0]);
        Assert.Equal("Inside this computer only", adapters[0].name);
        Assert.DoesNotContain(adapters.Skip(1), adapter => adapter.ip == "127.0.0.1");
        Assert.Equal(adapters, reported);
    }

    [Fact]
    public void SessionSelectsThePreferredAdapterElseLoopback()
    {
        var manager = new NetworkAdapterManager();
        manager.scanForAdapters();
        // Any scanned adapter would do; the last one is taken as the preferred adapter.
        var preferred = manager.NetworkAdapters.Last();

        var session = new NetworkSessionViewModel();
        // A MAC that matches no adapter falls back to the loopback adapter.
        session.AttachNetworkAdapterManager(manager, "no such MAC");
        Assert.Equal(manager.NetworkAdapters, session.Adapters);
        Assert.Same(manager.LoopbackAdapter, session.SelectedAdapter);

        session = new NetworkSessionViewModel();
        session.AttachNetworkAdapterManager(manager, preferred.mac);
        Assert.Same(preferred, session.SelectedAdapter);
    }

    [Fact]
    public void StartingUniverseIsClampedAndRenumbersTheSlots()
    {
        var session = new NetworkSessionViewModel();
        var changes = new List<int>();
        session.StartingUniverseChanged += changes.Add;

        // 64000 is clamped so that the 16 slots end at 63999: 63984 + 15.
        session.StartingUniverse = 64000;
        Assert.Equal(Enumerable.Range(63984, 16), session.Universes.Select(slot => slot.DisplayUniverseNumber));
        // 0 is raised to 1, so the slots run from 1 to 16.
        session.StartingUniverse = 0;
        Assert.Equal(Enumerable.Range(1, 16), session.Universes.Select(slot => slot.DisplayUniverseNumber));
        // StartingUniverseChanged reports the clamped values, not the ones that were assigned.
        Assert.Equal([63984, 1], changes);
    }

    [Fact]
    public void SubsystemStatusCarriesAChildsErrorAndWarningToItsParentUntilCleared()
    {
        var parent = new SubsystemStatus();
        var child = new SubsystemStatus { Parent = parent };
        Assert.Equal("ok", parent.ToString());

        child.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.artnet, "Bind failed", "Port busy.");
        child.Warning = new SubsystemStatus.Event(SubsystemStatus.EventClass.artnet, "Late.", "");
        Assert.True(parent.HasErrors);
        Assert.True(parent.HasWarnings);
        // The error text comes before the warning text, and each one ends in \r\r.
        Assert.Equal("Bind failed. Port busy.\r\rLate.\r\r", parent.ToString());

        // Clearing the child also removes what it had passed up to the parent.
        child.clear();
        Assert.False(parent.HasErrors);
        Assert.False(parent.HasWarnings);
        Assert.Equal("ok", parent.ToString());
    }

    [Fact]
    public void ConstantsScaleAndRestrainAndCheckNames()
    {
        // scale maps 5 on 0..10 to 150 on 100..200; 50 lies past the top of the input range and
        // gives 200, so the result is capped.
        Assert.Equal(150, Constants.scale(5, 0, 10, 100, 200));
        Assert.Equal(200, Constants.scale(50, 0, 10, 100, 200));
        Assert.Equal(0, Constants.restrainValue(-1, 0, 10));
        Assert.Equal(10, Constants.restrainValue(11, 0, 10));
        Assert.Equal(5, Constants.restrainValue(5, 0, 10));

        // The name is trimmed and lowercased; an empty name or a '-' throws a plain Exception, and
        // the next lines check its message.
        Assert.Equal("dimmer.1", Constants.validateFormulaNameSyntax("  Dimmer.1 "));
        Assert.Equal("Name cannot be empty", Assert.Throws<Exception>(() => Constants.validateFormulaNameSyntax("  ")).Message);
        Assert.Equal("Invalid character '-'", Assert.Throws<Exception>(() => Constants.validateFormulaNameSyntax("red-1")).Message);
    }

    [Fact]
    public void DMXHistoryGivesValuesBackInOrderAndClears()
    {
        var history = new DMXHistory();
        for (byte value = 1; value <= 5; value++)
            history.addValueToHistory(value);

        var length = history.History.Length;
        // History is read as a ring: starting at HistoryFirstIndex and wrapping with % length
        // yields the values from oldest to newest.
        var fromFirst = Enumerable.Range(0, length).Select(i => history.History[(history.HistoryFirstIndex + i) % length]);
        // Unused entries hold 0, so filtering out zeros leaves exactly the five values, and the
        // newest one is last.
        Assert.Equal([1, 2, 3, 4, 5], fromFirst.Where(value => value != 0));
        Assert.Equal(5, fromFirst.Last());

        history.clear();
        Assert.All(history.History, value => Assert.Equal(0, value));
    }
}
