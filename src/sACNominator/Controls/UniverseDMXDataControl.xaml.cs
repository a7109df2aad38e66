using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using static sACNominator.ACNServer;

namespace sACNominator.Controls
{
    public partial class UniverseDMXDataControl : UserControl
    {
        /// <summary>
        /// Holds the collection of LEDControls used to display DMX values.
        /// </summary>
        private List<LEDControl> m_controls = new();

        //Currently selected DMX value.
        private LEDControl m_selectedControl;

        //Delegate for subscribing to SelectionChange event.
        public delegate void SelectionChangeHandler();

        //Event for notifying ui elements of a selection change.
        public event SelectionChangeHandler SelectionChange;

        /// <summary>
        /// Constructor
        /// </summary>
        public UniverseDMXDataControl()
        {
            InitializeComponent();

            //Add LEDControls
            for (int i = 0; i < LE.Model.DMX.DMX_NB_CHANNELS; ++i)
            {
                // Each channel LED runs over the full 0-255 DMX level range.
                LEDControl control = new LEDControl(LE.Model.DMX.DMX_MIN, LE.Model.DMX.DMX_MAX);
                control.MouseDown += control_MouseDown;
                control.Id = i;
                // Channel labels are 1-based (1..512) while Id stays the 0-based index into the
                // universe data.
                control.setText(string.Format("{0}", i + 1), null);
                m_controls.Add(control);
                panel.Children.Add(control);
            }

            //Default selection to first control.
            m_selectedControl = m_controls[0];
            // A selection always exists here, so the SelectedIndex getter never needs a null
            // check.
            m_selectedControl.IsSelected = true;
        }

        /// <summary>
        /// Accesses/Sets the display index.
        /// </summary>
        public int SelectedIndex { 
            get
            {
                return m_selectedControl.Id;
            } 
            
            set
            {
                // Re-selecting the current channel returns early, so SelectionChange fires only on
                // a real change.
                if (value == SelectedIndex)
                    return;

                //Deselect old control
                m_selectedControl.IsSelected = false;

                //Select new control
                m_selectedControl = m_controls[value];
                m_selectedControl.IsSelected = true;

                //Notify Subscribed Handlers
                if(SelectionChange != null)
                    SelectionChange();
            }
        }

        /// <summary>
        /// Updates the control with the DMX value of the universe.
        /// </summary>
        /// <param name="stats">Statistics of the universe as retreived from an ACN Server, holding its DMX data</param>
        public void update(UniverseStats stats)
        {
            for (int i = 0; i < LE.Model.DMX.DMX_NB_CHANNELS; ++i)
            {
                // A null stats blanks all 512 channels to zero instead of leaving stale levels; a
                // non-null stats must hold at least 512 data bytes.
                m_controls[i].Value = stats == null ? 0 : stats.data[i];
            }
        }
        private void control_MouseDown(object sender, MouseButtonEventArgs e)
        {
            LEDControl control = sender as LEDControl;
            SelectedIndex = control.Id;
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            // The 40 pixels leave room for the vertical scrollbar and padding, so the wrap panel
            // reflows before content slides under it.
            panel.MaxWidth = sizeInfo.NewSize.Width - 40;
        }
    }
}
