/*
 * Lists every known source node as a NodeControl, sorted by name and then address, and tracks a
 * single selection across them. Server node events only bump a counter. A one-second timer
 * compares that counter with the last handled value and rebuilds the list at most once per tick,
 * so a burst of changes costs one rebuild. A rebuild tries to re-select the previously selected
 * node and universe, and every selection is reported outward through SelectionChange with the node
 * and universe.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using static sACNominator.ACNServer;

namespace sACNominator.Controls
{
    public partial class NodesControl : UserControl
    {
        public delegate void SelectionChangeHandler(ArtnetServerNode node, int universe);
        public event SelectionChangeHandler SelectionChange;

        long m_nodeChangeVersion;
        long m_nodeChangeHandledVersion;

        DispatcherTimer m_updateNodesTimer = new DispatcherTimer();

        List<NodeControl> m_controls = new List<NodeControl>();
        NodeControl m_selectedControl;
        int m_selectedUniverse = 1;

        public NodesControl()
        {
            InitializeComponent();
            m_updateNodesTimer.Interval = TimeSpan.FromMilliseconds(1000);
            m_updateNodesTimer.Tick += m_updateNodesTimer_Tick;
            // The timer runs before init, but populate is only reached once a server event has
            // raised the counter, and that needs init to have subscribed.
            m_updateNodesTimer.Start();
        }

        ACNServer m_server;

        public void init(ACNServer server)
        {
            m_server = server;
            m_server.ArtnetNodeChange += m_server_ArtnetNodeChange;
            m_server.ArtnetNodeDetected += m_server_ArtnetNodeDetected;
            populate();
        }

        void m_server_ArtnetNodeChange(ArtnetServerNode node)
        {
            // Bumping a counter instead of rebuilding here defers the UI work to the timer tick.
            m_nodeChangeVersion++;
        }

        void m_server_ArtnetNodeDetected(ArtnetServerNode node)
        {
            m_nodeChangeVersion++;
        }

        private void populate()
        {
            panel.Visibility = Visibility.Visible;
            panel.Children.Clear();
            m_controls.Clear();

            List<ArtnetServerNode> nodes = m_server.ServerNodes
                .OrderBy(node => node.longName)
                .ThenBy(node => node.ip)
                .ToList();

            foreach (var node in nodes)
            {
                var control = new NodeControl();
                control.SelectionChange += node_SelectionChange;
                // Node is assigned before the control joins the panel, so its first update uses
                // the fallback universe numbering.
                control.Node = node;
                m_controls.Add(control);
                panel.Children.Add(control);
            }

            noNodeBox.Visibility = nodes.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            if (m_selectedControl != null)
            {
                // The rebuild discards the old control, so the match is by node reference. Setting
                // SelectedIndex on the new control raises node_SelectionChange, which clears the
                // old control and adopts the new one.
                var previouslySelectedControl = m_controls.FirstOrDefault(c => c.Node == m_selectedControl.Node);
                if (previouslySelectedControl != null)
                {
                    previouslySelectedControl.SelectedIndex = m_selectedUniverse;
                }
                else
                {
                    // The node is gone, so null is passed: the stale selection is cleared and
                    // listeners get a null node with the last universe.
                    node_SelectionChange(previouslySelectedControl, m_selectedUniverse);
                }
            }
        }

        void node_SelectionChange(NodeControl control, int universe)
        {
            if (m_selectedControl != control)
            {
                clearSelection();
            }
            m_selectedControl = control;
            m_selectedUniverse = universe;
            if (null != SelectionChange)
            {
                SelectionChange(control?.Node, universe);
            }
        }

        public void clearSelection()
        {
            if (m_selectedControl != null)
            {
                m_selectedControl.clearSelection();
                m_selectedControl = null;
            }
        }

        public void update()
        {
            foreach (var control in m_controls)
            {
                control.update();
            }

        }

        void m_updateNodesTimer_Tick(object sender, EventArgs e)
        {
            if (m_nodeChangeVersion != m_nodeChangeHandledVersion)
            {
                m_nodeChangeHandledVersion = m_nodeChangeVersion;
                populate();
            }
        }
    }
}
