using sACNominator.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using static sACNominator.ACNServer;

namespace sACNominator.Controls
{
    public partial class UniversesControl : UserControl
    {
        /// <summary>
        /// Holds the collection of LEDControls used to display activity.
        /// </summary>
        private List<LEDControl> m_controls = new();

        //Currently selected universe.
        private LEDControl m_selectedControl;

        //Delegate for subscribing to SelectionChange event.
        public delegate void SelectionChangeHandler();

        //Event for notifying ui elements of a selection change.
        public event SelectionChangeHandler SelectionChange;

        /// <summary>
        /// Constructor
        /// </summary>
        public UniversesControl()
        {
            InitializeComponent();

            //Add LEDControls
            for (int i = 0; i < NB_MONITORED_UNIVERSES; ++i)
            {
                // Activity LEDs use a 0-5 scale that matches the packet-rate bucket computed in
                // setLEDValueFromStats.
                LEDControl control = new LEDControl(0, 5);
                control.setLargeSize();

                control.Id = i;
                control.MouseDown += control_MouseDown;
                m_controls.Add(control);
                panel.Children.Add(control);
            }

            //Default selection to first control.
            m_selectedControl = m_controls[0];
            m_selectedControl.IsSelected = true;
        }

        /// <summary>
        /// Access/set the display universe.
        /// </summary>
        public int SelectedIndex 
        {
            get
            {
                // clearSelection can leave no selection, so -1 stands for "none" and any real
                // index then counts as a change.
                if(m_selectedControl != null)
                    return m_selectedControl.Id;

                return -1;
            }
            
            set
            {
                if(value == SelectedIndex)
                    return;

                //Deselect old control
                clearSelection();

                //Select new control
                m_selectedControl = m_controls[value];
                m_selectedControl.IsSelected = true;

                //Notify Subscribed Handlers
                if(SelectionChange != null)
                    SelectionChange();
            }
        }

        /// <summary>
        /// Clear the current selected LEDControl.
        /// </summary>
        public void clearSelection()
        {
            if(m_selectedControl != null)
            {
                m_selectedControl.IsSelected = false;
                m_selectedControl = null;
            }
        }
        private void control_MouseDown(object sender, MouseButtonEventArgs e)
        {
            LEDControl control = sender as LEDControl;
            SelectedIndex = control.Id;
        }

        /// <summary>
        /// Updates the LED controls based on the statistics from the
        /// ACNServer.
        /// </summary>
        /// <param name="server">The ACNServer to extract data from.</param>
        public void update(ACNServer server)
        {
            // The session is looked up once per refresh, either from this control's DataContext or
            // from the window's main view model.
            var session = FindSessionViewModel();

            foreach(var led in m_controls)
            {
                var stats = server.getUniverseStats(led.Id);
                // The session's universe number is used where it has an entry for this slot;
                // otherwise the label falls back to the 1-based slot number.
                var displayedUniverseNumber = session != null && led.Id < session.Universes.Count
                    ? session.Universes[led.Id].DisplayUniverseNumber
                    : led.Id + 1;

                setLEDValueFromStats(led, stats, displayedUniverseNumber);
            }

            // Sync status is refreshed on every update, so the banner clears as soon as the server
            // stops reporting sync.
            setIsACNSyncActive(server.IsReceivedACNSync, server.ACNSyncConflict);
        }

        public void setIsACNSyncActive(bool active, bool conflict)
        {
            // The green background shows only while sync is received; a conflict changes the text,
            // not the colour.
            artSyncBgBrush.Opacity = active ? .5 : 0;
            string text = "No sACN Sync";

            if (active)
            {
                if (conflict)
                {
                    text = "sACN Sync CONFLICT";
                }
                else
                {
                    text = "sACN Sync";
                }
            }

            artSyncBox.Text = text;
        }

        /// <summary>
        /// Static method to set the value of an LED from a UniverseStats instance.
        /// </summary>
        /// <param name="led">The LEDControl to edit</param>
        /// <param name="stats">The provided stats</param>
        public static void setLEDValueFromStats(LEDControl led, UniverseStats stats)
        {
            // Without a session, the label defaults to the 1-based slot number.
            setLEDValueFromStats(led, stats, led.Id + 1);
        }

        /// <summary>
        /// Static method to set the value of an LED from a UniverseStats instance.
        /// </summary>
        /// <param name="led">The LEDControl to edit</param>
        /// <param name="stats">The provided stats</param>
        /// <param name="displayedUniverseNumber">The universe number shown by the UI.</param>
        public static void setLEDValueFromStats(LEDControl led, UniverseStats stats, int displayedUniverseNumber)
        {
            int value = 0;

            string text = $"Universe {displayedUniverseNumber}";

            // stats must not be null here, because its fields are read without a check.
            if (stats.packetsPerSecond == 0)
            {
                value = 0;
                text += "\rNo Activity Detected.";
            }
            else
            {
                // One step per 8 packets/s above a base of 1, capped at 5; for example 20
                // packets/s gives 1 + 2.5, truncated to 3, and 40 or more gives 5.
                value = (int)Math.Min(1d + stats.packetsPerSecond / 8d, 5d);
                text += "\r" + stats.packetsPerSecond.ToString() + " packets/s";
            }

            // The merge line and the error marker are set on every call, so both clear once the
            // condition ends.
            led.showMergeLine(stats.hasMultipleSenders);

            if (stats.hasMultipleSenders)
            {
                text += ". Multiple sources.";
            }

            led.showError(stats.sequenceError);

            led.Value = value;
            led.setText(displayedUniverseNumber.ToString(), text);
        }

        private NetworkSessionViewModel FindSessionViewModel()
        {
            if (DataContext is NetworkSessionViewModel session)
            {
                return session;
            }

            // When neither DataContext is a session, this returns null and callers fall back to
            // slot numbers.
            return (Window.GetWindow(this)?.DataContext as MainViewModel)?.NetworkSession;
        }
    }
}
