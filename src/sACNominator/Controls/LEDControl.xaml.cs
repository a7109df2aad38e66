/*
 * Draws one level cell whose background fill opacity follows a value within a min-to-max range set
 * at construction. Borders fade in for selection and hover, and merge and error markers can be
 * shown. Value changes, hover entry and tooltip text changes all lead to updateToolTip, which only
 * rewrites the tooltip while the pointer is over the cell. So the text is rebuilt on each hover
 * and kept current while hovered. The label comes from setText or Id, whichever runs last.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace sACNominator.Controls
{
    public partial class LEDControl : Grid
    {
        bool m_showValueOnTooltip;
        string m_toolTipText;
        bool m_isMouseOver;
        double m_min;
        double m_max;
        int m_id;
        double m_value;
        bool m_isSelected;

        public LEDControl(double min, double max)
        {
            InitializeComponent();
            m_min = min;
            m_max = max;
            // Selection, hover and fill start invisible; after this the two borders are driven by
            // opacity animations.
            selectedBorder.Opacity = 0;
            hoverBorder.Opacity = 0;
            bgBrush.Opacity = 0;
            showMergeLine(false);
            showError(false);
            // Keeps a shown tooltip up for 3600000 ms (one hour) and opens it above the cell with
            // no delay.
            ToolTipService.SetShowDuration(this, 3600000);
            ToolTipService.SetInitialShowDelay(this, 0);
            ToolTipService.SetPlacement(this, PlacementMode.Top);
            Focusable = true;
        }

        public void setLargeSize()
        {
            Width = 22;
            Height = 20;
            name.FontSize = 8;
        }

        public void showMergeLine(bool show)
        {
            // Visibility is written only when it differs; a Hidden line counts as not shown and
            // becomes Collapsed when hiding.
            if (show && mergeLine.Visibility != Visibility.Visible)
            {
                mergeLine.Visibility = Visibility.Visible;
            }
            else if (!show && mergeLine.Visibility != Visibility.Collapsed)
            {
                mergeLine.Visibility = Visibility.Collapsed;
            }
        }

        public void showError(bool show)
        {
            if (show && errorBorder.Visibility != Visibility.Visible)
            {
                errorBorder.Visibility = Visibility.Visible;
            }
            else if (!show && errorBorder.Visibility != Visibility.Collapsed)
            {
                errorBorder.Visibility = Visibility.Collapsed;
            }
        }

        public void setText(string id, string toolTip)
        {
            name.Text = id;
            setToolTip(toolTip);
        }

        public void setToolTip(string toolTip)
        {
            m_toolTipText = toolTip;
            updateToolTip();
        }

        public int Id
        {
            get
            {
                return m_id;
            }
            set
            {
                m_id = value;
                // Overwrites any label given through setText with the number.
                name.Text = m_id.ToString();
            }
        }

        public bool IsSelected
        {
            get
            {
                return m_isSelected;
            }
            set
            {
                // Skipping unchanged values avoids restarting the 200 ms fade on every redundant
                // set.
                if (m_isSelected == value)
                {
                    return;
                }
                m_isSelected = value;
                double target = value ? 1 : 0;
                var animation = new DoubleAnimation(target, new Duration(TimeSpan.FromMilliseconds(200)));
                // BeginAnimation replaces any fade still running on the border, so rapid toggles
                // fade from the current opacity toward the new target.
                selectedBorder.BeginAnimation(UIElement.OpacityProperty, animation);
            }
        }

        public double Value
        {
            get
            {
                return m_value;
            }
            set
            {
                if (value == m_value)
                {
                    return;
                }
                // The fill opacity comes from scale with the cell's min and max and output bounds
                // 0 and 0.7.
                bgBrush.Opacity = LE.Model.Constants.scale(value, m_min, m_max, 0, 0.7);
                m_value = value;
                // Runs after m_value is stored because the tooltip text reads Value.
                updateToolTip();
            }
        }

        public bool ShowValueOnToolTip
        {
            get
            {
                return m_showValueOnTooltip;
            }
            set
            {
                m_showValueOnTooltip = value;
            }
        }

        protected override void OnMouseEnter(MouseEventArgs e)
        {
            m_isMouseOver = true;
            base.OnMouseEnter(e);
            // The hover border fades in over 100 ms here and out over 200 ms in OnMouseLeave; the
            // tooltip is rebuilt because changes made while the pointer was away were not applied.
            var animation = new DoubleAnimation(1, new Duration(TimeSpan.FromMilliseconds(100)));
            hoverBorder.BeginAnimation(UIElement.OpacityProperty, animation);
            updateToolTip();
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            m_isMouseOver = false;
            base.OnMouseLeave(e);
            var animation = new DoubleAnimation(0, new Duration(TimeSpan.FromMilliseconds(200)));
            hoverBorder.BeginAnimation(UIElement.OpacityProperty, animation);
        }

        void updateToolTip()
        {
            // Outside a hover the tooltip is left as it was; OnMouseEnter refreshes it.
            if (!m_isMouseOver)
            {
                return;
            }

            if (ShowValueOnToolTip)
            {
                // Shows the value as a percentage with two decimals and invariant formatting, such
                // as 12.50%, followed by the custom text on a new line when that text is not
                // empty.
                string text = string.Format(CultureInfo.InvariantCulture, "{0:0.00}%", LE.Model.Constants.scale(Value, m_min, m_max, 0, 100));
                if (m_toolTipText != "")
                {
                    text = text + "\r" + m_toolTipText;
                }
                ToolTip = text;
            }
            else if (m_toolTipText != null)
            {
                ToolTip = m_toolTipText;
            }
            else
            {
                // With neither value display nor custom text, the raw value itself becomes the
                // tooltip content.
                ToolTip = m_value;
            }
        }
    }
}
