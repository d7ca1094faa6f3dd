/*
 * Drives the cue list in the main window. It shows a loaded project, styles the cue rows, keeps
 * the playhead and selected cue in step, and runs countdowns, delayed transition actions and
 * preview thumbnails. Arena feedback reaches ApplyArenaFeedback, which records the fired cue,
 * moves the playhead and redraws the rows. ApplyTimer reads the shared cueDeadlines and
 * remaining-time dictionaries, which the countdown and delayed-transition code fill. ShowProject
 * paints the UI first and queues runtime startup at idle priority. A generation counter discards a
 * startup queued for an earlier load.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.Win32;
using Theater.Windows.Models;
using Theater.Windows.Services;
using Theater.Windows.ViewModels;

namespace Theater.Windows;

public partial class MainWindow
{
    /// <summary>
    /// Moves the playhead to the first enabled, non-skipped cue after cueID. For cues A, B
    /// (disabled) and C, moving after A picks C. If no such cue exists, the playhead is cleared and
    /// the selection stays on cueID.
    /// </summary>
    private void MovePlayheadAfter(Guid cueID)
    {
        if (project == null || project.Cues.Count == 0) return;
        var index = project.Cues.FindIndex(cue => cue.Id == cueID);
        // When cueID is not found, FindIndex returns -1, so Math.Max(0, 0) starts the search at
        // the first cue.
        var next = project.Cues.Skip(Math.Max(index + 1, 0)).FirstOrDefault(cue => cue.Enabled && !cue.IsSkipped);
        project.PlayheadCueID = next?.Id;
        if (next != null) SelectPlayhead();
        else
        {
            // With no next cue, nothing new is selected, so the panel keeps showing the cue that
            // was just passed.
            selectedCueID = cueID;
            UpdateSelectedCuePanel();
        }
    }

    /// <summary>
    /// Queues the work on the window's dispatcher, so feedback from any thread can update the
    /// project and controls.
    /// </summary>
    private void ApplyArenaFeedback(string columnID) => Dispatcher.InvokeAsync(() =>
    {
        if (project == null) return;
        // If several cues share a column, only the first one in list order is treated as fired.
        var fired = project.Cues.FirstOrDefault(cue => cue.ColumnID == columnID);
        if (fired == null) return;
        project.LastFiredCueID = fired.Id;
        RefreshClipPlaybackPanels();
        // The playhead moves before RefreshRows, so the redraw already shows the new next cue.
        MovePlayheadAfter(fired.Id);
        dirty = true;
        StatusText.Text = "Arena fired cue " + fired.Number;
        RefreshRows();
    });

    private void ShowProject()
    {
        if (project == null) return;
        // Keeps a selection that still exists. Otherwise it falls back to the playhead, then the
        // first cue, then null for an empty project.
        if (selectedCueID is not Guid selectedID || !project.Cues.Any(cue => cue.Id == selectedID))
            selectedCueID = project.PlayheadCueID ?? project.Cues.FirstOrDefault()?.Id;
        Welcome.Visibility = Visibility.Collapsed;
        Workspace.Visibility = Visibility.Visible;
        CompositionTitleText.Text = project.Title;
        DeckText.Text = string.IsNullOrWhiteSpace(project.DeckName) ? project.CompositionName : project.DeckName;
        RefreshRows();
        SelectPlayhead();
        ConfigureArenaFromSettings();
        ScheduleProjectRuntimeStartup();
    }

    // The composition appears first. Arena feedback and viewer setup then
    // attach without putting network work ahead of the UI.
    private void ScheduleProjectRuntimeStartup()
    {
        // Each call invalidates any startup still queued. unchecked lets the counter wrap rather
        // than throw when it overflows.
        var generation = unchecked(++projectRuntimeGeneration);
        DiagnosticLog.Write("Composition UI ready · " + (project?.Title ?? "Untitled"));
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle, new Action(() =>
        {
            // Drops the startup if the window is closing, the project is gone, or a newer
            // ShowProject has run since this was queued.
            if (shuttingDown || project == null || generation != projectRuntimeGeneration) return;
            // Viewer setup and arena feedback have separate try blocks, so a viewer failure still
            // lets feedback start.
            try { ConfigureViewerPanes(); DiagnosticLog.Write("Viewer runtime initialized"); }
            catch (Exception ex) { DiagnosticLog.Write("Viewer runtime initialization failed", ex); StatusText.Text = "Composition synchronized; viewer initialization failed"; }
            try
            {
                // Fired columns go to ApplyArenaFeedback, and state text is pushed to the
                // dispatcher before it touches the label.
                arena.StartFeedback(
                    ApplyArenaFeedback,
                    state => Dispatcher.InvokeAsync(() => ArenaStateText.Text = state));
                DiagnosticLog.Write("Arena feedback initialized");
            }
            catch (Exception ex) { DiagnosticLog.Write("Arena feedback initialization failed", ex); ArenaStateText.Text = "Arena feedback unavailable"; }
        }));
    }

    /// <summary>
    /// Redraws every cue row. Existing view models are reused when the rows hold the same cues in
    /// the same order. Otherwise the list is rebuilt from project.Cues.
    /// </summary>
    private void RefreshRows()
    {
        if (project == null) return;
        if (selectedCueID is not Guid selectedID || !project.Cues.Any(cue => cue.Id == selectedID))
            selectedCueID = project.PlayheadCueID ?? project.Cues.FirstOrDefault()?.Id;
        var identical = cueRows.Count == project.Cues.Count &&
            cueRows.Select(row => row.Cue).SequenceEqual(project.Cues);
        // Set before the collection changes, so any SelectionChanged raised while rows are
        // replaced is ignored rather than saving the editor and calling RefreshRows again.
        suppressSelection = true;
        if (!identical) cueRows.Clear();
        var visibleIndex = 0;
        foreach (var cue in project.Cues)
        {
            var isLive = cue.Id == project.LastFiredCueID;
            var isNext = cue.Id == project.PlayheadCueID;
            var isSelected = cue.Id == selectedCueID;
            // visibleIndex stays in step with project.Cues, which is only valid as an index into
            // cueRows when the sequences matched.
            var row = identical ? cueRows[visibleIndex] : new CueRowViewModel { Cue = cue };
            row.LiveVisibility = isLive ? Visibility.Visible : Visibility.Collapsed;
            // The live cue's header is two points larger, so a title size of 14 becomes 16.
            row.HeaderFontSize = settings.CueTitleFontSize + (isLive ? 2 : 0);
            row.HintFontSize = settings.CueHintFontSize;
            row.HeaderFontWeight = isLive || isNext ? FontWeights.SemiBold : FontWeights.Normal;
            // Styling priority is live, then next, then plain. A cue that is both live and next
            // gets the live look.
            row.MarkerGlyph = isLive ? "▶" : (isNext ? "→" : "●");
            row.MarkerFontSize = isLive ? 12 : (isNext ? 11 : 7);
            row.MarkerBrush = isLive ? CueRowViewModel.ColorBrush(System.Windows.Media.Color.FromRgb(72, 222, 119)) :
                (isNext ? CueRowViewModel.ColorBrush(System.Windows.Media.Color.FromRgb(247, 210, 63)) : CueRowViewModel.ColorBrush(System.Windows.Media.Color.FromRgb(174, 174, 174)));
            row.StripeBrush = isLive ? CueRowViewModel.ColorBrush(System.Windows.Media.Color.FromRgb(47, 201, 102)) :
                (isNext ? CueRowViewModel.ColorBrush(System.Windows.Media.Color.FromRgb(235, 197, 39)) : System.Windows.Media.Brushes.Transparent);
            row.StripeThickness = isLive ? new Thickness(4, 0, 0, 0) : (isNext ? new Thickness(3, 0, 0, 0) : new Thickness(0));
            // The selection tint only shows on rows that are neither live nor next.
            row.Background = isLive ? CueRowViewModel.ColorBrush(System.Windows.Media.Color.FromArgb(82, 37, 170, 84)) :
                (isNext ? CueRowViewModel.ColorBrush(System.Windows.Media.Color.FromArgb(40, 236, 197, 40)) :
                (isSelected ? CueRowViewModel.ColorBrush(System.Windows.Media.Color.FromArgb(40, 57, 137, 214)) : System.Windows.Media.Brushes.Transparent));
            row.Border = System.Windows.Media.Brushes.Transparent;
            // Skipped cues get blue text unless they are live, which keeps live green.
            row.TextBrush = isLive ? CueRowViewModel.ColorBrush(System.Windows.Media.Color.FromRgb(47, 201, 102)) :
                (cue.IsSkipped ? CueRowViewModel.ColorBrush(System.Windows.Media.Color.FromRgb(130, 184, 216)) : System.Windows.Media.Brushes.White);
            row.SecondaryBrush = cue.IsSkipped ? CueRowViewModel.ColorBrush(System.Windows.Media.Color.FromRgb(115, 163, 190)) : CueRowViewModel.ColorBrush(System.Windows.Media.Color.FromRgb(174, 180, 186));
            row.RefreshCueProperties();
            ApplyTimer(row);
            if (!identical) cueRows.Add(row);
            visibleIndex++;
        }

        suppressSelection = true;
        // Selects the selected cue's row, or the playhead's row if that is missing. With neither,
        // the list has no selection.
        CueList.SelectedItem = cueRows.FirstOrDefault(row => row.Cue.Id == selectedCueID)
            ?? cueRows.FirstOrDefault(row => row.Cue.Id == project.PlayheadCueID);
        suppressSelection = false;
        CueCountText.Text = project.Cues.Count.ToString(System.Globalization.CultureInfo.InvariantCulture);
        var nextID = project.PlayheadCueID;
        var nextCue = nextID is Guid id ? project.Cues.FirstOrDefault(cue => cue.Id == id) : null;
        GoCueText.Text = nextCue == null ? "No Next Cue" : nextCue.Number + "  " + nextCue.Title;
        UpdateSelectedCuePanel();
    }

    /// <summary>
    /// Refreshes timer text while any countdown or remaining-time entry exists. It then makes one
    /// extra pass after the last entry goes, so rows lose stale text, and after that returns early.
    /// </summary>
    private void RefreshRuntimeDisplays()
    {
        if (project == null) return;
        var requiresRuntimeTick = transportRemaining.Count > 0 || cueDeadlines.Count > 0 ||
            projectorActionRemaining.Count > 0 || transitionActionRemaining.Count > 0;
        if (!requiresRuntimeTick && !runtimeDisplaysActive) return;
        runtimeDisplaysActive = requiresRuntimeTick;
        foreach (var row in cueRows) ApplyTimer(row);
    }

    private void StartCountdown(TheaterCue cue)
    {
        // Only the first countdownTimer action counts. The deadline is stored as absolute UTC
        // time, so the display is recomputed from the clock on each tick.
        var action = cue.Actions?.FirstOrDefault(action => action.Kind == "countdownTimer");
        if (action == null || !TryParseCountdown(action.Value, out var seconds)) return;
        cueDeadlines[cue.Id] = DateTimeOffset.UtcNow.AddSeconds(seconds);
    }

    /// <summary>
    /// Builds a row's multi-line timer text from the countdown and from any projector, transition
    /// and transport times still running for its actions.
    /// </summary>
    private void ApplyTimer(CueRowViewModel row)
    {
        var countdown = row.Cue.Actions?.FirstOrDefault(action => action.Kind == "countdownTimer");
        var lines = new List<string>();
        if (countdown != null)
        {
            var hasDeadline = cueDeadlines.TryGetValue(row.Cue.Id, out var deadline);
            // Rounds up, so 61.2 s left shows as 62 s, "01:02". Without a deadline, the configured
            // value is shown, or -1 when it cannot be parsed, which renders as "—".
            var seconds = hasDeadline
                ? Math.Max(0, (int)Math.Ceiling((deadline - DateTimeOffset.UtcNow).TotalSeconds))
                : TryParseCountdown(countdown.Value, out var configured) ? configured : -1;
            // Two-digit minutes are enough because TryParseCountdown caps a countdown at 59:59.
            lines.Add(seconds >= 0 ? $"{seconds / 60:00}:{seconds % 60:00}" : "—");
            // A running countdown turns yellow at 10 minutes or less and red at 2 minutes or less.
            // An idle one stays white.
            row.TimerBrush = !hasDeadline ? System.Windows.Media.Brushes.White :
                seconds <= 120 ? System.Windows.Media.Brushes.Red :
                seconds <= 600 ? System.Windows.Media.Brushes.Yellow : System.Windows.Media.Brushes.White;
            // Once zero is reached the deadline is dropped, so the next pass shows the configured
            // value in white again.
            if (hasDeadline && seconds == 0) cueDeadlines.Remove(row.Cue.Id);
        }
        // Remaining times are in tenths. The projector slot is padded to three digits, so slot 2
        // shows as P002.
        foreach (var action in row.Cue.Actions?.Where(action => action.Kind == "projectorShutter") ?? [])
            if (projectorActionRemaining.TryGetValue(action.Id, out var remaining))
                lines.Add($"P{action.ProjectorSlot:000} {CueRowViewModel.FormatTenths(remaining)}");
        foreach (var action in row.Cue.Actions?.Where(action => action.Kind == "transitionTime") ?? [])
            if (transitionActionRemaining.TryGetValue(action.Id, out var remaining))
                lines.Add($"↔L{action.LayerIndex} {CueRowViewModel.FormatTenths(remaining)}");
        // Every action is checked against transportRemaining. sendOSC actions are labelled OSC and
        // all others Transport.
        foreach (var action in row.Cue.Actions ?? [])
            if (transportRemaining.TryGetValue(action.Id, out var remaining))
                lines.Add($"{(action.Kind == "sendOSC" ? "OSC" : "Transport")} L{action.LayerIndex} {CueRowViewModel.FormatTenths(remaining)}");
        row.TimerText = string.Join("\n", lines);
    }

    private void ScheduleDelayedTransitions(TheaterCue cue)
    {
        // Firing a cue again cancels its earlier delayed run, so the delays restart from this
        // call.
        if (delayedTransitionTasks.Remove(cue.Id, out var replaced))
        {
            replaced.Cancel();
            replaced.Dispose();
        }
        // Only transitionTime actions with a positive delay wait here.
        var actions = (cue.Actions ?? [])
            .Where(action => action.Kind == "transitionTime" && action.EffectiveDelayTenths > 0)
            .ToList();
        if (actions.Count == 0) return;
        var cancellation = new CancellationTokenSource();
        delayedTransitionTasks[cue.Id] = cancellation;
        // The task is not awaited. RunDelayedTransitionsAsync handles its own errors and cleanup.
        _ = RunDelayedTransitionsAsync(cue.Id, actions, cancellation);
    }

    /// <summary>
    /// Gives every action the same start time and counts each one down in parallel, polling every
    /// 100 ms. When an action's delay elapses, it is sent to the arena.
    /// </summary>
    private async Task RunDelayedTransitionsAsync(Guid cueID, IReadOnlyList<CueAction> actions, CancellationTokenSource cancellation)
    {
        var startedAt = DateTimeOffset.UtcNow;
        try
        {
            await Task.WhenAll(actions.Select(async action =>
            {
                // The delay is in tenths, so 25 tenths puts the deadline 2.5 s after startedAt.
                var deadline = startedAt.AddMilliseconds(action.EffectiveDelayTenths * 100.0);
                while (!cancellation.IsCancellationRequested)
                {
                    // Remaining tenths are rounded up. With 1550 ms left this gives 15.5, which
                    // rounds to 16.
                    var remaining = Math.Max(0, (int)Math.Ceiling((deadline - DateTimeOffset.UtcNow).TotalMilliseconds / 100));
                    if (remaining <= 0) break;
                    transitionActionRemaining[action.Id] = remaining;
                    RefreshRuntimeDisplays();
                    // Cancelling the token makes this delay throw OperationCanceledException,
                    // which ends every action and is swallowed below.
                    await Task.Delay(100, cancellation.Token);
                }
                transitionActionRemaining.Remove(action.Id);
                RefreshRuntimeDisplays();
                ConfigureArenaFromSettings();
                await arena.ExecuteArenaActionAsync(action, project?.Layers ?? [], cancellation.Token);
                StatusText.Text = $"Transition Time applied: L{action.LayerIndex} · {action.Value}s";
            }));
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { ShowError("Delayed Transition Time", ex); }
        finally
        {
            // Only the run that still owns its dictionary entry cleans up. A replaced run was
            // already cancelled and disposed by ScheduleDelayedTransitions and must not remove the
            // newer entry.
            if (delayedTransitionTasks.TryGetValue(cueID, out var active) && ReferenceEquals(active, cancellation))
            {
                foreach (var action in actions) transitionActionRemaining.Remove(action.Id);
                delayedTransitionTasks.Remove(cueID);
                cancellation.Dispose();
                RefreshRuntimeDisplays();
            }
        }
    }

    /// <summary>
    /// Accepts "mm:ss" with both parts from 0 to 59 and surrounding whitespace. " 05:30 " gives 330
    /// and "5:7" gives 307. "90:00" and "1:2:3" fail with seconds set to 0.
    /// </summary>
    private static bool TryParseCountdown(string value, out int seconds)
    {
        seconds = 0;
        var parts = value.Trim().Split(':');
        if (parts.Length != 2 || !int.TryParse(parts[0], out var minutes) ||
            !int.TryParse(parts[1], out var secondsPart) || minutes is < 0 or > 59 ||
            secondsPart is < 0 or > 59) return false;
        seconds = minutes * 60 + secondsPart;
        return true;
    }

    private void CueList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selection changes made by RefreshRows itself are ignored through suppressSelection.
        if (suppressSelection || project == null) return;
        if (CueList.SelectedItem is not CueRowViewModel row) return;
        // Runs while selectedCueID and editingCueID still name the previously selected cue.
        SaveCueEditor();
        selectedCueID = row.Cue.Id;
        editingCueID = row.Cue.Id;
        StatusText.Text = "Cue " + row.Cue.Number + " selected — use JUMP to fire it";
        UpdateSelectedCuePanel(row.Cue);
        RefreshRows();
    }

    private void UpdateSelectedCuePanel(TheaterCue? selectedCue = null)
    {
        // Shows the cue passed in, else the selected cue, else the playhead cue. If none is found,
        // the panel is left unchanged.
        var cue = selectedCue ?? FindCue(selectedCueID) ?? FindCue(project?.PlayheadCueID);
        if (cue == null) return;
        selectedCueID = cue.Id;
        editingCueID = cue.Id;
        ActionsEditor.Header = $"{UiText.Get("actions", settings.Language)} — {cue.Number}  {cue.Title}";
        // The flag is raised only around the programmatic text assignment. The finally clears it
        // even if a setter throws.
        updatingCueEditor = true;
        try { CueTitleBox.Text = cue.Title; CueTextBox.Text = cue.CueText; }
        finally { updatingCueEditor = false; }
        // For a skipped cue, the preview shows the next playable cue instead.
        StartPreviewLoading(cue.IsSkipped ? FindNextPreview(cue) : cue);
        RefreshActionEditor(cue);
        RefreshVisualCueImages(cue);
    }

    /// <summary>
    /// Unlike MovePlayheadAfter, the search includes the starting cue itself. An unknown cue
    /// searches from the top.
    /// </summary>
    private TheaterCue? FindNextPreview(TheaterCue from)
    {
        if (project == null) return null;
        var index = project.Cues.FindIndex(cue => cue.Id == from.Id);
        return project.Cues.Skip(Math.Max(index, 0)).FirstOrDefault(cue => cue.Enabled && !cue.IsSkipped);
    }

    private void StartPreviewLoading(TheaterCue? cue)
    {
        ConfigureArenaFromSettings();
        // The key changes whenever the arena address or any clip's id, layer, index or name
        // changes.
        var key = arena.Address + ":" + string.Join(";", cue?.Clips.Select(clip => $"{clip.Id}:{clip.LayerIndex}:{clip.ClipIndex}:{clip.Name}") ?? []);
        // && binds tighter than ||. A load that is still running, or that finished and returned
        // true, is reused only for the same cue object and key. A failed or false load is always
        // retried.
        if (previewLoading is { IsCompleted: false } || previewLoading?.IsCompletedSuccessfully == true && previewLoading.Result)
            if (ReferenceEquals(loadingPreviewCue, cue) && loadingPreviewKey == key) return;
        loadingPreviewCue = cue;
        loadingPreviewKey = key;
        previewLoading = null;
        // The previous load is cancelled before the shared previewClipModels collection is
        // cleared.
        previewCancellation?.Cancel();
        previewCancellation?.Dispose();
        previewCancellation = new CancellationTokenSource();
        previewClipModels.Clear();
        BlackPreview.Visibility = Visibility.Collapsed;
        if (cue == null || cue.Clips.Count == 0)
        {
            // A cue without clips shows the black preview with no status text. No cue at all shows
            // "No next Column".
            BlackPreview.Visibility = cue != null ? Visibility.Visible : Visibility.Collapsed;
            PreviewStatusText.Text = cue == null ? "No next Column" : "";
            return;
        }
        PreviewStatusText.Text = "Loading thumbnails…";
        previewLoading = LoadPreviewThumbnailsAsync(cue, previewCancellation.Token);
    }

    /// <summary>
    /// Fetches all clip thumbnails in parallel and decodes each one off the UI thread. Near-black
    /// images are dropped. Returns true only when no fetch or decode failed, and
    /// StartPreviewLoading uses that to decide whether to reuse the result.
    /// </summary>
    private async Task<bool> LoadPreviewThumbnailsAsync(TheaterCue cue, CancellationToken cancellationToken)
    {
        var tasks = cue.Clips.Select(async clip =>
        {
            try
            {
                var data = await arena.ThumbnailDataAsync(clip, cancellationToken);
                var image = await Task.Run(() =>
                {
                    var decoded = DecodeImage(data);
                    return decoded != null && !IsNearlyBlack(decoded) ? decoded : null;
                }, cancellationToken);
                return image == null
                    ? (null, false)
                    : (new PreviewClipViewModel { Label = $"L{clip.LayerIndex}: {clip.Name}", Image = image }, false);
            }
            catch (OperationCanceledException) { throw; }
            catch { return (null, true); }
        }).ToList();
        (PreviewClipViewModel? Model, bool Failed)[] results;
        try { results = await Task.WhenAll(tasks); }
        catch (OperationCanceledException) { return false; }
        // Checked again after the await, so a superseded load never adds models to the shared
        // collection.
        if (cancellationToken.IsCancellationRequested) return false;
        // Task.WhenAll keeps result order, so previews appear in clip order.
        foreach (var result in results.Where(result => result.Model != null)) previewClipModels.Add(result.Model!);
        var failures = results.Count(result => result.Failed);
        // Previews present clear the status. With none, a failure means "unavailable", and
        // otherwise every thumbnail was near-black.
        PreviewStatusText.Text = previewClipModels.Count > 0 ? "" :
            failures > 0 ? "Arena thumbnails are unavailable" : "Only black previews were ignored";
        return failures == 0;
    }
}
