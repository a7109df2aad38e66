/*
 * Holds the view state behind the main window: a network session, a universe details panel and a
 * status line. The network session keeps a fixed set of universe slots numbered from a clamped
 * starting universe. It mirrors the adapter list of an attached manager and raises plain events
 * only when the starting universe, multicast flag or selected adapter really changes. Adapter list
 * changes from the manager are queued onto the UI dispatcher, where the list is rebuilt and an
 * adapter is reselected by remembered MAC, by the previous selection, or by falling back to the
 * manager's loopback adapter. The details panel keeps its HTP and LTP choices from both being
 * true.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using LE.Model;
using TELLATOR.Model;

namespace sACNominator.ViewModels;

public class MainViewModel : ObservableObject
{
    private string _statusText = "Waiting for sACN data.";

    public MainViewModel()
    {
        NetworkSession = new NetworkSessionViewModel();
        UniverseDetails = new UniverseDetailsViewModel();
    }

    public NetworkSessionViewModel NetworkSession { get; }

    public UniverseDetailsViewModel UniverseDetails { get; }

    public string StatusText
    {
        get => _statusText;
        set => SetProperty(ref _statusText, value);
    }

}

public class NetworkSessionViewModel : ObservableObject
{
    private NetworkAdapter? _selectedAdapter;
    private NetworkAdapterManager? _networkAdapterManager;
    private int _startingUniverse = 1;
    private bool _multicastEnabled = true;
    /// <summary>
    /// Remembered MAC used to pick an adapter when the list is rebuilt; selecting any non-null
    /// adapter replaces it.
    /// </summary>
    private string _preferredMac = string.Empty;

    public NetworkSessionViewModel()
    {
        for (int i = 0; i < SacnConstants.MonitoredUniverseCount; i++)
            Universes.Add(new UniverseSlotViewModel(i));

        // Numbers the slots at once, so slot i shows 1 + i before anything changes; slot 0 shows
        // 1.
        UpdateUniverseNumbers();
    }

    public ObservableCollection<UniverseSlotViewModel> Universes { get; } = new();

    public ObservableCollection<NetworkAdapter> Adapters { get; } = new();

    public int Port => SacnConstants.SacnPort;

    public event Action<NetworkAdapter?>? SelectedAdapterChanged;

    public event Action<int>? StartingUniverseChanged;

    public event Action<bool>? MulticastEnabledChanged;

    public int StartingUniverse
    {
        get => _startingUniverse;
        set
        {
            // Out-of-range values are clamped, not rejected: anything below MinUniverse becomes
            // MinUniverse and anything above MaxStartingUniverse becomes MaxStartingUniverse.
            int clamped = value;
            if (clamped < SacnConstants.MinUniverse)
                clamped = SacnConstants.MinUniverse;
            else if (clamped > SacnConstants.MaxStartingUniverse)
                clamped = SacnConstants.MaxStartingUniverse;

            // SetProperty returns false when the clamped value equals the current one, so
            // re-entering the same number renumbers nothing and raises no event.
            if (!SetProperty(ref _startingUniverse, clamped))
                return;

            UpdateUniverseNumbers();
            StartingUniverseChanged?.Invoke(_startingUniverse);
        }
    }

    public bool MulticastEnabled
    {
        get => _multicastEnabled;
        set
        {
            if (!SetProperty(ref _multicastEnabled, value))
                return;

            MulticastEnabledChanged?.Invoke(_multicastEnabled);
        }
    }

    public NetworkAdapter? SelectedAdapter
    {
        get => _selectedAdapter;
        set
        {
            if (!SetProperty(ref _selectedAdapter, value))
                return;

            // A null selection leaves the remembered MAC alone, so a later refresh can still pick
            // that adapter again.
            if (value is not null)
                _preferredMac = value.mac;

            SelectedAdapterChanged?.Invoke(_selectedAdapter);
        }
    }

    public void AttachNetworkAdapterManager(NetworkAdapterManager? manager, string preferredMac)
    {
        // Attaching the same manager twice does nothing, which avoids a second AdaptersChange
        // subscription and keeps the remembered MAC.
        if (ReferenceEquals(_networkAdapterManager, manager))
            return;

        if (_networkAdapterManager is not null)
            _networkAdapterManager.AdaptersChange -= NetworkAdapterManager_AdaptersChange;

        _networkAdapterManager = manager;

        if (_networkAdapterManager is null)
        {
            // Detaching empties the list and clears the selection; the remembered MAC survives
            // because a null selection does not change it.
            Adapters.Clear();
            SelectedAdapter = null;
            return;
        }

        // Set before the first refresh so that refresh can pick the adapter with this MAC.
        _preferredMac = preferredMac ?? string.Empty;

        _networkAdapterManager.AdaptersChange += NetworkAdapterManager_AdaptersChange;
        RefreshAdapters(_networkAdapterManager.NetworkAdapters);
    }

    private void UpdateUniverseNumbers()
    {
        for (int i = 0; i < Universes.Count; i++)
        {
            Universes[i].DisplayUniverseNumber = _startingUniverse + i;
        }
    }

    private void NetworkAdapterManager_AdaptersChange(List<NetworkAdapter> adapters)
    {
        // The manager may raise this off the UI thread, and the bound ObservableCollection must be
        // changed on the dispatcher thread; BeginInvoke queues the rebuild there without blocking
        // the caller.
        Application.Current.Dispatcher.BeginInvoke(() => { RefreshAdapters(adapters); });
    }

    /// <summary>
    /// Needs an attached manager, because the loopback fallback dereferences it.
    /// </summary>
    private void RefreshAdapters(List<NetworkAdapter> adapters)
    {
        Adapters.Clear();
        NetworkAdapter? preferredAdapter = null;

        foreach (NetworkAdapter adapter in adapters)
        {
            Adapters.Add(adapter);

            // A MAC match with the remembered MAC wins even over an earlier match on the old
            // selection's MAC and IP; that second test is only tried while nothing has been chosen
            // yet.
            if (!string.IsNullOrEmpty(_preferredMac) &&
                adapter.mac == _preferredMac)
            {
                preferredAdapter = adapter;
            }
            else if (preferredAdapter is null &&
                     _selectedAdapter is not null &&
                     adapter.mac == _selectedAdapter.mac &&
                     adapter.ip == _selectedAdapter.ip)
            {
                preferredAdapter = adapter;
            }
        }

        // When nothing matches, the manager's loopback adapter is chosen and put first in the list
        // if the list lacks it.
        if (preferredAdapter is null && _networkAdapterManager!.LoopbackAdapter is not null)
        {
            preferredAdapter = _networkAdapterManager.LoopbackAdapter;
            
            if (!Adapters.Contains(preferredAdapter))
                Adapters.Insert(0, preferredAdapter);
        }

        if (preferredAdapter is not null)
        {
            // Setting SelectedAdapter overwrites the remembered MAC with the chosen adapter's MAC,
            // so it is saved and restored. For example, if MAC A is absent and loopback is chosen,
            // A is kept and reselected once it reappears. When nothing is chosen, the old
            // selection stays as it is.
            string mac = _preferredMac;
            SelectedAdapter = preferredAdapter;
            _preferredMac = mac;
        }
    }
}

public class UniverseDetailsViewModel : ObservableObject
{
    private string _title = "Universe Details";
    private string _packetsText = "No Activity Detected.";
    private string _sourceNameText = "—";
    private string _priorityText = "0";
    private string _activeSourcesText = "0";
    private string _mergeSummaryText = string.Empty;
    private bool _isMergeModeEnabled = true;
    private bool _isHtpSelected = true;
    private bool _isLtpSelected;
    private bool _isGlobalSelection = true;

    public string Title
    {
        get => _title;
        set => SetProperty(ref _title, value);
    }

    public string PacketsText
    {
        get => _packetsText;
        set => SetProperty(ref _packetsText, value);
    }

    public string SourceNameText
    {
        get => _sourceNameText;
        set => SetProperty(ref _sourceNameText, value);
    }

    public string PriorityText
    {
        get => _priorityText;
        set => SetProperty(ref _priorityText, value);
    }

    public string ActiveSourcesText
    {
        get => _activeSourcesText;
        set => SetProperty(ref _activeSourcesText, value);
    }

    public string MergeSummaryText
    {
        get => _mergeSummaryText;
        set => SetProperty(ref _mergeSummaryText, value);
    }

    public bool IsMergeModeEnabled
    {
        get => _isMergeModeEnabled;
        set => SetProperty(ref _isMergeModeEnabled, value);
    }

    public bool IsHtpSelected
    {
        get => _isHtpSelected;
        set
        {
            // Only setting true clears LTP; setting false can leave both false. The nested set of
            // the other flag to false stops at this same check, so the two setters do not loop.
            if (!SetProperty(ref _isHtpSelected, value) || !value)
                return;

            IsLtpSelected = false;
        }
    }

    public bool IsLtpSelected
    {
        get => _isLtpSelected;
        set
        {
            if (!SetProperty(ref _isLtpSelected, value) || !value)
                return;

            IsHtpSelected = false;
        }
    }

    public bool IsGlobalSelection
    {
        get => _isGlobalSelection;
        set => SetProperty(ref _isGlobalSelection, value);
    }
}

public class UniverseSlotViewModel : ObservableObject
{
    private int _displayUniverseNumber;
    private bool _isActive;
    private uint _packetsPerSecond;
    private bool _hasMultipleSources;

    /// <summary>
    /// SlotIndex is the slot's fixed position, while DisplayUniverseNumber follows the starting
    /// universe.
    /// </summary>
    public UniverseSlotViewModel(int slotIndex)
    {
        SlotIndex = slotIndex;
    }

    public int SlotIndex { get; }

    public int DisplayUniverseNumber
    {
        get => _displayUniverseNumber;
        set => SetProperty(ref _displayUniverseNumber, value);
    }

    public bool IsActive
    {
        get => _isActive;
        set => SetProperty(ref _isActive, value);
    }

    public uint PacketsPerSecond
    {
        get => _packetsPerSecond;
        set => SetProperty(ref _packetsPerSecond, value);
    }

    public bool HasMultipleSources
    {
        get => _hasMultipleSources;
        set => SetProperty(ref _hasMultipleSources, value);
    }
}
