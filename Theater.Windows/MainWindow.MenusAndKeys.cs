/*
 * Handles the main window's menus, language switching, score import and export, keyboard and MIDI
 * shortcuts, the projector button panel and the shutdown sequence. Keyboard presses go through
 * PreviewKeyDown and PreviewKeyUp, and MIDI targets are queued onto the dispatcher; both end up in
 * the same GoAsync, BackAsync, JumpAsync, StopAllAsync, MoveCueSelection or projector toggle
 * calls. The pendingModifierShortcut field links KeyDown, KeyUp and mouse-down so that a lone
 * modifier key fires its command only when it is released cleanly. Projector buttons are first
 * rebuilt from settings, then gated by access, then updated from device snapshots. Closing saves
 * or discards the work, then releases services under a watchdog thread.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.IO;
using System.Collections.Concurrent;
using System.Text.Json;
using Theater.Windows.Models;
using Theater.Windows.Services;
using Theater.Windows.ViewModels;

namespace Theater.Windows;

public partial class MainWindow : Window
{
    /// <summary>
    /// Records the shutter state for the slot and restyles its button. A DeviceIssue message
    /// replaces only the status text; the icon and background still follow the shutter. Any state
    /// other than Open or Closed falls back to the "?" icon and the neutral colour.
    /// </summary>
    private void ApplyProjectorSnapshot(ProjectorButtonViewModel item, ProjectorSnapshot snapshot)
    {
        projectorStates[item.Slot] = snapshot.Shutter;
        bool open = snapshot.Shutter == ProjectorShutterState.Open;
        item.Status = snapshot.DeviceIssue ?? (open ? "Open" : snapshot.Shutter == ProjectorShutterState.Closed ? "Closed" : "Unknown");
        item.Icon = open ? "◉" : snapshot.Shutter == ProjectorShutterState.Closed ? "⊘" : "?";
        item.Background = new SolidColorBrush(open ? Color.FromRgb(33, 145, 76) : snapshot.Shutter == ProjectorShutterState.Closed ? Color.FromRgb(181, 49, 49) : Color.FromRgb(70, 76, 82));
    }
    private void Midi_Click(object sender, RoutedEventArgs e)
    {
        new MidiSettingsWindow(midi, settings) { Owner = this }.ShowDialog();
    }

    private void Keyboard_Click(object sender, RoutedEventArgs e)
    {
        new KeyboardSettingsWindow(settings) { Owner = this }.ShowDialog();
        // The dialog may have changed the bindings, so the menu gesture labels are rebuilt after
        // it closes.
        RefreshKeyboardShortcutLabels();
    }

    private void Midi_TargetTriggered(string target)
    {
        // The work is queued onto the window's dispatcher, so every handler below runs on the UI
        // thread.
        Dispatcher.BeginInvoke(new Action(async () =>
        {
            if (target == MidiTargetIds.Go) await GoAsync();
            else if (target == MidiTargetIds.Back) await BackAsync();
            else if (target == MidiTargetIds.Jump) await JumpAsync();
            else if (target == MidiTargetIds.CueUp) MoveCueSelection(-1);
            else if (target == MidiTargetIds.CueDown) MoveCueSelection(1);
            else if (target.StartsWith("projector.", StringComparison.Ordinal) && int.TryParse(target["projector.".Length..], out var slot) && slot is >= 1 and <= 10)
                await ToggleProjectorAsync(slot);
        }));
    }
    /// <summary>
    /// Rebuilds the button list from settings for slots 1 to 8, in slot order. Each button starts
    /// with a "?" icon until ApplyProjectorSnapshot supplies a real shutter state.
    /// </summary>
    private void RefreshProjectorButtons()
    {
        projectorButtons.Clear();
        foreach (var item in settings.Projectors.Where(p => p.Slot is >= 1 and <= 8).OrderBy(item => item.Slot))
        {
            projectorButtons.Add(new ProjectorButtonViewModel
            {
                Slot = item.Slot,
                Name = item.ShortName,
                Icon = "?",
                Status = item.IsConfigured ? item.Host : "Not configured",
                Background = new SolidColorBrush(item.IsConfigured ? Color.FromRgb(70, 76, 82) : Color.FromRgb(42, 45, 48))
            });
        }

        // Access rules are applied after the rebuild, so new buttons don't stay enabled when use
        // is blocked.
        RefreshProjectorButtonsView();
    }

    /// <summary>
    /// Enables each button only when the projector service allows its slot. A disabled configured
    /// projector shows a lock with the blocked hint, and an unconfigured one shows a dash. If the
    /// service doesn't exist yet, the buttons keep the defaults set in RefreshProjectorButtons.
    /// </summary>
    private void RefreshProjectorButtonsView()
    {
        if (projectors == null) return;
        foreach (var item in projectorButtons)
        {
            item.IsEnabled = projectors.CanUse(item.Slot);
            item.Opacity = item.IsEnabled ? 1 : 0.45;
            item.ButtonIcon = item.IsEnabled ? item.Icon : (projectors.Get(item.Slot)?.IsConfigured == true ? "🔒" : "—");
            item.AccessHint = item.IsEnabled ? item.Status : (projectors.Get(item.Slot)?.IsConfigured == true
                ? "🔒 " + UiText.Get("demoProjectorBlocked", settings.Language)
                : UiText.Get("projectorNotConfigured", settings.Language));
        }
        // Forces the list to re-read the item properties changed above.
        ProjectorButtons.Items.Refresh();
    }

    private void Language_Click(object sender, RoutedEventArgs e)
    {
        // The menu item's Tag carries the language key; clicks from any other sender are ignored.
        if (sender is not MenuItem { Tag: string language }) return;
        settings.Language = language;
        // The choice is saved before the UI is relabelled, so it persists even if relabelling
        // fails.
        LocalSettingsService.Save(settings);
        ApplyLanguage();
        // ApplyLanguage leaves the licence menu header and status to RefreshLicense.
        RefreshLicense();
    }

    private void Instructions_Click(object sender, RoutedEventArgs e)
    {
        new InstructionsWindow(settings.Language) { Owner = this }.ShowDialog();
    }

    private void ApplyLanguage()
    {
        string T(string key) => UiText.Get(key, settings.Language);
        FileMenu.Header = T("file"); NewMenu.Header = T("new"); OpenMenu.Header = T("open"); SaveMenu.Header = T("save"); SaveAsMenu.Header = T("saveAs");
        ScoreMenu.Header = T("score"); ImportScoreMenu.Header = T("import"); ImportArenaNotesMenu.Header = T("importNotes"); ExportScoreMenu.Header = T("export"); ExitMenu.Header = T("exit");
        CompositionMenu.Header = T("composition"); SyncMenu.Header = T("sync"); ConnectionMenu.Header = T("connection");
        PlaybackMenu.Header = T("playback"); JumpMenu.Header = T("jump"); CueAboveMenu.Header = T("cueAbove"); CueBelowMenu.Header = T("cueBelow");
        SettingsMenu.Header = T("settings"); SettingsConnectionMenu.Header = T("connection"); ViewerMenu.Header = T("viewerSettings"); ProjectorsMenu.Header = T("projectors"); KeyboardMenu.Header = T("keyboardShortcuts"); LanguageMenu.Header = T("language"); HelpMenu.Header = T("help"); InstructionsMenu.Header = T("instructions"); AboutMenu.Header = T("about");
        // The actions editor header gets the cue number and title appended only when editingCueID
        // still resolves to a cue in the project. Otherwise it shows the bare label.
        CueEditor.Header = T("editor"); ActionsEditor.Header = T("actions") + (editingCueID is { } cueID && FindCue(cueID) is { } cue ? $" — {cue.Number}  {cue.Title}" : ""); MidiMenu.Header = T("midi");
        AddImageButton.Content = T("addImage"); AddActionButton.Content = T("apply");
        CueListLabel.Text = T("cues"); ProjectorPanelLabel.Text = "▣  " + T("projectorsPanel"); ProjectorHintText.Text = T("projectorHint"); PreviewLabel.Text = T("preview"); ProgramViewerLabel.Text = "▣  " + T("viewer");
        ViewerSettingsButton.ToolTip = T("viewerSettings"); ViewerCountLabel.Text = T("viewers"); ConnectionButton.Content = T("connection");
        WelcomeSubtitle.Text = T("subtitle"); WelcomeCreateButton.Content = T("create"); WelcomeOpenButton.Content = T("open"); WelcomeConnectionButton.Content = T("connection"); WelcomeInstructionsButton.Content = T("instructions");
        SyncButton.Content = "↻  " + T("sync"); SyncButton.ToolTip = T("sync"); JumpLabel.Text = T("jump");
        // Gesture labels come from the shortcut settings rather than the language table, so they
        // are refreshed separately at the end.
        RefreshKeyboardShortcutLabels();
    }

    private void RefreshKeyboardShortcutLabels()
    {
        GoMenu.InputGestureText = settings.KeyboardShortcut("go").DisplayLabel;
        BackMenu.InputGestureText = settings.KeyboardShortcut("back").DisplayLabel;
        JumpMenu.InputGestureText = settings.KeyboardShortcut("jump").DisplayLabel;
        CueAboveMenu.InputGestureText = settings.KeyboardShortcut("cue.up").DisplayLabel;
        CueBelowMenu.InputGestureText = settings.KeyboardShortcut("cue.down").DisplayLabel;
        StopAllMenu.InputGestureText = settings.KeyboardShortcut("stop.all").DisplayLabel;
    }

    private void About_Click(object sender, RoutedEventArgs e)
    {
        MessageBox.Show(this,
            "Theater for Windows 0.8.0\n\n" +
            "Copyright © 2026 Torbenia Brinoza All rights reserved.\n" +
            "norvevia@gmail.com\n\n" +
            "Independent software.\n" +
            "NDI® is a registered trademark of Vizrt NDI AB.",
            "About Theater", MessageBoxButton.OK, MessageBoxImage.Information);
    }
    private void ImportScore_Click(object sender, RoutedEventArgs e)
    {
        if (project == null) return;
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Text files|*.txt;*.text;*.md|All files|*.*" };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            var count = ScoreService.ImportFile(project, dialog.FileName);
            // A successful import marks the composition unsaved, rebuilds the cue rows and clears
            // the selected-cue panel. ShowError reports any failure from reading or parsing the
            // file.
            dirty = true; RefreshRows(); UpdateSelectedCuePanel(null); StatusText.Text = $"Score imported: {count} cues";
        }
        catch (Exception ex) { ShowError("Could not import score", ex); }
    }

    private void ImportArenaNotes_Click(object sender, RoutedEventArgs e)
    {
        if (project == null) return;
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Import Score from Arena Composition Notes",
            Filter = "Arena composition|*.avc|All files|*.*"
        };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            var count = ScoreService.ImportArenaNotes(project, dialog.FileName);
            dirty = true; RefreshRows(); UpdateSelectedCuePanel(null);
            StatusText.Text = $"Score imported from Arena Notes: {count} cues";
        }
        catch (Exception exception) { ShowError("Could not import score from Arena Notes", exception); }
    }

    private void ExportScore_Click(object sender, RoutedEventArgs e)
    {
        if (project == null) return;
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "Text file|*.txt",
            DefaultExt = ".txt",
            AddExtension = true,
            FileName = $"Score — {MakeSafeFileName(project.Title)}.txt"
        };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            File.WriteAllText(dialog.FileName, ScoreService.Export(project));
            StatusText.Text = "Score exported";
        }
        catch (Exception exception) { ShowError("Could not export score", exception); }
    }
    /// <summary>
    /// Runs one transport operation at a time: a call made while busy is dropped, not queued.
    /// Before awaiting, it disables Go, Back, Jump and Stop All. Whatever the outcome, busy is
    /// cleared, Stop All is re-enabled and RefreshLicense runs.
    /// </summary>
    private async Task RunBusyAsync(Func<Task> operation, string errorTitle = "Operation failed")
    {
        if (busy) return;
        busy = true; GoButton.IsEnabled = BackButton.IsEnabled = JumpButton.IsEnabled = StopAllButton.IsEnabled = false;
        try { await operation(); }
        catch (Exception ex) { ShowError(errorTitle, ex); }
        finally { busy = false; StopAllButton.IsEnabled = true; RefreshLicense(); }
    }

    private void ConfigureArenaFromSettings()
    {
        // Each value falls back to the global settings when there is no project or the project
        // leaves that value null. This lets a composition override the Arena address and port on
        // its own.
        arena.Configure(project?.ArenaAddress ?? settings.ArenaAddress, project?.ArenaOSCPort ?? settings.ArenaOSCPort);
        externalVideo.ConfigureViewerHost(project?.ArenaAddress ?? settings.ArenaAddress);
    }

    private TheaterCue? FindCue(Guid? id) => id is { } key ? project?.Cues.FirstOrDefault(cue => cue.Id == key) : null;
    /// <summary>
    /// The cue is chosen by precedence: the selected cue, then the cue being edited, then the
    /// playhead cue. It is null when none of these resolves to a cue in the project.
    /// </summary>
    private TheaterCue? SelectedCue() => FindCue(selectedCueID ?? editingCueID ?? project?.PlayheadCueID);

    /// <summary>
    /// Replaces every invalid file-name character with an underscore. For example, "Act 1/2"
    /// becomes "Act 1_2", and an empty or whitespace-only title becomes "Composition".
    /// </summary>
    private static string MakeSafeFileName(string value)
    {
        foreach (var character in Path.GetInvalidFileNameChars()) value = value.Replace(character, '_');
        return string.IsNullOrWhiteSpace(value) ? "Composition" : value;
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // While focus is inside a clip playback panel, every window shortcut is skipped, including
        // Ctrl+O and Ctrl+S, and any pending modifier shortcut is dropped.
        if (Keyboard.FocusedElement is DependencyObject focused && FindParent<ClipPlaybackPanel>(focused) != null)
        {
            pendingModifierShortcut = null;
            return;
        }

        bool textEntry = Keyboard.FocusedElement is TextBox or PasswordBox;
        var pressedModifier = KeyboardShortcutBinding.ModifierForKey(KeyboardShortcutBinding.NormalizeKey(e));
        // A lone modifier key only arms a shortcut here; it fires on KeyUp. The shortcut is armed
        // only when that modifier is the only one held and some command is bound to it. For
        // example, with Ctrl alone bound to go, pressing Ctrl arms it, while Ctrl+Shift arms
        // nothing.
        if (!textEntry && pressedModifier != ModifierKeys.None)
        {
            pendingModifierShortcut = Keyboard.Modifiers == pressedModifier && HasModifierShortcut(pressedModifier)
                ? pressedModifier
                : null;
            if (pendingModifierShortcut != null) e.Handled = true;
            return;
        }

        // Any non-modifier key disarms the pending modifier, so pressing Ctrl then S doesn't also
        // fire a Ctrl-only command.
        pendingModifierShortcut = null;

        // Stop All is tested first, so it wins over any other command bound to the same keys.
        // Auto-repeat is ignored so holding a key triggers it once.
        if (!textEntry && settings.KeyboardShortcut("stop.all").Matches(e) && !e.IsRepeat)
        {
            _ = StopAllAsync();
            e.Handled = true;
            return;
        }

        if (!textEntry && settings.KeyboardShortcut("go").Matches(e) && !e.IsRepeat)
        {
            _ = GoAsync();
            e.Handled = true;
            return;
        }
        if (!textEntry && settings.KeyboardShortcut("back").Matches(e) && !e.IsRepeat)
        {
            _ = BackAsync();
            e.Handled = true;
            return;
        }
        if (!textEntry && settings.KeyboardShortcut("jump").Matches(e) && !e.IsRepeat)
        {
            _ = JumpAsync();
            e.Handled = true;
            return;
        }
        // The cue navigation checks have no IsRepeat guard, so holding the key keeps moving the
        // selection.
        if (!textEntry && settings.KeyboardShortcut("cue.up").Matches(e))
        {
            MoveCueSelection(-1);
            e.Handled = true;
            return;
        }
        if (!textEntry && settings.KeyboardShortcut("cue.down").Matches(e))
        {
            MoveCueSelection(1);
            e.Handled = true;
            return;
        }

        // The fixed Ctrl+O and Ctrl+S shortcuts also work while a text box has focus, because they
        // don't test textEntry.
        if (e.KeyboardDevice.Modifiers.HasFlag(ModifierKeys.Control) && e.Key == Key.O) { Open_Click(sender, e); e.Handled = true; }
        else if (e.KeyboardDevice.Modifiers.HasFlag(ModifierKeys.Control) && e.Key == Key.S) { Save_Click(sender, e); e.Handled = true; }
    }

    private void Window_PreviewKeyUp(object sender, KeyEventArgs e)
    {
        if (Keyboard.FocusedElement is TextBox or PasswordBox ||
            Keyboard.FocusedElement is DependencyObject focused && FindParent<ClipPlaybackPanel>(focused) != null)
        {
            pendingModifierShortcut = null;
            return;
        }

        var modifier = KeyboardShortcutBinding.ModifierForKey(KeyboardShortcutBinding.NormalizeKey(e));
        // The command fires only when the released key is the same modifier that KeyDown armed and
        // no other key or click came in between.
        bool fired = modifier != ModifierKeys.None &&
            pendingModifierShortcut == modifier &&
            FireModifierShortcut(modifier);
        pendingModifierShortcut = null;
        if (fired) e.Handled = true;
    }

    private bool HasModifierShortcut(ModifierKeys modifier) => KeyboardCommandIds.All.Any(target =>
        settings.KeyboardShortcut(target).ModifierOnly == (int)modifier);

    private bool FireModifierShortcut(ModifierKeys modifier)
    {
        // When several commands share the same modifier, the first one in KeyboardCommandIds.All
        // order wins. If none matches, FirstOrDefault yields null, the default case runs and no
        // command fires.
        switch (KeyboardCommandIds.All.FirstOrDefault(item => settings.KeyboardShortcut(item).ModifierOnly == (int)modifier))
        {
            case "stop.all": _ = StopAllAsync(); return true;
            case "go": _ = GoAsync(); return true;
            case "back": _ = BackAsync(); return true;
            case "jump": _ = JumpAsync(); return true;
            case "cue.up": MoveCueSelection(-1); return true;
            case "cue.down": MoveCueSelection(1); return true;
            default: return false;
        }
    }

    private void Window_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        pendingModifierShortcut = null;
        if (e.OriginalSource is not DependencyObject source) return;
        // Clicking outside a text box that has focus moves focus back to the window, so the
        // command shortcuts that text entry suppresses work again.
        if (FindParent<TextBox>(source) == null && Keyboard.FocusedElement is TextBox)
        {
            Keyboard.ClearFocus();
            Focus();
        }
    }

    private bool ConfirmDiscardChanges()
    {
        // Edits still open in the cue editor are committed first, so they count toward dirty.
        SaveCueEditor();
        if (!dirty) return true;
        var answer = MessageBox.Show(this, "Save changes to the current composition?", "Theater", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        if (answer == MessageBoxResult.Cancel) return false;
        // Cancel aborts, No discards, and Yes continues only if the save succeeds.
        return answer != MessageBoxResult.Yes || SaveSynchronously();
    }

    private bool SaveSynchronously()
    {
        // Authorisation is checked before the project null check, so a refused save returns false
        // even when there is no project.
        if (!AuthorizeSave()) return false;
        var destination = projectPath;
        if (project == null) return true;
        if (string.IsNullOrWhiteSpace(destination))
        {
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Save Theater Composition",
                Filter = "Theater Composition (*.rtheater)|*.rtheater",
                DefaultExt = ".rtheater",
                AddExtension = true,
                InitialDirectory = ProjectFileService.DefaultDirectory,
                FileName = MakeSafeFileName(project.Title) + ".rtheater"
            };
            if (dialog.ShowDialog(this) != true) return false;
            destination = dialog.FileName;
        }
        try
        {
            // The async save runs on the thread pool and the UI thread blocks on it. This lets a
            // synchronous caller such as Closing wait for the file to be written.
            Task.Run(() => ProjectFileService.SaveAsync(project, destination, Licensing.Access)).GetAwaiter().GetResult();
            projectPath = destination; dirty = false; return true;
        }
        catch (Exception ex) { ShowError("Could not save the composition", ex); return false; }
    }

    private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        // After shutdown has begun, further Closing events pass straight through, so the cleanup
        // below runs once.
        if (shuttingDown) return;
        SaveCueEditor();
        if (!ConfirmDiscardChanges()) e.Cancel = true;
        if (!e.Cancel)
        {
            shuttingDown = true;
            transportLifetime.Cancel();
            cueActionScheduler.Dispose();
            clipTransport.Dispose();
            videoMute.Dispose();
            cueThumbnailLifetime.Cancel();
            foreach (var pane in viewerPaneModels)
                (pane.PlaybackPanel as IDisposable)?.Dispose();

            DiagnosticLog.Write("Shutdown started");
            // The watchdog ends the process with exit code 1 if cleanup hasn't signalled within 15
            // seconds. Because it is a background thread, it doesn't keep the process alive after
            // a normal exit.
            var cleanupCompleted = new ManualResetEventSlim(false);
            var watchdog = new Thread(() =>
            {
                if (cleanupCompleted.Wait(TimeSpan.FromSeconds(15))) return;
                DiagnosticLog.Write("ERROR: shutdown cleanup exceeded 15 seconds; emergency termination (exit 1)");
                TerminateProcess(GetCurrentProcess(), 1);
            })
            { IsBackground = true, Name = "Theater shutdown watchdog" };
            watchdog.Start();
            DiagnosticLog.Write("Shutdown stopping feedback and video receivers");
            arena.StopFeedback();
            externalVideo.RequestStop();
            previewCancellation?.Cancel();
            // Pending delayed transitions are cancelled and forgotten, so none can fire during
            // teardown.
            foreach (var source in delayedTransitionTasks.Values) source.Cancel();
            delayedTransitionTasks.Clear();
            displayTimer.Stop(); captureTimer.Stop(); projectorStatusTimer.Stop(); performanceTimer.Stop();
            midi.TargetTriggered -= Midi_TargetTriggered; midi.Dispose(); projectors.Dispose(); desktopCapture.Dispose();
            DiagnosticLog.Write("Shutdown disposing native video receivers");
            externalVideo.Dispose(); systemPerformance.Dispose();
            DiagnosticLog.Write("Shutdown disposing Arena client");
            arena.Dispose();
            // When native receivers are still outstanding, the event is never set, so the watchdog
            // stays armed. The application exit code is also forced to 1.
            if (externalVideo.ShutdownIncomplete)
            {
                DiagnosticLog.Write("ERROR: shutdown returned with native receivers outstanding; watchdog remains armed");
                Application.Current.Exit += (_, args) => args.ApplicationExitCode = 1;
            }
            else
            {
                DiagnosticLog.Write("Shutdown cleanup completed; returning to WPF");
                cleanupCompleted.Set();
            }
        }
    }

    private void Exit_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Each error is logged with its exception, shown in the status bar and shown in a modal box
    /// owned by this window.
    /// </summary>
    private void ShowError(string title, Exception error)
    {
        DiagnosticLog.Write(title, error);
        StatusText.Text = error.Message;
        MessageBox.Show(this, error.Message, title, MessageBoxButton.OK, MessageBoxImage.Error);
    }
}
