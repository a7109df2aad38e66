/*
 * Shows the given error message in the detail text box, replacing any earlier text.
 */
using System.Windows;
using System.Windows.Controls;

namespace sACNominator.Controls
{
	/// <summary>
	/// Interaction logic for ErrorControl.xaml
	/// </summary>
	public partial class ErrorControl
		: UserControl
	{
		public ErrorControl()
		{
			InitializeComponent();
		}

		public void setDetails(string message)
		{
			detailBox.Text = message;
		}
	}
}
