/*
 * Links a WPF adapter picker to a NetworkSessionViewModel held in DataContext. Host code hands
 * over the adapter manager through init, and the public properties read or write the view model,
 * falling back to 0, false or null when no view model is present. On every DataContext change the
 * control moves its subscriptions from the old view model to the new one and attaches the manager
 * with the remembered MAC. The view model's change events are raised again as the control's own
 * events, and each non-null adapter change also updates the remembered MAC.
 */
using LE.Model;
using TELLATOR.Model;
using sACNominator.ViewModels;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;

namespace TELLATOR.View.Config
{
    /// <summary>
    /// Interaction logic for NetworkSelectorControl.xaml
    /// </summary>
    public partial class NetworkSelectorControl : UserControl
    {
        public delegate void AdapterChangeHandler(NetworkAdapter adapter);
        public delegate void StartingUniverseChangeHandler(int startingUniverse);
        public delegate void MulticastEnabledChangeHandler(bool enabled);

        /// <summary>
        /// Set only by init and null before that; kept so later DataContext or PreferredMAC changes
        /// can attach it again.
        /// </summary>
        private NetworkAdapterManager m_manager;
        public NetworkSelectorControl()
        {
            // Must run before the handlers below are added, because it creates the named elements
            // they attach to.
            InitializeComponent();

            // Perform sub setup.
            networkInterfaceBox.SelectionChanged += networkInterfaceBox_SelectionChanged;
            multicastCheckBox.Checked += multicastCheckBox_Changed;
            multicastCheckBox.Unchecked += multicastCheckBox_Changed;
            DataContextChanged += NetworkSelectorControl_DataContextChanged;
        }

        public event AdapterChangeHandler AdapterChange;
        public event StartingUniverseChangeHandler StartingUniverseChange;
        public event MulticastEnabledChangeHandler MulticastEnabledChange;

        /// <summary>
        /// Works in either order with DataContext: if no view model exists yet, the
        /// DataContextChanged handler attaches the stored manager later.
        /// </summary>
        public void init(NetworkAdapterManager manager)
        {
            m_manager = manager;
            if (TryGetViewModel(out NetworkSessionViewModel? viewModel))
                viewModel.AttachNetworkAdapterManager(manager, m_preferredMAC);
        }
        public int StartingUniverse
        {
            get => TryGetViewModel(out NetworkSessionViewModel? viewModel)
                ? viewModel.StartingUniverse
                : 0;
            set
            {
                if (TryGetViewModel(out NetworkSessionViewModel? viewModel))
                    viewModel.StartingUniverse = value;
            }
        }

        public bool MulticastEnabled
        {
            // The && short-circuits, so this yields false without touching a view model when none
            // is set.
            get => TryGetViewModel(out NetworkSessionViewModel? viewModel) && viewModel.MulticastEnabled;
            set
            {
                if (TryGetViewModel(out NetworkSessionViewModel? viewModel))
                    viewModel.MulticastEnabled = value;
            }
        }

        /// <summary>
        /// Starts empty; replaced by the PreferredMAC setter and by each non-null adapter the view
        /// model reports.
        /// </summary>
        private string m_preferredMAC = "";
        public NetworkAdapter? Adapter
        {
            get => TryGetViewModel(out NetworkSessionViewModel? viewModel) ? viewModel.SelectedAdapter : null;
            set
            {
                // A null value is ignored, so the selection cannot be cleared here; a value set
                // while no view model exists is dropped.
                if (value == null || !TryGetViewModel(out NetworkSessionViewModel? viewModel))
                    return;

                viewModel.SelectedAdapter = value;
            }
        }
        public string PreferredMAC
        {
            get => m_preferredMAC;
            set
            {
                m_preferredMAC = value;
                // Attaches again only when both the view model and the manager exist; otherwise
                // the stored MAC is used by the next init or DataContext change.
                if (TryGetViewModel(out NetworkSessionViewModel? viewModel) && m_manager != null)
                    viewModel.AttachNetworkAdapterManager(m_manager, m_preferredMAC);
            }
        }

        private void NetworkSelectorControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // The view model being replaced stops raising the host events.
            if (e.OldValue is NetworkSessionViewModel oldViewModel)
            {
                oldViewModel.SelectedAdapterChanged -= ViewModel_SelectedAdapterChanged;
                oldViewModel.StartingUniverseChanged -= ViewModel_StartingUniverseChanged;
                oldViewModel.MulticastEnabledChanged -= ViewModel_MulticastEnabledChanged;
            }

            // A DataContext that is null or of another type leaves the control with no
            // subscriptions, so none of the host events fire.
            if (!TryGetViewModel(out NetworkSessionViewModel? viewModel))
                return;

            // Removing first keeps handlers from being added twice if the same view model is
            // assigned again; removing a handler that is not attached does nothing.
            viewModel.SelectedAdapterChanged -= ViewModel_SelectedAdapterChanged;
            viewModel.StartingUniverseChanged -= ViewModel_StartingUniverseChanged;
            viewModel.MulticastEnabledChanged -= ViewModel_MulticastEnabledChanged;

            viewModel.SelectedAdapterChanged += ViewModel_SelectedAdapterChanged;
            viewModel.StartingUniverseChanged += ViewModel_StartingUniverseChanged;
            viewModel.MulticastEnabledChanged += ViewModel_MulticastEnabledChanged;

            // Passes m_manager even if init has not run yet, in which case it is still null.
            viewModel.AttachNetworkAdapterManager(m_manager, m_preferredMAC);
        }

        private void ViewModel_SelectedAdapterChanged(NetworkAdapter? adapter)
        {
            // A null adapter updates neither the remembered MAC nor the host.
            if (adapter == null)
                return;

            // Keeps the latest choice so later AttachNetworkAdapterManager calls receive this MAC.
            m_preferredMAC = adapter.mac;
            AdapterChange?.Invoke(adapter);
        }

        private void ViewModel_StartingUniverseChanged(int startingUniverse)
        {
            StartingUniverseChange?.Invoke(startingUniverse);
        }

        private void ViewModel_MulticastEnabledChanged(bool enabled)
        {
            MulticastEnabledChange?.Invoke(enabled);
        }

        #region "Event handlers"
        // Network adapter box has new selection.
        private void networkInterfaceBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The reference check skips the write when the box already shows the view model's own
            // adapter.
            if (networkInterfaceBox.SelectedItem is NetworkAdapter adapter &&
                TryGetViewModel(out NetworkSessionViewModel? viewModel) &&
                !ReferenceEquals(adapter, viewModel.SelectedAdapter))
            {
                viewModel.SelectedAdapter = adapter;
            }
        }

        private void multicastCheckBox_Changed(object sender, RoutedEventArgs e)
        {
        }
        #endregion

        private bool TryGetViewModel(out NetworkSessionViewModel? viewModel)
        {
            viewModel = GetViewModel();
            return viewModel != null;
        }

        private NetworkSessionViewModel? GetViewModel()
        {
            // The as cast yields null for a null DataContext or for any other type.
            return DataContext as NetworkSessionViewModel;
        }
    }
}
