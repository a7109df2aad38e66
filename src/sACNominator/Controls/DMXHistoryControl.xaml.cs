/*
 * Titles a channel's history view, showing the address plus one, and passes the history to the
 * inner graph, which update() redraws.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace sACNominator.Controls
{
	/// <summary>
	/// Interaction logic for DMXHistoryControl.xaml
	/// </summary>
	public partial class DMXHistoryControl
		: UserControl
	{
		public DMXHistoryControl()
		{
			InitializeComponent();
		}

		public void setHistory(DMXHistory? history, int address)
		{
			// Null becomes a new DMXHistory, because the graph ignores null and would keep showing
			// the previous channel.
			if(history == null)
			{
				titleBox.Text = String.Format(
					"History for Channel {0} (unavailable for merged view)", address + 1);
				historyControl.setHistory(new DMXHistory());
				return;
			}

			titleBox.Text = String.Format("History for Channel {0}", address + 1);
			historyControl.setHistory(history);
		}

		public void update()
		{
			historyControl.refreshValues();
		}
	}
}
