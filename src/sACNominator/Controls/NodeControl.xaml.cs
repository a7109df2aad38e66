/*
 * Shows one source node as a name line, an address-and-priority line and a row of level cells, one
 * per monitored universe slot. Each cell's Id is its slot index. A click on a cell sets
 * SelectedIndex, which moves the highlight and raises SelectionChange with that index. Assigning
 * Node triggers update, which refreshes the text and gives each cell the activity at its slot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using static sACNominator.ACNServer;
using sACNominator.ViewModels;

namespace sACNominator.Controls
{
    public partial class NodeControl : UserControl
    {
        public delegate void SelectionChangeHandler(NodeControl control, int universe);
        public event SelectionChangeHandler SelectionChange;

        List<LEDControl> m_controls = new List<LEDControl>();
        LEDControl m_selectedControl;

        public NodeControl()
        {
            InitializeComponent();
            for(int i = 0; i < NB_MONITORED_UNIVERSES; i++)    
            {
                // Cells use the range 0 to 5, and their Id is also the index into m_controls and
                // into the node's universeActivities.
                LEDControl c = new LEDControl(0, 5);
                c.setLargeSize();
                c.Id = i;
                c.MouseDown += control_MouseDown;
                m_controls.Add(c);
                panel.Children.Add(c);
            }
        }

        public int SelectedIndex
        {
            get
            {
                if (m_selectedControl != null)
                {
                    return m_selectedControl.Id;
                }
                else
                {
                    return -1;
                }
            }

            set
            {
                // Equal values, including -1 with nothing selected, are ignored; other values must
                // be a valid slot index, or the list lookup throws.
                if (value == SelectedIndex)
                {
                    return;
                }

                clearSelection();
                m_selectedControl = m_controls[value];
                m_selectedControl.IsSelected = true;

                if (SelectionChange != null)
                {
                    SelectionChange(this, value);
                }
            }
        }

        public void clearSelection()
        {
            if (m_selectedControl != null)
            {
                m_selectedControl.IsSelected = false;
                m_selectedControl = null;
            }
        }

        void control_MouseDown(object sender, MouseButtonEventArgs e)
        {
            LEDControl c = sender as LEDControl;
            // Handlers are attached only to cells, so the sender here is an LEDControl.
            this.SelectedIndex = c.Id;
        }

        ArtnetServerNode m_node;
        public ArtnetServerNode Node
        {
            get
            {
                return m_node;
            }
            set
            {
                m_node = value;
                update();
            }
        }


        public void update()
        {
            // The header shows the highest priority among all of the node's universe activities.
            var maxPriority = this.m_node.universeActivities.Max(n => n.priority);
            nameBox.Text = String.IsNullOrWhiteSpace(m_node.longName)?"Unknown Source": m_node.longName;
            ipBox.Text = $"{m_node.ip} - priority {maxPriority}";
            foreach (var control in m_controls)
            {
                UniversesControl.setLEDValueFromStats(control, m_node.universeActivities[control.Id], getDisplayedUniverseNumber(control.Id));
            }
        }

        int getDisplayedUniverseNumber(int slotIndex)
        {
            // Before the control is placed in a window, GetWindow returns null, so numbering falls
            // back to slot plus one; for example, slot 0 shows universe 1.
            if (Window.GetWindow(this)?.DataContext is MainViewModel viewModel && viewModel.NetworkSession != null)
            {
                var universes = viewModel.NetworkSession.Universes;
                if (slotIndex >= 0 && slotIndex < universes.Count)
                {
                    return universes[slotIndex].DisplayUniverseNumber;
                }
            }

            return 1 + slotIndex;
        }
    }
}
