using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace TELLATOR.View.Config
{
    /// <summary>
    /// Whole-number entry box. The typed text is taken as Value on Enter or when focus leaves;
    /// text that is not a number is refused, Value stays as it was and the box shows it again.
    /// </summary>
    public class NumericEntryControl : TextBox
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            nameof(Value), typeof(int), typeof(NumericEntryControl),
            new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                (d, e) => ((NumericEntryControl)d).Text = e.NewValue.ToString()));

        public int Value
        {
            get => (int)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.Key == Key.Enter)
                commit();
        }

        protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnLostKeyboardFocus(e);
            commit();
        }

        private void commit()
        {
            if (int.TryParse(Text, out int value))
                Value = value;

            // The bound value may have been clamped, so the box shows what was kept.
            Text = Value.ToString();
        }
    }
}
