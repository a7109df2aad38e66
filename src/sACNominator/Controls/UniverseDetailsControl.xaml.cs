using static sACNominator.ACNServer;
using sACNominator.ViewModels;
using System.Windows.Controls;

namespace sACNominator.Controls;

/// <summary>
/// Interaction logic for UniverseDetailsControl.xaml
/// </summary>
public partial class UniverseDetailsControl : UserControl
{
    public UniverseDetailsControl()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Updates the universe detail panel.
    /// Caller passes the start universe and the selected universe stat.
    /// </summary>
    public void update(int startingUniverse, UniverseStats? stats, int unused)
    {
        // Without this view model there is nothing to update, so the panel stays as it was.
        if (DataContext is not UniverseDetailsViewModel viewModel)
        {
            return;
        }

        if (stats == null) {
            // No stats available
            viewModel.Title = "Universe Details";
            viewModel.PacketsText = "No activity detected.";
            viewModel.SourceNameText = "—";
            viewModel.PriorityText = "0";
            viewModel.ActiveSourcesText = "0";
            viewModel.MergeSummaryText = "Merge will be applied when multiple sources target the selected universe.";
            viewModel.IsMergeModeEnabled = true;
            viewModel.IsGlobalSelection = true;
            // Keeps whichever merge mode is already chosen and falls back to LTP only when neither
            // is set, so one option is always selected.
            if (!viewModel.IsLtpSelected && !viewModel.IsHtpSelected)
            {
                viewModel.IsLtpSelected = true;
            }
            return;
        };

        // stats.id is an offset from the starting universe; for example, a start of 1 and id 4
        // shows universe 5.
        int absUniverse = startingUniverse + stats.id;
        viewModel.Title = $"Details for universe {absUniverse}";

        string extraInfo = "No activity detected.";
        if (stats.packetsPerSecond > 0)
        {
            extraInfo = $"{stats.packetsPerSecond} packets/s";
        }

        if (stats.sequenceError)
        {
            // Appended rather than replacing, so a zero rate reads "No activity detected."
            // followed by the warning.
            extraInfo += " MISSING PACKETS WARNING! Your network may be dropping sACN packets.";
        }

        viewModel.PacketsText = extraInfo;
        viewModel.PriorityText = stats.priority.ToString();

        if (viewModel.IsGlobalSelection)
        {
            // In case of global, update active sources based on source count we've seen
            viewModel.ActiveSourcesText = stats.activeSourceCount.ToString();

            // Source display: show the last sender's name, else "Merged" when merging or "None"
            if (stats.isMerging)
            {
                viewModel.SourceNameText = stats.lastSenderNode != null ? stats.lastSenderNode.longName : "Merged";
            }
            else
            {
                viewModel.SourceNameText = stats.lastSenderNode != null ? stats.lastSenderNode.longName : "None";
            }
        }
        else
        {
            // In case of individual-source, keep it simple
            viewModel.ActiveSourcesText = stats.lastSenderNode != null ? "1" : "0";
            viewModel.SourceNameText = stats.lastSenderNode != null ? stats.lastSenderNode.longName : "No data";
        }

        // Anything other than HTP is reported as LTP.
        viewModel.MergeSummaryText = viewModel.IsGlobalSelection
            ? (viewModel.IsHtpSelected
                ? "Global universe merge mode: HTP."
                : "Global universe merge mode: LTP.")
            : "Source universe view.";
        // Merge mode can only be changed in the global view.
        viewModel.IsMergeModeEnabled = viewModel.IsGlobalSelection;
    }
}
