/*
 * Receives sACN over UDP on one chosen network adapter and turns it into per-source and
 * per-universe statistics and merged DMX levels for a window of 16 consecutive universes starting
 * at StartingUniverse. Setting CurNetworkAdapter stops any running receive and calls launchThread,
 * which starts receiveLoopAsync and the once-a-second update timer. Each datagram goes through
 * onDataReceived to a parser and then to processDMXPacket, which updates the shared stats under
 * m_lockObject. The timer tick turns per-interval counters into rates and drops sources silent for
 * 4 s. The merged output for slots with several senders is rebuilt by LTP or HTP only when
 * updateMergedUniverseStats is called.
 */
namespace sACNominator
{
    using System.Diagnostics;
    using System.Net;
    using System.Net.NetworkInformation;
    using System.Net.Sockets;
    using System.Text;
	using System.Windows.Threading;
	using LE.Model;

    /// <summary>
    /// Node dictionaries, stats arrays, the socket and the multicast subscription set are shared
    /// between the receive task, the subscription task and the timer thread, and m_lockObject
    /// guards each of them.
    /// </summary>
    public class ACNServer
    {
        /// <summary>
        /// Size of the monitored window: every stats array is indexed by slot 0..15, and slot =
        /// universe - StartingUniverse, so a start of 10 maps universes 10..25 onto slots 0..15.
        /// </summary>
        public const int NB_MONITORED_UNIVERSES = 16;
        /// <summary>
        /// Local port the socket binds to, and the default port of a new source node.
        /// </summary>
        public const int DEFAULT_ARTNET_PORT = 5568;
        public const string DEFAULT_ARTNET_IP = "239.255.0.1";
        /// <summary>
        /// The root and framing layer sizes add up to the DMP layer start at 115, and the first DMX
        /// slot sits 11 bytes later at 126; TryParseSacnPacket reads the property value count at
        /// 123 and the start code at 125.
        /// </summary>
        private const int SacnRootLayerLength = 38;
        private const int SacnFramingLayerLength = 77;
        private const int SacnDmpLayerOffset = SacnRootLayerLength + SacnFramingLayerLength;
        private const int SacnDataOffset = SacnDmpLayerOffset + 11;
        /// <summary>
        /// The source id is 16 bytes read from offset 22; the source name is a 64-byte field at 44.
        /// </summary>
        private const int SacnSourceIdOffset = 22;
        private const int SacnSourceNameOffset = SacnSourceIdOffset + 22;
        private const int SacnSourceNameLength = 64;
        /// <summary>
        /// Per-packet priority, sequence number and universe (two bytes, big-endian at 113..114),
        /// all read at these fixed offsets from the start of the datagram.
        /// </summary>
        private const int SacnPriorityOffset = 108;
        private const int SacnSequenceOffset = 111;
        private const int SacnUniverseOffset = 113;
        /// <summary>
        /// Compared byte by byte against offsets 4..15 of every incoming datagram, for both data
        /// and sync packets.
        /// </summary>
        private static readonly byte[] SacnPacketIdentifier = new byte[]
        {
            0x41, 0x53, 0x43, 0x2d, 0x45, 0x31, 0x2e, 0x31, 0x37, 0x00, 0x00, 0x00
        };
        /// <summary>
        /// Only a template for ReceiveFromAsync: any address and port 0 accept every sender, and
        /// the real sender comes back in the result's RemoteEndPoint.
        /// </summary>
        private static readonly EndPoint s_receiveEndPoint = new IPEndPoint(IPAddress.Any, 0);
        /// <summary>
        /// One timeout for two jobs: the timer tick drops source nodes not seen for this long, and
        /// hasUniverseData leaves a source's slot out of merging once its data is this old.
        /// </summary>
        private static readonly TimeSpan SourceTimeout = TimeSpan.FromSeconds(4);
        /// <summary>
        /// A data packet must carry root vector 4 (offset 18) and framing vector 2 (offset 40); a
        /// sync packet must carry root vector 8 and framing vector 1 at the same offsets.
        /// </summary>
        private const uint SacnDataPacketRootVector = 0x00000004;
        private const uint SacnExtendedPacketRootVector = 0x00000008;
        private const uint SacnSynchronizationPacketFramingVector = 0x00000001;
        private const uint SacnDataPacketFramingVector = 0x00000002;
        /// <summary>
        /// In a sync packet the sequence byte is at 44 and the two-byte synchronization universe at
        /// 45..46, so anything shorter than 47 bytes is rejected.
        /// </summary>
        private const int SacnSyncSequenceOffset = 44;
        private const int SacnSyncUniverseOffset = 45;
        /// <summary>
        /// Raised from getOrCreateSource on the receive task while m_lockObject is held, so
        /// handlers must not wait on a thread that needs that lock.
        /// </summary>
        public event ArtnetNodeDetectedHandler ArtnetNodeDetected;
        /// <summary>
        /// Raised with the removed node from removeNode and the timer tick, both outside the lock,
        /// and with null from resetAllStateForWindowChange while the lock is held; handlers must
        /// accept null.
        /// </summary>
        public event ArtnetNodeChangeHandler ArtnetNodeChange;
		private readonly SubsystemStatus m_status = new();
		private readonly object m_lockObject = new();
		/// <summary>
		/// Built in the constructor, so as a DispatcherTimer its Tick runs on the dispatcher of the
		/// thread that created this server.
		/// </summary>
		private readonly DispatcherTimer m_updateTimer;
		/// <summary>
		/// Measures the real time between ticks, so rates stay right when a tick is late.
		/// </summary>
		private readonly Stopwatch m_updateStopWatch = new();
		/// <summary>
		/// Sources keyed by the 16-byte id from each packet; a second map finds them by sender IP,
		/// and an IP shared by two ids keeps the later one.
		/// </summary>
		private readonly Dictionary<Guid, ArtnetServerNode> m_serverNodes = [];
        private readonly Dictionary<IPAddress, ArtnetServerNode> m_serverNodesByAddress = [];
        /// <summary>
        /// These three arrays are replaced whole by createNewHistories, so a reference a caller
        /// took from getUniverseStats before a window change no longer sees new data.
        /// </summary>
        private UniverseStats[] m_inputUniversesStats;
        private UniverseStats[] m_mergedUniversesStats;
        private SubnetStats[] m_inputSubnetsStats;
        /// <summary>
        /// Absolute universe numbers whose multicast group the current socket has joined; it must
        /// be emptied whenever the socket goes away, because memberships end with it.
        /// </summary>
        private readonly HashSet<int> m_subscribedUniverses = [];
        private Task m_receiveTask;
        private CancellationTokenSource m_receiveCancellationTokenSource;
        private CancellationTokenSource m_multicastSubscriptionCancellationTokenSource;
        private Task m_multicastSubscriptionTask;
        private UdpClient m_socket;
        private NetworkAdapter m_networkAdapter;
        private IPAddress m_networkAdapterIpAddress;
        /// <summary>
        /// One buffer reused for every parsed data packet; ParsedSacnPacket.DmxData points at it,
        /// so a packet's levels must be copied before the next datagram is parsed, which the single
        /// receive loop ensures by processing each packet before its next receive.
        /// </summary>
        private readonly byte[] m_packetDmxBuffer = new byte[DMX.DMX_NB_CHANNELS];
        private string m_preferredNetworkAdapterMAC = string.Empty;
        private int m_startingUniverse = 1;
        /// <summary>
        /// Sender and content of the most recent sync packet, written by the receive task without
        /// the lock; initSocket clears the endpoint for each new socket.
        /// </summary>
        private IPEndPoint m_lastACNSyncEndPoint;
        private ParsedSacnSyncPacket m_lastSacnSyncPacket;
        private bool m_multicastEnabled;
        /// <summary>
        /// Counted with Interlocked by the receive task and swapped back to zero by each timer
        /// tick.
        /// </summary>
        private int m_nbSyncPacketsReceived;
        private bool m_acnSyncConflict;

        /// <summary>
        /// Stats arrays are built first so the getters work before any adapter is set; the timer is
        /// only configured here and starts in launchThread.
        /// </summary>
        public ACNServer()
        {
            this.createNewHistories();
            this.m_updateTimer = new();
            this.m_updateTimer.Interval = TimeSpan.FromMilliseconds(1000);
            this.m_updateTimer.Tick += this.m_updateTimer_Tick;
        }

        public SubsystemStatus Status => this.m_status;
        public bool AnotherAppIsUsingPort { get; private set; }
        public string PreferredNetworkAdapterMAC => this.m_preferredNetworkAdapterMAC;
        public int InputSubnet { get => 0; set { } }
        public int OutputSubnet { get => 0; set { } }
        public int Net { get => 0; set { } }

        public bool IsReceivedACNSync { get; private set; }

        public bool ACNSyncConflict => this.m_acnSyncConflict;

        /// <summary>
        /// A new value is clamped into MinUniverse..MaxStartingUniverse; an unchanged result does
        /// nothing, while a change discards all nodes and stats and then reworks the multicast
        /// joins for the new window.
        /// </summary>
        public int StartingUniverse
        {
            get => this.m_startingUniverse;
            set
            {
                var startingUniverse = Math.Max(SacnConstants.MinUniverse, Math.Min(SacnConstants.MaxStartingUniverse, value));
                if (this.m_startingUniverse == startingUniverse)
                    return;

                this.m_startingUniverse = startingUniverse;
                this.resetAllStateForWindowChange();
                this.UpdateMulticastSubscriptions();
            }
        }

        /// <summary>
        /// When turned off, the next subscription pass wants no universes and drops every joined
        /// group; the bound socket still gets datagrams sent straight to the adapter address.
        /// </summary>
        public bool MulticastEnabled
        {
            get => this.m_multicastEnabled;
            set
            {
                if (this.m_multicastEnabled == value)
                    return;

                this.m_multicastEnabled = value;
                this.UpdateMulticastSubscriptions();
            }
        }

        /// <summary>
        /// The same MAC and IP as the current adapter, or null, is ignored, so no restart happens.
        /// Otherwise the old receive is stopped before the new adapter is stored, so the old socket
        /// is closed before a new one binds. If the IP fails to parse, the error goes to Status,
        /// the new adapter stays stored and no receive is running.
        /// </summary>
        public NetworkAdapter CurNetworkAdapter
        {
            get => this.m_networkAdapter;
            set
            {
                try
                {
                    if (value == null || (this.m_networkAdapter != null && this.m_networkAdapter.mac == value.mac && this.m_networkAdapter.ip == value.ip))
                        return;

                    this.stop();

                    this.m_networkAdapter = value;
                    this.m_networkAdapterIpAddress = IPAddress.Parse(value.ip);
                    this.m_preferredNetworkAdapterMAC = value.mac;
                    this.launchThread();
                }
                catch (Exception ex)
                {
                    this.Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.artnet, "Error setting network adapter.", ex);
                }
            }
        }

        /// <summary>
        /// Returns a snapshot list taken under the lock so callers can enumerate while sources come
        /// and go; the node objects in it are the live ones the receive task keeps updating.
        /// </summary>
        public List<ArtnetServerNode> ServerNodes
        {
            get
            {
                lock (this.m_lockObject)
                {
                    return new List<ArtnetServerNode>(this.m_serverNodes.Values);
                }
            }
        }

        /// <summary>
        /// Takes a window slot 0..15, not a universe number, and throws outside it; the object is
        /// returned without the lock and can change while read.
        /// </summary>
        public SubnetStats getSubnetStats(int subnet)
        {
            if (subnet < 0 || subnet >= NB_MONITORED_UNIVERSES)
                throw new Exception("Invalid subnet index: " + subnet);
            return this.m_inputSubnetsStats[subnet];
        }

        /// <summary>
        /// Same slot indexing and range rule as getSubnetStats; this is the per-slot summary of all
        /// senders, not the merged result.
        /// </summary>
        public UniverseStats getUniverseStats(int universe)
        {
            if (universe < 0 || universe >= NB_MONITORED_UNIVERSES)
                throw new Exception("Invalid universe index: " + universe);
            return this.m_inputUniversesStats[universe];
        }

		/// <summary>
		/// Merged levels for slots with more than one sender change only when this runs; it
		/// rebuilds all 16 slots under the lock so merging sees a consistent set of sources.
		/// </summary>
		public void updateMergedUniverseStats()
		{
			lock (this.m_lockObject)
			{
				for (var i = 0; i < NB_MONITORED_UNIVERSES; i++)
					this.updateMergedUniverseStats(i);
			}
		}

        public UniverseStats getMergedUniverseStats(int universe)
        {
            if (universe < 0 || universe >= NB_MONITORED_UNIVERSES)
                throw new Exception("Invalid universe index: " + universe);
            return this.m_mergedUniversesStats[universe];
        }

        /// <summary>
        /// Read once per slot during a merge; any value other than Ltp takes the HTP path, and the
        /// default is Ltp as the first enum member.
        /// </summary>
        public MergeMode CurrentMergeMode { get; set; }

        /// <summary>
        /// Picks one of three cases from the input summary. A single active sender only copies its
        /// metadata, because processDMXPacket has already written that sender's levels into the
        /// merged data. No activity clears the slot. Several senders scan every source: the highest
        /// priority wins, and ties go to the newest timestamp. Example: A at priority 100 last seen
        /// at 5.0 s, B at 100 at 5.2 s, C at 50 gives three active sources, priority 100, and B as
        /// the LTP source.
        /// </summary>
        private void updateMergedUniverseStats(int universe)
        {
            if (universe < 0 || universe >= NB_MONITORED_UNIVERSES)
                throw new Exception("Invalid universe index: " + universe);

            var mergeMode = this.CurrentMergeMode;

            var mergedStats = this.m_mergedUniversesStats[universe];
            var activeInputStats = this.m_inputUniversesStats[universe];
            mergedStats.packetsPerSecond = activeInputStats.packetsPerSecond;
            mergedStats.hasMultipleSenders = activeInputStats.hasMultipleSenders;
            mergedStats.id = universe;

            // Setting isMerging back to false here lets processDMXPacket resume copying the
            // sender's packets straight into the merged data.
            if (activeInputStats.isActive && !activeInputStats.hasMultipleSenders)
            {
                mergedStats.priority = activeInputStats.priority;
                mergedStats.lastSenderNode = activeInputStats.lastSenderNode;
                mergedStats.activeSourceCount = 1;
                mergedStats.isMerging = false;
                mergedStats.isActive = true;
                return;
            }

            if (!activeInputStats.isActive)
            {
                mergedStats.isMerging = false;
                mergedStats.isActive = false;
                mergedStats.priority = default;
                mergedStats.lastSenderNode = null;
                mergedStats.activeSourceCount = 0;
                return;
            }

            // Reached only for an active slot whose last tick counted a sender change, so a full
            // merge over all sources is needed.
            mergedStats.isMerging = true;
            mergedStats.isActive = true;
            mergedStats.id = universe;
            mergedStats.lastSenderNode = activeInputStats.lastSenderNode;
            mergedStats.hasMultipleSenders = true;
            mergedStats.timestampUtc = DateTime.MinValue;

            var activeSourceCount = 0;
            // Starting at 0 still lets a priority-0 source win: the greater-than test fails, but
            // the equal test with a timestamp at or after MinValue picks it up.
            byte highestPriority = 0;
            DateTime latestAtHighestPriority = DateTime.MinValue;
            ArtnetServerNode latestSenderAtHighestPriority = null;

            foreach (var node in this.m_serverNodes.Values)
            {
                var activity = node.universeActivities[universe];
                if (!hasUniverseData(activity))
                    continue;

                activeSourceCount++;
                if (activity.priority > highestPriority)
                {
                    highestPriority = activity.priority;
                    latestAtHighestPriority = activity.timestampUtc;
                    latestSenderAtHighestPriority = node;
                    continue;
                }

                // With >=, a source whose timestamp equals the current best replaces it, so the
                // one later in dictionary order wins an exact tie.
                if (activity.priority == highestPriority && activity.timestampUtc >= latestAtHighestPriority)
                {
                    latestAtHighestPriority = activity.timestampUtc;
                    latestSenderAtHighestPriority = node;
                }
            }

            mergedStats.priority = highestPriority;
            // No sender has delivered data for this slot in the last 4 s; the flags set above are
            // kept and no merge is done.
            if (activeSourceCount == 0)
                return;

            mergedStats.isActive = true;
            mergedStats.hasMultipleSenders = activeSourceCount > 1;
            // One less than the number of sources with fresh data, so three fresh sources give 2;
            // the Max keeps it from going below zero.
            mergedStats.senderCounter = (uint)Math.Max(0, activeSourceCount - 1);
            mergedStats.activeSourceCount = activeSourceCount;

            if (mergeMode == MergeMode.Ltp)
            {
                this.computeLTPMerge(universe, mergedStats, latestSenderAtHighestPriority);
                return;
            }

            this.computeHTPMerge(universe, mergedStats, highestPriority, activeSourceCount);
        }

        /// <summary>
        /// Copies the winner's whole last-known frame; channels a short packet did not carry keep
        /// what that source sent earlier, because processDMXPacket copies only DmxLength bytes into
        /// activity.data. Histories get one sample per merge call, not one per packet.
        /// </summary>
        private void computeLTPMerge(int universe, UniverseStats mergedStats, ArtnetServerNode ltpSource)
        {
            var activity = ltpSource.universeActivities[universe];
            Buffer.BlockCopy(activity.data, 0, mergedStats.data, 0, activity.data.Length);
            mergedStats.priority = activity.priority;
            mergedStats.timestampUtc = activity.timestampUtc;
            mergedStats.lastSenderNode = ltpSource;
            updateHistories(mergedStats, mergedStats.data, mergedStats.data.Length);
        }

        /// <summary>
        /// Clears the output and takes the per-channel maximum over only the sources at the highest
        /// priority; lower priorities add nothing. Example: A with ch1=200, ch2=10 and B with
        /// ch1=50, ch2=90, both at priority 100, give ch1=200, ch2=90. The timestamp is the newest
        /// among them, displaySource is the first one found, and lastSenderNode becomes null when
        /// several share the top priority.
        /// </summary>
        private void computeHTPMerge(int universe, UniverseStats mergedStats, int highestPriority, int activeSourceCount)
        {
            ArtnetServerNode displaySource = null;
            Array.Clear(mergedStats.data, 0, mergedStats.data.Length);
            var sourcesAtHighestPriority = 0;
            foreach (var node in this.m_serverNodes.Values)
            {
                var activity = node.universeActivities[universe];
                if (!hasUniverseData(activity) || activity.priority != highestPriority)
                    continue;

                sourcesAtHighestPriority++;
                if (displaySource == null)
                {
                    displaySource = node;
                    mergedStats.timestampUtc = activity.timestampUtc;
                }
                else if (activity.timestampUtc > mergedStats.timestampUtc)
                {
                    mergedStats.timestampUtc = activity.timestampUtc;
                }

                for (var channel = 0; channel < DMX.DMX_NB_CHANNELS; channel++)
                    if (activity.data[channel] > mergedStats.data[channel])
                        mergedStats.data[channel] = activity.data[channel];
            }

            mergedStats.priority = (byte)highestPriority;
            mergedStats.lastSenderNode = displaySource;
            mergedStats.displaySource = displaySource;
            if (sourcesAtHighestPriority > 1)
                mergedStats.lastSenderNode = null;
            // The count passed in covers every fresh source at any priority, not just those merged
            // here.
            mergedStats.activeSourceCount = activeSourceCount;
            updateHistories(mergedStats, mergedStats.data, mergedStats.data.Length);
        }

		/// <summary>
		/// Takes a slot index and throws outside 0..15, as getUniverseStats does; the flag reflects
		/// the last timer tick or the direct set in processDMXPacket.
		/// </summary>
		public bool isInputUniverseActive(int universe)
		{
			return getUniverseStats(universe).isActive;
		}

		public bool isOutputUniverseActive(int universe)
		{
			return false;
		}

        /// <summary>
        /// Only chooses an adapter; the receive starts through the CurNetworkAdapter setter, so
        /// picking the adapter already in use restarts nothing.
        /// </summary>
        public void start(List<NetworkAdapter> adapters)
        {
            this.initNetworkAdapters(adapters);
        }

		/// <summary>
		/// Stop the timer, cancel, close the socket, then wait: cancelling triggers the
		/// registration that closes the socket, and the explicit close covers a loop that has not
		/// registered yet. The wait blocks the caller for up to 5 s and swallows the fault or
		/// cancellation of the task; the fields are cleared from locals taken first.
		/// </summary>
		public void stop()
		{
			this.m_updateTimer.Stop();

			var receiveCancellationTokenSource = this.m_receiveCancellationTokenSource;
			var receiveTask = this.m_receiveTask;

			if (receiveCancellationTokenSource != null)
				receiveCancellationTokenSource.Cancel();

			this.closeSocket();

			if (receiveTask != null)
			{
				try
				{
					receiveTask.Wait(5000);
				}
				catch (AggregateException)
				{
				}
			}

			if (receiveCancellationTokenSource != null)
				receiveCancellationTokenSource.Dispose();

			this.m_receiveCancellationTokenSource = null;
			this.m_receiveTask = null;
		}

        public void refreshServerNodes()
        {
        }

        /// <summary>
        /// Removes the node from both maps under the lock and raises ArtnetNodeChange outside it;
        /// the event fires even when the node was not in the map. The source is added back on its
        /// next packet.
        /// </summary>
        public void removeNode(ArtnetServerNode node)
        {
            if (node == null)
                return;

            lock (this.m_lockObject)
            {
                if (this.m_serverNodes.Remove(node.sourceId) && node.ipAddress != null)
                    this.m_serverNodesByAddress.Remove(node.ipAddress);
            }

            if (this.ArtnetNodeChange != null)
            {
                this.ArtnetNodeChange(node);
            }
        }

        /// <summary>
        /// Each call installs a new cancellation source and, with a socket open, starts a fresh
        /// pass. The older source is cancelled only after the lock is released, so two passes can
        /// briefly overlap; each join and drop checks m_subscribedUniverses under the lock, so no
        /// group is joined twice. With no socket the set is emptied, since no memberships exist.
        /// initSocket calls this while holding the lock; the lock is reentrant, and the new task
        /// waits until it is released.
        /// </summary>
        public void UpdateMulticastSubscriptions()
        {
            CancellationTokenSource previousCancellationTokenSource;
            CancellationTokenSource cancellationTokenSource;

            lock (this.m_lockObject)
            {
                previousCancellationTokenSource = this.m_multicastSubscriptionCancellationTokenSource;
                this.m_multicastSubscriptionCancellationTokenSource = new CancellationTokenSource();
                cancellationTokenSource = this.m_multicastSubscriptionCancellationTokenSource;

                if (this.m_socket == null)
                {
                    this.m_subscribedUniverses.Clear();
                }
                else
                {
                    this.m_multicastSubscriptionTask = Task.Run(() => this.updateMulticastSubscriptionsAsync(cancellationTokenSource.Token), cancellationTokenSource.Token);
                }
            }

            previousCancellationTokenSource?.Cancel();
            previousCancellationTokenSource?.Dispose();
        }

        public static IPAddress GetUniverseAddress(int universe)
        {
            return new([239, 255, (byte)((universe >> 8) & 0xFF), (byte)(universe & 0xFF)]);
        }

        /// <summary>
        /// Fills new arrays completely before assigning them, so a reader sees either the old set
        /// or a full new one; each entry's id is its slot index.
        /// </summary>
        private void createNewHistories()
        {
            var newSubnetStats = new SubnetStats[NB_MONITORED_UNIVERSES];
            var newInputStats = new UniverseStats[NB_MONITORED_UNIVERSES];
            var newMergedStats = new UniverseStats[NB_MONITORED_UNIVERSES];

            for (var i = 0; i < NB_MONITORED_UNIVERSES; i++)
            {
                newSubnetStats[i] = new SubnetStats();
                newInputStats[i] = new UniverseStats(i);
                newMergedStats[i] = new UniverseStats(i);
            }

            this.m_inputSubnetsStats = newSubnetStats;
            this.m_inputUniversesStats = newInputStats;
            this.m_mergedUniversesStats = newMergedStats;
        }

        /// <summary>
        /// Runs under the lock so processDMXPacket sees either the old window and old stats or the
        /// new ones; the null event tells listeners that every node is gone.
        /// </summary>
        private void resetAllStateForWindowChange()
        {
            lock (this.m_lockObject)
            {
                this.createNewHistories();
                this.m_serverNodes.Clear();
                this.m_serverNodesByAddress.Clear();

                var artnetNodeChange = this.ArtnetNodeChange;
                if (artnetNodeChange != null)
                {
                    artnetNodeChange(null);
                }
            }
        }

        /// <summary>
        /// Does nothing without an adapter. Each launch gets its own cancellation source, and
        /// restarting the stopwatch makes the first tick measure from launch.
        /// </summary>
        private void launchThread()
        {
            if (this.m_networkAdapter == null)
                return;

            this.m_receiveCancellationTokenSource = new CancellationTokenSource();
            var cancellationToken = this.m_receiveCancellationTokenSource.Token;
            this.m_receiveTask = Task.Run(() => this.receiveLoopAsync(cancellationToken), cancellationToken);
            this.m_updateStopWatch.Restart();
            this.m_updateTimer.Start();
        }

        /// <summary>
        /// The socket is created on this task's thread; when initSocket fails, the loop never runs.
        /// The registration closes the socket on cancel so a pending receive ends. Errors are
        /// posted to Status and the loop keeps going; only cancellation or an interrupted or
        /// aborted receive ends it, and a MessageSize error, a datagram larger than the buffer, is
        /// skipped.
        /// </summary>
        private async Task receiveLoopAsync(CancellationToken cancellationToken)
        {
            if (!this.initSocket())
                return;

            var receiveBuffer = new byte[66560];
            using var cancellationRegistration = cancellationToken.Register(this.closeSocket);

            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    // Read fresh each pass, because closeSocket can replace the field with null at
                    // any time.
                    var socket = this.m_socket;
                    var receiveResult = await socket.Client.ReceiveFromAsync(receiveBuffer, SocketFlags.None, s_receiveEndPoint, cancellationToken);
                    this.onDataReceived(receiveBuffer, receiveResult.ReceivedBytes, (IPEndPoint)receiveResult.RemoteEndPoint);
                    // Any datagram that arrives clears the error, even one neither parser accepts.
                    this.Status.clearError();
                }
                catch (ObjectDisposedException)
                {
                    if (cancellationToken.IsCancellationRequested)
                        return;
                    this.Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.artnet, "Error receiving sACN.", "The sACN socket was closed unexpectedly.");
                }
                catch (SocketException ex)
                {
                    if (cancellationToken.IsCancellationRequested || ex.SocketErrorCode == SocketError.Interrupted || ex.SocketErrorCode == SocketError.OperationAborted)
                        return;
                    if (ex.SocketErrorCode == SocketError.MessageSize)
                        continue;
                    this.Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.artnet, "Error receiving sACN.", ex);
                }
                catch (Exception ex)
                {
                    if (cancellationToken.IsCancellationRequested)
                        return;
                    this.Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.artnet, "Error receiving sACN.", ex);
                }
            }
        }

        /// <summary>
        /// Options must be set before Bind; ReuseAddress is added only when asked, which lets
        /// initSocket test whether another program holds the port.
        /// </summary>
        private void setSocketOptions(UdpClient socket, bool reuseAddress)
        {
            var localEndPoint = new IPEndPoint(IPAddress.Parse(this.CurNetworkAdapter.ip), DEFAULT_ARTNET_PORT);
            socket.ExclusiveAddressUse = false;

            socket.Client.ReceiveBufferSize = 7864320;
            socket.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 20);
            socket.EnableBroadcast = true;

            if (reuseAddress)
                socket.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);

            socket.Client.Bind(localEndPoint);
        }

        /// <summary>
        /// Must only run after closeSocket has cleared the socket, otherwise it throws and the
        /// receive task ends faulted. It first binds without ReuseAddress as a probe: success means
        /// the port is free, so that socket is closed and rebound with ReuseAddress so others can
        /// share it; AddressAlreadyInUse sets AnotherAppIsUsingPort and binds shared. Other socket
        /// errors fall to the outer catch.
        /// </summary>
        private bool initSocket()
        {
            this.m_lastACNSyncEndPoint = null;

			lock (this.m_lockObject)
			{
				if (this.m_socket != null)
                    throw new Exception("Socket should be closed");

                try
                {
                    this.m_socket = new UdpClient();

                    try
                    {
                        this.setSocketOptions(this.m_socket, false);
                        this.AnotherAppIsUsingPort = false;
                        this.m_socket.Close();
                        this.m_socket = new UdpClient();
                        this.setSocketOptions(this.m_socket, true);
                    }
                    catch (SocketException e)
                    {
                        if (e.SocketErrorCode == SocketError.AddressAlreadyInUse)
                        {
                            this.AnotherAppIsUsingPort = true;
                            this.m_socket.Close();
                            this.m_socket = new UdpClient();
                            this.setSocketOptions(this.m_socket, true);
                        }
                        else
                            throw;
                    }

                    // The subscription pass is queued while the lock is still held and runs once
                    // this method releases it.
                    this.UpdateMulticastSubscriptions();
                    this.Status.clearError();
                }
                catch (SocketException e)
                {
                    this.m_status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.artnet, "Error setting network adapter.", e);
                }
                catch (Exception e)
                {
                    this.Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.artnet, "Error initializing sACN server. Network adapter ip: " + this.CurNetworkAdapter.ip + ".", e);
                }

                // A socket that did not bind leaves no socket and stops the receive loop. The
                // errors above are posted to the status's thread, so HasErrors can lag behind.
                if (this.m_socket?.Client.IsBound != true)
                {
                    if (this.m_socket != null)
                    {
                        this.m_socket.Close();
                        this.m_socket = null;
                    }
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Can run twice, from stop and from the cancellation registration; the second call finds
        /// no socket and no subscription source and does nothing. Groups are dropped before the
        /// socket closes, and the subscription source is cancelled only after the lock is released.
        /// </summary>
        private void closeSocket()
        {
            CancellationTokenSource multicastSubscriptionCancellationTokenSource = null;

			lock (this.m_lockObject)
			{
				multicastSubscriptionCancellationTokenSource = this.m_multicastSubscriptionCancellationTokenSource;
				this.m_multicastSubscriptionCancellationTokenSource = null;
				this.m_multicastSubscriptionTask = null;

				if (this.m_socket != null)
				{
					foreach (var universe in this.m_subscribedUniverses.ToArray())
						this.unsubscribeUniverseCore(universe);

					this.m_socket.Close();
					this.m_socket = null;
				}
			}

            if (multicastSubscriptionCancellationTokenSource != null)
            {
                multicastSubscriptionCancellationTokenSource.Cancel();
                multicastSubscriptionCancellationTokenSource.Dispose();
            }
        }

        /// <summary>
        /// Works out the wanted set (the 16 window universes when multicast is on, otherwise none),
        /// then drops the unwanted groups and joins the missing ones one at a time with 100 ms
        /// between steps. Example: moving the window from 1..16 to 9..24 drops 1..8 and joins
        /// 17..24, about 1.6 s. Cancellation ends the pass with OperationCanceledException that
        /// nothing observes.
        /// </summary>
        private async Task updateMulticastSubscriptionsAsync(CancellationToken cancellationToken)
{
    HashSet<int> desiredUniverses = [];

    lock (this.m_lockObject)
    {
        if (this.m_multicastEnabled)
        {
            for (var i = 0; i < NB_MONITORED_UNIVERSES; i++)
                desiredUniverses.Add(this.m_startingUniverse + i);
        }
    }

    List<int> universesToRemove;
    List<int> universesToAdd;

    lock (this.m_lockObject)
    {
        universesToRemove = [.. this.m_subscribedUniverses.Where(universe => !desiredUniverses.Contains(universe))];
        universesToAdd = [.. desiredUniverses.Where(universe => !this.m_subscribedUniverses.Contains(universe))];
    }

    foreach (var universe in universesToRemove)
    {
        cancellationToken.ThrowIfCancellationRequested();
		
		lock(this.m_lockObject)
		{
			if (cancellationToken.IsCancellationRequested)
				return;
				
			this.unsubscribeUniverseCore(universe);
		}
        await Task.Delay(100, cancellationToken);
    }

    foreach (var universe in universesToAdd)
    {
        cancellationToken.ThrowIfCancellationRequested();
		
		lock(this.m_lockObject)
		{
			if (cancellationToken.IsCancellationRequested)
				return;
				
        	this.subscribeUniverseCore(universe);
		}
        await Task.Delay(100, cancellationToken);
    }
}

        /// <summary>
        /// Caller holds the lock. It skips when there is no socket, the universe is out of range,
        /// there is no adapter address, or the group is already joined. A failed join is ignored
        /// and not recorded, so a later pass tries again.
        /// </summary>
        private void subscribeUniverseCore(int universe)
        {
            if (this.m_socket == null || universe < SacnConstants.MinUniverse || universe > SacnConstants.MaxUniverse || this.m_networkAdapterIpAddress == null)
                return;

            if (this.m_subscribedUniverses.Contains(universe))
                return;

            try
            {
                this.m_socket.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(GetUniverseAddress(universe), this.m_networkAdapterIpAddress));
                this.m_subscribedUniverses.Add(universe);
            }
            catch
            {
            }
        }

        /// <summary>
        /// The universe is removed from the set even when the drop fails, because the membership
        /// goes away with the socket anyway.
        /// </summary>
        private void unsubscribeUniverseCore(int universe)
        {
            if (this.m_socket == null || !this.m_subscribedUniverses.Contains(universe) || this.m_networkAdapterIpAddress == null)
                return;

            try
            {
                this.m_socket.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.DropMembership, new MulticastOption(GetUniverseAddress(universe), this.m_networkAdapterIpAddress));
            }
            catch
            {
            }

            this.m_subscribedUniverses.Remove(universe);
        }

        private void initNetworkAdapters(List<NetworkAdapter> adapters)
        {
            if (adapters.Count == 0)
            {
                this.Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.artnet, "No network adapter found.", "Please setup at least one network adapter in order to be able to use sACN.");
                return;
            }

            var networkAdapter = adapters[0];
            foreach (var na in adapters)
            {
                if (na.mac == this.m_preferredNetworkAdapterMAC)
                {
                    networkAdapter = na;
                    break;
                }
                if (na.ipBytes[0] == 2)
                {
                    networkAdapter = na;
                    continue;
                }
                if (networkAdapter.type == NetworkInterfaceType.Loopback && na.type != NetworkInterfaceType.Loopback)
                {
                    networkAdapter = na;
                    continue;
                }
            }

            this.CurNetworkAdapter = networkAdapter;
        }

        /// <summary>
        /// Tries the data parser first and the sync parser second; a datagram both reject is
        /// dropped without notice.
        /// </summary>
        private void onDataReceived(byte[] data, int dataLength, IPEndPoint endPoint)
        {
            if (TryParseSacnPacket(data, dataLength, out var packet))
            {
                this.processDMXPacket(packet, endPoint);
                return;
            }

            if (TryParseSacnSyncPacket(data, dataLength, out var syncPacket))
            {
                this.m_lastACNSyncEndPoint = endPoint;
                Interlocked.Increment(ref this.m_nbSyncPacketsReceived);
                this.m_lastSacnSyncPacket = syncPacket;
                return;
            }
        }

        /// <summary>
        /// Runs on the receive task for each valid data packet. The per-slot summary counts the
        /// packet and notes a sender change, the source's own activity gets its levels, priority,
        /// sequence and time, and the merged slot is written directly only while no merge is in
        /// progress.
        /// </summary>
        private void processDMXPacket(ParsedSacnPacket packet, IPEndPoint endPoint)
        {
			lock (this.m_lockObject)
			{
				// Packets for universes outside the window are dropped before any state changes.
				// The index is taken under the lock, so a window change resets after it.
				var index = packet.Universe - this.m_startingUniverse;
				if (index < 0 || index >= NB_MONITORED_UNIVERSES)
					return;

				this.m_inputSubnetsStats[index].counter++;

				var inputStats = this.m_inputUniversesStats[index];
				inputStats.counter++;

				var firstTimeSeen = inputStats.lastSenderNode == null;
				var sameSenderAsLast = inputStats.lastSenderNode != null && inputStats.lastSenderNode.sourceId == packet.SourceId;
				// A change counts only when the slot was already active at the last tick; A and B
				// alternating on an active slot add one per switch, and the next tick turns any
				// count into hasMultipleSenders.
				if (!firstTimeSeen && !sameSenderAsLast && inputStats.isActive)
					inputStats.senderCounter++;

				var sourceNode = this.getOrCreateSource(packet, endPoint);
				sourceNode.lastSeenUtc = DateTime.UtcNow;
				sourceNode.updateFromPacket(packet, endPoint, index);

				var activity = sourceNode.universeActivities[index];
				activity.counter++;

				var previousSequence = activity.sequence;
				activity.sequence = packet.SequenceNumber;
				// Only forward gaps are counted, and zeros are ignored: 10 then 13 counts one
				// error, 10 then 11 none, and 250 then 2 none, since a wrap is not a forward step.
				if (packet.SequenceNumber != 0 && previousSequence != 0 && previousSequence < packet.SequenceNumber && packet.SequenceNumber - previousSequence > 1)
                    activity.sequenceErrors++;

				activity.priority = packet.Priority;
				activity.timestampUtc = packet.TimestampUtc;
				activity.lastSenderNode = sourceNode;

				// Only the received length is copied, so slots past a short packet keep that
				// source's earlier values.
				Buffer.BlockCopy(packet.DmxData, 0, activity.data, 0, packet.DmxLength);
				updateHistories(activity, packet.DmxData, packet.DmxLength);

				inputStats.lastSenderNode = sourceNode;
				inputStats.priority = packet.Priority;
				inputStats.timestampUtc = packet.TimestampUtc;

				var mergedStats = this.m_mergedUniversesStats[index];
				// With one sender the levels go straight into the merged data. The first packet
				// from a second sender sets isMerging and hasMultipleSenders and is not copied;
				// from then on the merged data changes only through updateMergedUniverseStats
				// until that method finds a single sender again.
				if (!mergedStats.isMerging)
				{
					inputStats.isActive = true;

					if (firstTimeSeen || sameSenderAsLast)
					{
						Buffer.BlockCopy(packet.DmxData, 0, mergedStats.data, 0, packet.DmxLength);
						updateHistories(mergedStats, packet.DmxData, packet.DmxLength);
					}
					else
					{
						inputStats.hasMultipleSenders = true;
						mergedStats.isMerging = true;
					}
				}
			}
        }

        /// <summary>
        /// Adds one sample per channel up to the shorter of the packet length and the channel
        /// count; channels beyond a short packet get no new sample.
        /// </summary>
        private void updateHistories(UniverseStats stats, byte[] dmxData, int dmxLength)
        {
            var copyLength = Math.Min(DMX.DMX_NB_CHANNELS, dmxLength);
            for (var i = 0; i < copyLength; i++)
                stats.histories[i].addValueToHistory(dmxData[i]);
        }

        /// <summary>
        /// Caller holds the lock. A new id creates a node registered in both maps, and the
        /// detection event is raised before it is returned.
        /// </summary>
        private ArtnetServerNode getOrCreateSource(ParsedSacnPacket packet, IPEndPoint endPoint)
        {
            if (this.m_serverNodes.TryGetValue(packet.SourceId, out var node))
            {
                return node;
            }

            node = new ArtnetServerNode(packet.SourceId);
            node.longName = packet.SourceName;
            node.shortName = packet.SourceName;
            node.ipAddress = endPoint.Address;
            node.ip = endPoint.Address.ToString();
            node.port = endPoint.Port;

            this.m_serverNodes[node.sourceId] = node;
            this.m_serverNodesByAddress[node.ipAddress] = node;

            if (this.ArtnetNodeDetected != null)
            {
                this.ArtnetNodeDetected(node);
            }

            return node;
        }

        /// <summary>
        /// Accepts a datagram only if it is at least 126 bytes, has the fixed preamble and
        /// identifier, root vector 4, framing vector 2, DMP vector byte 0x02, a property count of
        /// at least 2 with enough bytes behind it, start code 0, and an in-range universe. The slot
        /// count is the property count minus the start code, capped at the channel count. The
        /// timestamp is the time of parsing, not a value from the packet.
        /// </summary>
        private bool TryParseSacnPacket(byte[] data, int dataLength, out ParsedSacnPacket packet)
        {
            packet = default;
            if (dataLength < SacnDataOffset)
                return false;

            if (data[0] != 0x00 || data[1] != 0x10 || data[2] != 0x00 || data[3] != 0x00)
                return false;

            for (var i = 0; i < SacnPacketIdentifier.Length; i++)
            {
                if (data[4 + i] != SacnPacketIdentifier[i])
                    return false;
            }

            var rootVector = ReadUInt32BigEndian(data, 18);
            var framingVector = ReadUInt32BigEndian(data, 40);
            if (rootVector != SacnDataPacketRootVector || framingVector != SacnDataPacketFramingVector)
                return false;

            if (data[SacnDmpLayerOffset + 2] != 0x02)
                return false;

            // The count includes the start code: a count of 25 means 24 slots and needs a datagram
            // of at least 126 + 25 - 1 = 149 bytes.
            var propertyValueCount = ReadUInt16BigEndian(data, SacnDataOffset - 3);
            if (propertyValueCount < 2 || dataLength < SacnDataOffset + propertyValueCount - 1)
                return false;

            // Packets with any other start code are rejected, so only level data reaches the
            // stats.
            if (data[SacnDataOffset - 1] != 0x00)
                return false;

            var universe = ReadUInt16BigEndian(data, SacnUniverseOffset);
            if (universe < SacnConstants.MinUniverse || universe > SacnConstants.MaxUniverse)
                return false;

            // Guid(byte[]) reads the first three fields little-endian, so the Guid's text form
            // differs from the wire byte order; it still identifies each source uniquely.
            var sourceIdBytes = new byte[16];
            Buffer.BlockCopy(data, SacnSourceIdOffset, sourceIdBytes, 0, sourceIdBytes.Length);
            var dmxLength = Math.Min(DMX.DMX_NB_CHANNELS, propertyValueCount - 1);
            Buffer.BlockCopy(data, SacnDataOffset, this.m_packetDmxBuffer, 0, dmxLength);

            packet = new ParsedSacnPacket
            {
                SourceId = new Guid(sourceIdBytes),
                SourceName = ReadFixedString(data, SacnSourceNameOffset, SacnSourceNameLength),
                Priority = data[SacnPriorityOffset],
                SequenceNumber = data[SacnSequenceOffset],
                Universe = universe,
                DmxData = this.m_packetDmxBuffer,
                DmxLength = dmxLength,
                TimestampUtc = DateTime.UtcNow
            };

            return true;
        }

        /// <summary>
        /// Checks the same preamble and identifier as data packets but requires root vector 8 and
        /// framing vector 1, at least 47 bytes, and an in-range synchronization universe.
        /// </summary>
        private bool TryParseSacnSyncPacket(byte[] data, int dataLength, out ParsedSacnSyncPacket packet)
        {
            packet = default;
            if (dataLength < SacnSyncUniverseOffset + 2)
                return false;

            if (data[0] != 0x00 || data[1] != 0x10 || data[2] != 0x00 || data[3] != 0x00)
                return false;

            for (var i = 0; i < SacnPacketIdentifier.Length; i++)
            {
                if (data[4 + i] != SacnPacketIdentifier[i])
                    return false;
            }

            var rootVector = ReadUInt32BigEndian(data, 18);
            var framingVector = ReadUInt32BigEndian(data, 40);
            if (rootVector != SacnExtendedPacketRootVector || framingVector != SacnSynchronizationPacketFramingVector)
                return false;

            var synchronizationAddress = ReadUInt16BigEndian(data, SacnSyncUniverseOffset);
            if (synchronizationAddress < SacnConstants.MinUniverse || synchronizationAddress > SacnConstants.MaxUniverse)
                return false;

            packet = new ParsedSacnSyncPacket
            {
                SequenceNumber = data[SacnSyncSequenceOffset],
                SynchronizationAddress = synchronizationAddress,
                TimestampUtc = DateTime.UtcNow
            };

            return true;
        }

        /// <summary>
        /// Network byte order: bytes 0x01, 0x2C read as 300.
        /// </summary>
        private static ushort ReadUInt16BigEndian(byte[] data, int offset)
        {
            return (ushort)((data[offset] << 8) | data[offset + 1]);
        }

        private static uint ReadUInt32BigEndian(byte[] data, int offset)
        {
            return ((uint)data[offset] << 24) | ((uint)data[offset + 1] << 16) | ((uint)data[offset + 2] << 8) | data[offset + 3];
        }

        /// <summary>
        /// Stops at the first zero byte or at the end of the field, decodes UTF-8, and trims
        /// whitespace, so a padded name such as "Desk   " followed by zeros becomes "Desk".
        /// </summary>
        private static string ReadFixedString(byte[] data, int offset, int length)
        {
            var end = offset;
            var maxEnd = offset + length;
            while (end < maxEnd && data[end] != 0)
                end++;

            return Encoding.UTF8.GetString(data, offset, end - offset).Trim();
        }

        private static bool hasUniverseData(UniverseStats stats)
        {
            // A universe that its sender has not refreshed for 4 s drops out, as a silent sender
            // does. One that never had data keeps its MinValue timestamp, so it is out too.
            return stats != null && stats.timestampUtc >= DateTime.UtcNow - SourceTimeout;
        }

        /// <summary>
        /// Rates are counter times 1000 over the real elapsed time, so 44 packets in 1100 ms give
        /// 40 per second; an elapsed time of 0 is raised to 1 to avoid dividing by zero. Stats are
        /// computed first, stale sources pruned next, and counters reset last, all under the lock,
        /// with removal events raised afterwards.
        /// </summary>
        private void m_updateTimer_Tick(object sender, EventArgs e)
        {
            this.m_updateStopWatch.Stop();
            var elapsedMs = m_updateStopWatch.ElapsedMilliseconds;
            if (elapsedMs <= 0)
                elapsedMs = 1;

            var timeoutThreshold = DateTime.UtcNow - SourceTimeout;
            var removedSources = new List<ArtnetServerNode>();

			lock (this.m_lockObject)
			{
				for (var subnetIndex = 0; subnetIndex < NB_MONITORED_UNIVERSES; subnetIndex++)
				{
					// Subnet stats are indexed by window slot, like the universe stats.
					this.m_inputSubnetsStats[subnetIndex].isActive = this.m_inputSubnetsStats[subnetIndex].counter != 0;
					this.m_inputSubnetsStats[subnetIndex].packetsPerSecond = (uint)Math.Round(this.m_inputSubnetsStats[subnetIndex].counter * (1000.0 / elapsedMs));
					this.m_inputUniversesStats[subnetIndex].updateStats(elapsedMs);
				}

				foreach (var node in this.m_serverNodes.Values.ToList())
				{
					node.updateStats(elapsedMs);
					// lastSeenUtc is set on every packet, so a source is pruned only after 4 s
					// with no packet on any monitored universe.
					if (node.lastSeenUtc < timeoutThreshold)
						removedSources.Add(node);
				}

				foreach (var node in removedSources)
				{
					this.m_serverNodes.Remove(node.sourceId);
					if (node.ipAddress != null)
						this.m_serverNodesByAddress.Remove(node.ipAddress);
				}

				foreach (var node in this.m_serverNodes.Values)
					node.resetCounters();

				for (var i = 0; i < NB_MONITORED_UNIVERSES; i++)
				{
					this.m_inputSubnetsStats[i].counter = 0;
					this.m_inputUniversesStats[i].resetCounters();
				}
			}

            foreach (var node in removedSources)
            {
                if (this.ArtnetNodeChange != null)
                {
                    this.ArtnetNodeChange(node);
                }
            }

            // The receive task counts without the lock, so the count is read and reset in one
            // step. The flag means at least one sync packet arrived since the previous tick.
            this.IsReceivedACNSync = Interlocked.Exchange(ref this.m_nbSyncPacketsReceived, 0) > 0;
            this.m_updateStopWatch.Restart();
        }

        /// <summary>
        /// One per source id, with an activity entry per window slot that holds the levels,
        /// priority, timestamp and counters for that source on that slot; the merge reads these
        /// entries.
        /// </summary>
        public class ArtnetServerNode
        {
            public readonly Guid sourceId;
            public bool isAManualEntry;
            public bool isNew;
            public IPAddress ipAddress;
            public byte bindIndex;
            public bool isConnected = true;
            public DateTime lastSeenUtc = DateTime.UtcNow;
            public string shortName = "Unknown";
            public string longName = "Unknown";
            public string ip = string.Empty;
            public int port = DEFAULT_ARTNET_PORT;
            public UniverseStats[] universeActivities = new UniverseStats[NB_MONITORED_UNIVERSES];

            public ArtnetServerNode(Guid id)
            {
                this.sourceId = id;
                for (var i = 0; i < this.universeActivities.Length; i++)
                    this.universeActivities[i] = new(i);
            }

            /// <summary>
            /// Called for every packet, so name, address and port follow the latest datagram from
            /// this id.
            /// </summary>
            public void updateFromPacket(ParsedSacnPacket packet, IPEndPoint endPoint, int slot)
            {
                this.longName = packet.SourceName;
                this.shortName = packet.SourceName;
                this.ipAddress = endPoint.Address;
                this.ip = endPoint.Address.ToString();
                this.port = endPoint.Port;
                this.isConnected = true;
                this.lastSeenUtc = packet.TimestampUtc;
                this.universeActivities[slot].isReceiving = true;
            }

            public void updateStats(long elapsedMs)
            {
                for (var i = 0; i < this.universeActivities.Length; i++)
                    this.universeActivities[i].updateStats(elapsedMs);
            }

            public void resetCounters()
            {
                for (var i = 0; i < this.universeActivities.Length; i++)
                    this.universeActivities[i].resetCounters();
            }
        }

        /// <summary>
        /// Used in three roles: the per-slot summary of all senders, one source's activity on a
        /// slot, and the merged output. Counters grow between ticks, and the flags are derived from
        /// them by updateStats.
        /// </summary>
        public class UniverseStats
        {
            public int activeSourceCount;
            public ArtnetServerNode displaySource;
			public ArtnetServerNode lastSenderNode;
			public uint senderCounter;
			public bool hasMultipleSenders;
			public uint counter;
			public byte sequence;
			public bool sequenceError;
			public int sequenceErrors;
			public uint packetsPerSecond;
			public bool isActive;
			public bool isMerging;
			public bool isReceiving;
			public byte priority;
			public DateTime timestampUtc;
			public int id;
			public byte[] data = new byte[DMX.DMX_NB_CHANNELS];
			public DMXHistory[] histories = new DMXHistory[DMX.DMX_NB_CHANNELS];

            public UniverseStats(int id)
            {
                this.id = id;
                for (var i = 0; i < DMX.DMX_NB_CHANNELS; i++)
                    this.histories[i] = new();
            }

            /// <summary>
            /// Derived from the counters of the finished interval: the slot is active if any packet
            /// arrived, and sequenceError is set after more than two gaps, so three gaps in one
            /// second set it.
            /// </summary>
            public void updateStats(long elapsedMs)
            {
                this.isActive = this.counter != 0;
                this.hasMultipleSenders = this.senderCounter != 0;
                this.packetsPerSecond = (uint)Math.Round(this.counter * (1000.0 / elapsedMs));
                this.sequenceError = this.sequenceErrors > 2;
            }

            /// <summary>
            /// Clears only the counters; the derived flags keep their values until the next
            /// updateStats.
            /// </summary>
            public void resetCounters()
            {
                this.senderCounter = 0;
                this.counter = 0;
                this.sequenceErrors = 0;
            }
        }

        /// <summary>
        /// Per-slot packet count for the current interval and the rate and activity derived from it
        /// at each tick.
        /// </summary>
        public class SubnetStats
        {
            public uint counter;
            public uint packetsPerSecond;
            public bool isActive;
        }

        /// <summary>
        /// DmxData refers to the server's shared parse buffer and holds valid levels only until the
        /// next data packet is parsed; DmxLength says how many of its bytes came from this packet.
        /// </summary>
        public readonly struct ParsedSacnPacket
        {
            public Guid SourceId { get; init; }
            public string SourceName { get; init; }
            public byte Priority { get; init; }
            public byte SequenceNumber { get; init; }
            public int Universe { get; init; }
            public byte[] DmxData { get; init; }
            public int DmxLength { get; init; }
            public DateTime TimestampUtc { get; init; }
        }

        /// <summary>
        /// Holds only the sequence, the synchronization universe and the receive time of a sync
        /// packet.
        /// </summary>
        public readonly struct ParsedSacnSyncPacket
        {
            public byte SequenceNumber { get; init; }
            public int SynchronizationAddress { get; init; }
            public DateTime TimestampUtc { get; init; }
        }

        /// <summary>
        /// Ltp takes one winning source's frame; Htp takes the per-channel maximum among the
        /// highest-priority sources.
        /// </summary>
        public enum MergeMode
        {
            Ltp,
            Htp
        }

        public delegate void ArtnetNodeChangeHandler(ArtnetServerNode node);
        public delegate void ArtnetNodeDetectedHandler(ArtnetServerNode node);
    }
}
