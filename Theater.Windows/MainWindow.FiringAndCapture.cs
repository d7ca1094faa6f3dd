/*
 * Fires the cue under the playhead, feeds captured and external video frames into the viewer
 * panes, and handles projector button clicks. GoCue holds the shared busy flag while it tests the
 * arena connection and runs the cue's arena and immediate projector actions together. It then
 * schedules transport, transitions, delayed projector actions and the countdown, and moves the
 * playhead on. CaptureLoop is guarded by captureBusy, so a call made while one is running returns
 * at once. It shows each pane's frame only when the frame's sequence number changes, and updates
 * the status text at most every 250 ms.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Theater.Windows.Models;
using Theater.Windows.Licensing;
using Theater.Windows.Services;
using Theater.Windows.ViewModels;

namespace Theater.Windows;

/// <summary>
/// Display state for one projector button; a new instance starts dimmed, at 0.45 opacity with a
/// DimGray background, until its properties are set.
/// </summary>
public sealed class ProjectorButtonViewModel
{
    public int Slot { get; init; }
    public bool IsEnabled { get; set; }
    public double Opacity { get; set; } = 0.45;
    public string AccessHint { get; set; } = "";
    public string ButtonIcon { get; set; } = "—";
    public string Name { get; init; } = "";
    public string Icon { get; set; } = "?";
    public string Status { get; set; } = "";
    public System.Windows.Media.Brush Background { get; set; } = System.Windows.Media.Brushes.DimGray;
}

public partial class MainWindow
{
    private async void GoCue(string source)
    {
        if (project.Cues.Count == 0 || busy) return;
        // GO, JUMP, BACK and the projector buttons are dropped while the connection test and the
        // cue's actions are awaited, so a second press cannot fire the same cue again.
        busy = true;
        try
        {
            // FindIndex returns -1 when no cue matches PlayheadCueID; that result still goes
            // through CoerceIndex before it is used as an index.
            var cue = project.Cues[CoerceIndex(project.Cues.FindIndex(item => item.Id == project.PlayheadCueID))];
            ConfigureArenaFromSettings();
            ArenaStateText.Text = await arena.TestConnectionAsync();
            // Taken after the connection test, so the timestamp given to
            // TriggerAndScheduleTransportAsync marks the moment of firing and leaves out the
            // test's latency.
            long fireTimestamp = Stopwatch.GetTimestamp();
            FiringCueText.Text = $"{cue.Number} {cue.Title}";
            var actions = cue.Actions ?? [];
            var arenaLayers = project?.Layers ?? new List<TheaterLayer>();
            // Arena actions and immediate projector actions run at the same time, and both must
            // finish before transport starts; a demo-limited projector action reports through the
            // status text.
            await Task.WhenAll(ExecuteArenaCueActionsAsync(actions, arenaLayers), projectors.ExecuteImmediateAsync(actions,
                (a, demoLimit) => StatusText.Text = $"P{a.ProjectorSlot:000}: {UiText.Get(demoLimit.TextKey, settings.Language)}"));
            await TriggerAndScheduleTransportAsync(cue, fireTimestamp);
            StartGoAnimation(TransitionDuration(cue)); ScheduleDelayedTransitions(cue);
            // The progress callback stores a positive remaining time per action id and removes it
            // at zero; the error callback also removes the entry, so a failed action leaves no
            // countdown behind.
            projectors.ScheduleDelayed(cue.Id, actions, (a, n) =>
            {
                if (n > 0) { projectorActionRemaining[a.Id] = n; StatusText.Text = $"Projector {a.ProjectorSlot:000}: {CueRowViewModel.FormatTenths(n)}"; }
                else projectorActionRemaining.Remove(a.Id);
                RefreshRuntimeDisplays();
            }, (a, ex) =>
            {
                projectorActionRemaining.Remove(a.Id);
                if (ex is DemoRestrictionException demoLimit)
                    StatusText.Text = $"P{a.ProjectorSlot:000}: {UiText.Get(demoLimit.TextKey, settings.Language)}";
                else
                    ShowError($"Delayed projector {a.ProjectorSlot:000}", ex);
            });
            // The cue is recorded as last fired before the playhead moves past it, and dirty marks
            // the project as unsaved.
            StartCountdown(cue); project.LastFiredCueID = cue.Id; RefreshClipPlaybackPanels(); MovePlayheadAfter(cue.Id); dirty = true;
            StatusText.Text = $"{source} {cue.Number} — {cue.Title}"; RefreshRows();
        }
        // RefreshLicense restores the transport buttons in case it ran, and disabled them, meanwhile.
        finally { busy = false; RefreshLicense(); }
    }

    private async void MainWindow_ContentRendered(object? sender, EventArgs e)
    {
        // Unsubscribing makes this startup work run only on the first render.
        ContentRendered -= MainWindow_ContentRendered;
        _ = RefreshProjectorStatusesAsync();
        // Skip(1) drops the executable path; the first argument ending in .rtheater, in any letter
        // case, is opened if it exists.
        var path = Environment.GetCommandLineArgs().Skip(1).FirstOrDefault(x => x.EndsWith(".rtheater", StringComparison.OrdinalIgnoreCase));
        if (path != null && File.Exists(path)) await OpenProjectAsync(path);
    }
    private async Task CaptureLoop()
    {
        if (captureBusy || Workspace.Visibility != Visibility.Visible || viewerPaneModels.Count == 0) return;
        captureBusy = true;
        try
        {
            var displays = viewerDisplayMap;
            var indexedTargets = viewerPaneModels.Select((model, index) => (model, index)).ToList();
            // Capture runs only when at least one pane shows a display; otherwise a list of nulls
            // keeps the frame indices aligned with the panes.
            var frames = indexedTargets.Any(target => target.model.SourceKind == "display")
                ? (await Task.WhenAll(indexedTargets.Select(async target => target.model.SourceKind != "display"
                    ? null
                    : await desktopCapture.CaptureAsync(
                        target.index, displays, CaptureSourceAreaKey(target.index))))).ToList()
                : indexedTargets.Select(_ => (ViewerFrame?)null).ToList();
            var now = DateTime.UtcNow;
            bool updateStatus = now >= nextViewerStatusUpdate;
            // Status and frame-rate text are refreshed at most once per 250 ms, while frames are
            // handled on every call.
            if (updateStatus) nextViewerStatusUpdate = now.AddMilliseconds(250);
            for (int index = 0; index < frames.Count && index < viewerPaneModels.Count; index++)
            {
                var targetFrame = viewerPaneModels[index].SourceKind == "display" ? frames[index] : externalVideo.Frame(index);
                if (targetFrame is not null)
                {
                    long previousSequence = displayedFrameSequences.GetValueOrDefault(index, 0);
                    // The image is resolved and the counter fed only for a new sequence number,
                    // but Present still runs for every non-null frame.
                    if (previousSequence != targetFrame.Sequence)
                    {
                        var image = targetFrame.ResolveImage();
                        if (!ReferenceEquals(viewerPaneModels[index].Frame, image))
                            viewerPaneModels[index].Frame = image;
                        if (viewerPaneModels[index].SourceKind == "display")
                        {
                            // Preserve whole-frame advances if the UI thread ever lags.
                            int advancedFrames = previousSequence > 0 && targetFrame.Sequence > previousSequence
                                ? checked((int)Math.Min(targetFrame.Sequence - previousSequence, 240))
                                : 1;
                            // With a previous sequence of 100 and a new one of 103, three frames
                            // are recorded. A first frame or a lower sequence records one, and a
                            // gap is capped at 240.
                            if (displayFrameRates.TryGetValue(index, out var frameCounter))
                                frameCounter.Record(advancedFrames);
                        }
                        displayedFrameSequences[index] = targetFrame.Sequence;
                    }
                    targetFrame.Present();
                }
                if (updateStatus)
                {
                    viewerPaneModels[index].Status = viewerPaneModels[index].SourceKind == "display"
                        ? desktopCapture.LastStatus
                        : externalVideo.Status(index);
                    double frameRate = viewerPaneModels[index].SourceKind == "display"
                        ? displayFrameRates.GetValueOrDefault(index)?.FramesPerSecond ?? 0
                        : externalVideo.FrameRateForSlot(index);
                    viewerPaneModels[index].FrameRateText = viewerPaneModels[index].SourceKind == "display"
                        ? $"{frameRate:0.0} FPS"
                        : $"Viewer {frameRate:0.0} FPS";
                }
            }
        }
        catch (Exception ex)
        {
            // Any capture failure shows in the arena state text, and the finally block clears
            // captureBusy so the next call can run.
            ArenaStateText.Text = $"Viewer: {ex.Message}";
        }
        finally { captureBusy = false; }
    }

    private async void ProjectorButton_Click(object sender, RoutedEventArgs e)
    {
        // Only a Button whose Tag holds an int slot is handled, and clicks are ignored while a cue
        // is firing.
        if (busy || sender is not Button { Tag: int slot }) return;
        if (!projectors.CanUse(slot)) { StatusText.Text = UiText.Get("demoProjectorBlocked", settings.Language); return; }
        var configuration = projectors.Get(slot);
        var state = projectorStates.GetValueOrDefault(slot, ProjectorShutterState.Unknown);
        // An unconfigured projector, or one whose shutter state is unknown, opens the settings
        // instead of toggling.
        if (configuration?.IsConfigured != true || state == ProjectorShutterState.Unknown) ShowProjectorSettings();
        else await ToggleProjectorAsync(slot);
    }
}
