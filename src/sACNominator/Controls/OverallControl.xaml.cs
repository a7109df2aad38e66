/*
 * Hosts the sACN monitor view. It owns the network adapter manager and an ACNServer, and it
 * connects the universe list, the node list, the DMX grid, the history and the details panes to
 * that server. A 70 ms timer applies the HTP/LTP merge mode, recomputes the merged stats and
 * redraws the DMX grid and history. A 500 ms timer resolves the current selection to a
 * UniverseStats object, refreshes the lists and updates the error and port-in-use banners. The
 * current selection is either a merged (global) universe or one universe of a single source node.
 * NetworkSession events from the view model push adapter, starting universe and multicast changes
 * into the server. Both timers start in the constructor, and stop() must be called to halt them
 * and the server.
 */
using static sACNominator.ACNServer;
using CommunityToolkit.Mvvm.DependencyInjection;
using TELLATOR.Model;
using sACNominator.ViewModels;
using System;
using System.Diagnostics;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Windows.Threading;

namespace sACNominator.Controls
{
    /// <summary>
    /// Interaction logic for OverallControl.xaml
    /// </summary>
    public partial class OverallControl : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Runs at Render priority so the fast refresh happens before the dispatcher's
        /// lower-priority work.
        /// </summary>
        DispatcherTimer m_updateTimer = new DispatcherTimer(DispatcherPriority.Render);
        DispatcherTimer m_slowUpdateTimer = new DispatcherTimer();
        /// <summary>
        /// Shared by both timers: the slow tick replaces it and the fast tick draws it. It is null
        /// when the selected index is negative.
        /// </summary>
        UniverseStats m_curUniverseStats = null;

        private enum SelectionKind
        {
            GlobalUniverse,
            SourceUniverse
        }
        /// <summary>
        /// The selection state read by updateSelectedUniverseStats. m_selectedSource is used only
        /// for SourceUniverse, and m_selectedUniverseIndex indexes either that node's
        /// universeActivities or the server's merged universes.
        /// </summary>
        private SelectionKind m_selectionKind = SelectionKind.GlobalUniverse;
        private ArtnetServerNode m_selectedSource = null;
        private int m_selectedUniverseIndex = 0;
        ACNServer m_server = null;
        NetworkAdapterManager m_networkManager;
        public OverallControl()
        {
            InitializeComponent();

            DataContextChanged += OverallControl_DataContextChanged;

            m_networkManager = new NetworkAdapterManager();
            m_networkManager.scanForAdapters();

            m_server = new ACNServer();
            m_server.start(m_networkManager.NetworkAdapters);

            // The selector's defaults (starting universe 1, multicast on) are copied into the
            // server below. They hold until a MainViewModel arrives and DataContextChanged
            // overwrites them with the session's values.
            networkSelectorControl.init(m_networkManager);
            networkSelectorControl.Adapter = m_server.CurNetworkAdapter;
            networkSelectorControl.PreferredMAC = m_server.PreferredNetworkAdapterMAC;
            networkSelectorControl.StartingUniverse = 1;
            networkSelectorControl.MulticastEnabled = true;

            m_server.StartingUniverse = networkSelectorControl.StartingUniverse;
            m_server.MulticastEnabled = networkSelectorControl.MulticastEnabled;


            // Bound rather than copied: the view model arrives after this constructor.
            universesControl.SetBinding(DataContextProperty, nameof(MainViewModel.NetworkSession));
            universesControl.SelectedIndex = 0;
            universesControl.SelectionChange += UniversesControl_SelectionChange;
            universeDMXDataControl.SelectionChange += UniverseDMXDataControl_SelectionChange;

            // The nodes control gets the running server so that its own update() can read source
            // nodes from it.
            nodesControl.init(m_server);
            nodesControl.SelectionChange += NodesControl_SelectionChange;


            m_updateTimer.Interval = TimeSpan.FromMilliseconds(70);
            m_updateTimer.Tick += m_updateTimer_Tick;
            m_updateTimer.Start();

            m_slowUpdateTimer.Interval = TimeSpan.FromMilliseconds(500);
            m_slowUpdateTimer.Tick += m_slowUpdateTimer_Tick;
            m_slowUpdateTimer.Start();

            // Runs the first slow refresh immediately, so m_curUniverseStats is filled before the
            // fast timer's first tick.
            selectGlobalUniverse(0);
        }

        /// <summary>
        /// Moves the three NetworkSession subscriptions from the old view model to the new one and
        /// pushes the new session's current values into the server.
        /// </summary>
        private void OverallControl_DataContextChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            // detach old handlers if any
            if (e.OldValue is MainViewModel oldVm)
            {
                oldVm.NetworkSession.SelectedAdapterChanged -= NetworkSession_SelectedAdapterChanged;
                oldVm.NetworkSession.StartingUniverseChanged -= NetworkSession_StartingUniverseChanged;
                oldVm.NetworkSession.MulticastEnabledChanged -= NetworkSession_MulticastEnabledChanged;
            }

            // attach new handlers if present
            if (e.NewValue is MainViewModel newVm)
            {
                // Removing before adding means a view model that is already subscribed does not
                // get each handler twice.
                newVm.NetworkSession.SelectedAdapterChanged -= NetworkSession_SelectedAdapterChanged;
                newVm.NetworkSession.StartingUniverseChanged -= NetworkSession_StartingUniverseChanged;
                newVm.NetworkSession.MulticastEnabledChanged -= NetworkSession_MulticastEnabledChanged;

                newVm.NetworkSession.SelectedAdapterChanged += NetworkSession_SelectedAdapterChanged;
                newVm.NetworkSession.StartingUniverseChanged += NetworkSession_StartingUniverseChanged;
                newVm.NetworkSession.MulticastEnabledChanged += NetworkSession_MulticastEnabledChanged;
                // apply initial session values
                if (newVm.NetworkSession.SelectedAdapter != null)
                {
                    // When the session has no adapter, the adapter the server picked in start()
                    // stays in use.
                    m_server.CurNetworkAdapter = newVm.NetworkSession.SelectedAdapter;
                }

                m_server.StartingUniverse = newVm.NetworkSession.StartingUniverse;
                m_server.MulticastEnabled = newVm.NetworkSession.MulticastEnabled;
            }
        }

        /// <summary>
        /// Both are null until the DataContext is a MainViewModel, so callers check for null or use
        /// ?..
        /// </summary>
        private NetworkSessionViewModel NetworkSession => (DataContext as MainViewModel)?.NetworkSession;
        private UniverseDetailsViewModel UniverseDetails => (DataContext as MainViewModel)?.UniverseDetails;


        /// <summary>
        /// The timers stop before the server, so no tick calls into the server after it has
        /// stopped.
        /// </summary>
        public void stop()
        {
            m_updateTimer.Stop();
            m_slowUpdateTimer.Stop();
            m_server.stop();
        }

        /// <summary>
        /// A node together with a universe other than -1 selects that node's own universe. Any
        /// other combination falls back to a global universe, with -1 mapped to 0. For example,
        /// (null, 3) selects merged universe 3, and (null, -1) selects merged universe 0.
        /// </summary>
        private void NodesControl_SelectionChange(ArtnetServerNode node, int universe)
        {
            if (node != null && universe != -1)
            {
                universesControl.clearSelection();
                m_selectionKind = SelectionKind.SourceUniverse;
                m_selectedSource = node;
                m_selectedUniverseIndex = universe;
                if (UniverseDetails != null) UniverseDetails.IsGlobalSelection = false;
            }
            else
            {
                universe = (universe != -1) ? universe : 0;

                universesControl.SelectedIndex = universe;
                selectGlobalUniverse(universe);
            }
            // Refreshes at once instead of waiting up to 500 ms. In the source branch nothing else
            // triggers this refresh, because selectGlobalUniverse is not called.
            m_slowUpdateTimer_Tick(null, null);
            updateHistory();
        }

        private void UniversesControl_SelectionChange()
        {
            // Clears the node list so that only one of the two lists shows a selection.
            nodesControl.clearSelection();
            selectGlobalUniverse(universesControl.SelectedIndex);
        }

        private void selectGlobalUniverse(int universeIndex)
        {
            m_selectionKind = SelectionKind.GlobalUniverse;
            m_selectedSource = null;
            m_selectedUniverseIndex = universeIndex;
            if (UniverseDetails != null) UniverseDetails.IsGlobalSelection = true;
            m_slowUpdateTimer_Tick(null, null);
        }

        private void UniverseDMXDataControl_SelectionChange()
        {
            updateHistory();
        }

        private void updateSelectedUniverseStats()
        {
            // With a negative index the stats are cleared, so updateHistory returns early and the
            // DMX grid receives null.
            if (m_selectedUniverseIndex < 0)
            {
                m_curUniverseStats = null;
                return;
            }
            if (m_selectionKind == SelectionKind.SourceUniverse && m_selectedSource != null)
            {
                m_curUniverseStats = m_selectedSource.universeActivities[m_selectedUniverseIndex];
            }
            else
            {
                m_curUniverseStats = m_server.getMergedUniverseStats(m_selectedUniverseIndex);
            }
        }

        private void updateHistory()
        {
            if (m_curUniverseStats == null) return;
            // Shows the history of the channel highlighted in the DMX grid, taken from the stats
            // for the current selection.
            int highlightedIndex = universeDMXDataControl.SelectedIndex;
            historyControl.setHistory(m_curUniverseStats.histories[highlightedIndex], highlightedIndex);
        }

        private void m_slowUpdateTimer_Tick(object sender, EventArgs e)
        {
            updateSelectedUniverseStats();
            universesControl.update(m_server);
            // Uses starting universe 1 when no view model is attached.
            universeDetailsControl.update(NetworkSession?.StartingUniverse ?? 1, m_curUniverseStats, 0);
            nodesControl.update();

            if (m_server.Status.HasErrors)
            {
                errorControl.setDetails(m_server.Status.ToString());
                errorControl.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                errorControl.Visibility = System.Windows.Visibility.Collapsed;
            }

            portAlreadyInUseWarningBox.Visibility = m_server.AnotherAppIsUsingPort ?
                System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

            // Keeps the history pane pointed at the new stats object after the selection is
            // resolved again.
            updateHistory();
        }

        private void m_updateTimer_Tick(object sender, EventArgs e)
        {
            // Toggle merge mode based on HTP checkbox if available
            m_server.CurrentMergeMode = (UniverseDetails != null && UniverseDetails.IsHtpSelected) ? MergeMode.Htp : MergeMode.Ltp;
            // Runs after the merge mode is set, so a change to the HTP checkbox takes effect on
            // this same tick.
            m_server.updateMergedUniverseStats();
            universeDMXDataControl.update(m_curUniverseStats);
            historyControl.update();
        }
        private void NetworkSession_StartingUniverseChanged(int startingUniverse)
        {
            m_server.StartingUniverse = startingUniverse;
            // A new starting universe resets both the list and the stored selection to index 0.
            universesControl.SelectedIndex = 0;
            selectGlobalUniverse(0);
        }
        private void NetworkSession_MulticastEnabledChanged(bool enabled)
        {
            m_server.MulticastEnabled = enabled;
        }
        private void NetworkSession_SelectedAdapterChanged(LE.Model.NetworkAdapter adapter)
        {
            m_server.CurNetworkAdapter = adapter;
        }

        /// <summary>
        /// Handles the hyperlink's navigation by passing its absolute URI to openWebLink.
        /// </summary>
        private void Jalromex_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            openWebLink(e.Uri.AbsoluteUri);
        }

        public void openWebLink(string url)
        {
            try
            {
                // UseShellExecute = true lets the shell open the URL in its default handler. Any
                // failure to launch is ignored.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (System.Exception)
            {
            }
        }
    }
}
