using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using Theater.Windows.Models;
using Theater.Windows.Services;
using Theater.Windows.ViewModels;
using Theater.ViewerTransport;

namespace Theater.Windows;

/// <summary>Viewer panes, their sources, the clip playback strips under them and the CPU / GPU /
/// RAM readout.</summary>
public partial class MainWindow
{
    private readonly ObservableCollection<ViewerPaneViewModel> viewerPaneModels = new();
    private IReadOnlyDictionary<int, DisplayInfo> viewerDisplayMap = new Dictionary<int, DisplayInfo>();
    private readonly Dictionary<int, long> displayedFrameSequences = new();
    private readonly Dictionary<int, FrameRateCounter> displayFrameRates = new();
    private DateTime nextViewerStatusUpdate = DateTime.MinValue;
    private bool captureBusy;
    private readonly DesktopCaptureService desktopCapture = new();
    private readonly ExternalVideoService externalVideo = new();
    private readonly SystemPerformanceReader systemPerformance = new();
    private bool settingViewerCount;
    private bool performanceBusy;

    /// <summary>
    /// Rebuilds the panes from the project. A pane's MonitorIDs entry names its display ("" for a
    /// pane showing something else), ExternalViewerSources its remote source; a pane never set up
    /// shows the display with its number, so a new project starts with live displays.
    /// </summary>
    private void ConfigureViewerPanes()
    {
        if (ViewerCountBox.Items.Count == 0)
            for (var count = 1; count <= 4; count++) ViewerCountBox.Items.Add(count);
        var paneCount = Math.Clamp(project?.ViewerCount ?? 1, 1, 4);
        var displays = DisplayCaptureService.Displays();
        var displayMap = new Dictionary<int, DisplayInfo>();
        var external = new Dictionary<int, ViewerSourceReference>();
        foreach (var pane in viewerPaneModels) pane.PlaybackPanel?.Dispose();
        viewerPaneModels.Clear();
        displayFrameRates.Clear();
        displayedFrameSequences.Clear();
        for (var index = 0; index < paneCount; index++)
        {
            var model = new ViewerPaneViewModel { PlaybackPanel = new ClipPlaybackPanel(clipTransport) };
            var source = project is null ? null : ViewerSettingsWindow.PaneSource(project, displays, index);
            if (source?.Kind == "display")
            {
                // A display that is not connected now keeps its pane, which reports it unavailable.
                var display = displays.FirstOrDefault(item => item.Id == source.Identifier);
                if (display is not null) displayMap[index] = display;
                model.SourceKind = "display";
                model.Title = $"Viewer {index + 1} · {source.Name}";
                model.Status = display is null ? "Display unavailable" : "Display capture starting…";
                displayFrameRates[index] = new FrameRateCounter(1.25, 1.5, null);
            }
            else if (source is { Kind: ViewerProtocol.SourceKind or "ndi" })
            {
                external[index] = source.Reference();
                model.SourceKind = source.Kind;
                model.Title = $"Viewer {index + 1} · {source.Name}";
                model.Status = "Connecting…";
            }
            else
            {
                model.Title = $"Viewer {index + 1}";
                model.Status = "No source";
            }
            viewerPaneModels.Add(model);
        }
        viewerDisplayMap = displayMap;
        externalVideo.Configure(external);
        RefreshClipPlaybackPanels();
        settingViewerCount = true;
        try { ViewerCountBox.SelectedItem = paneCount; }
        finally { settingViewerCount = false; }
    }

    /// <summary>Identifies the screen area a display pane captures, so a frame of a display that
    /// has moved or changed size is never shown as the current one.</summary>
    private string CaptureSourceAreaKey(int index) => viewerDisplayMap.TryGetValue(index, out var display)
        ? $"{display.Id}|{display.Left},{display.Top},{display.Width}x{display.Height}"
        : "";

    /// <summary>The live cue's clips go to the first pane's strip, so each clip has one set of
    /// controls however many panes are open.</summary>
    private void RefreshClipPlaybackPanels()
    {
        IReadOnlyList<TheaterClip> clips = FindCue(project?.LastFiredCueID)?.Clips ?? [];
        for (var index = 0; index < viewerPaneModels.Count; index++)
            viewerPaneModels[index].PlaybackPanel?.Show(index == 0 ? clips : []);
    }

    private void ViewerSettings_Click(object sender, RoutedEventArgs e)
    {
        if (project == null) return;
        var dialog = new ViewerSettingsWindow(project, externalVideo) { Owner = this };
        if (dialog.ShowDialog() != true) return;
        dirty = true;
        ConfigureViewerPanes();
    }

    private void ViewerCount_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (settingViewerCount || project == null || ViewerCountBox.SelectedItem is not int count || count == project.ViewerCount) return;
        project.ViewerCount = count;
        dirty = true;
        ConfigureViewerPanes();
    }

    /// <summary>Counter reads can take a moment, so they run off the UI thread, and a tick that
    /// comes while one is still running is skipped.</summary>
    private async void RefreshPerformance()
    {
        if (performanceBusy || shuttingDown) return;
        performanceBusy = true;
        try
        {
            var snapshot = await Task.Run(systemPerformance.Read);
            PerformanceText.Text = $"CPU {FormatPercent(snapshot.Cpu)}  GPU {FormatPercent(snapshot.Gpu)}  RAM {FormatPercent(snapshot.Ram)}";
        }
        catch (Exception ex) { DiagnosticLog.Write("Performance readout failed", ex); }
        finally { performanceBusy = false; }
    }
}
