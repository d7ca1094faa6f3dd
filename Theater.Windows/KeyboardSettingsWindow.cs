using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Theater.Windows.Services;

namespace Theater.Windows;

/// <summary>
/// Code-only dialog that records a key, a chord or a lone modifier for each keyboard command. The
/// settings are edited in place and saved when the dialog closes.
/// </summary>
public sealed class KeyboardSettingsWindow : Window
{
    private readonly LocalSettings settings;
    private readonly StackPanel rows = new();
    private readonly TextBlock hint = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 10) };
    private string? recording;
    private ModifierKeys pendingModifier;

    public KeyboardSettingsWindow(LocalSettings settings)
    {
        this.settings = settings;
        Title = T("keyboardShortcuts").TrimEnd('…');
        Width = 620;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        ResizeMode = ResizeMode.NoResize;
        Background = new SolidColorBrush(Color.FromRgb(17, 19, 21));

        var root = new StackPanel { Margin = new Thickness(20) };
        root.Children.Add(Text(Title, 19, FontWeights.Bold, Brushes.White));
        root.Children.Add(hint);
        root.Children.Add(rows);

        var footer = new DockPanel { Margin = new Thickness(0, 12, 0, 0), LastChildFill = false };
        var restore = new Button { Content = T("restoreDefaults"), MinWidth = 140, Height = 32 };
        restore.Click += (_, _) =>
        {
            settings.KeyboardShortcuts.Clear();
            recording = null;
            Refresh(T("keyboardRecorderHint"));
        };
        footer.Children.Add(restore);
        // Escape and Enter close the dialog, except while recording: the key handlers below mark
        // those keys handled so they can be assigned.
        var close = new Button { Content = T("close"), MinWidth = 90, Height = 32, IsDefault = true, IsCancel = true };
        DockPanel.SetDock(close, Dock.Right);
        footer.Children.Add(close);
        root.Children.Add(footer);
        Content = root;

        PreviewKeyDown += Window_PreviewKeyDown;
        PreviewKeyUp += Window_PreviewKeyUp;
        Deactivated += (_, _) => { recording = null; Refresh(T("keyboardRecorderHint")); };
        Closing += (_, _) => LocalSettingsService.Save(settings);
        Refresh(T("keyboardRecorderHint"));
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (recording is null) return;
        e.Handled = true;
        var key = KeyboardShortcutBinding.NormalizeKey(e);
        var modifier = KeyboardShortcutBinding.ModifierForKey(key);
        if (modifier != ModifierKeys.None)
        {
            // Armed only while this is the sole modifier held, so Ctrl+Shift does not assign Shift.
            pendingModifier = e.KeyboardDevice.Modifiers == modifier ? modifier : ModifierKeys.None;
            hint.Text = T("releaseModifier");
            return;
        }
        Assign(new KeyboardShortcutBinding { Key = (int)key, Modifiers = (int)e.KeyboardDevice.Modifiers });
    }

    private void Window_PreviewKeyUp(object sender, KeyEventArgs e)
    {
        if (recording is null) return;
        e.Handled = true;
        var modifier = KeyboardShortcutBinding.ModifierForKey(KeyboardShortcutBinding.NormalizeKey(e));
        if (modifier != ModifierKeys.None && modifier == pendingModifier)
            Assign(new KeyboardShortcutBinding { ModifierOnly = (int)modifier });
    }

    private void Assign(KeyboardShortcutBinding binding)
    {
        var target = recording!;
        recording = null;
        // One shortcut drives one command: whoever held it before loses it.
        var duplicates = KeyboardCommandIds.All.Where(other => other != target && Same(settings.KeyboardShortcut(other), binding)).ToList();
        foreach (var other in duplicates) settings.KeyboardShortcuts[other] = new KeyboardShortcutBinding();
        settings.KeyboardShortcuts[target] = binding;
        Refresh(duplicates.Count > 0 ? T("keyboardDuplicateHint") : T("keyboardRecorderHint"));
    }

    private static bool Same(KeyboardShortcutBinding a, KeyboardShortcutBinding b) =>
        a.Key == b.Key && a.Modifiers == b.Modifiers && a.ModifierOnly == b.ModifierOnly;

    private void Refresh(string message)
    {
        hint.Text = recording is null ? message : T("pressAnyKey");
        hint.Foreground = Gray;
        rows.Children.Clear();
        foreach (var target in KeyboardCommandIds.All)
        {
            var isRecording = recording == target;
            var row = new Grid
            {
                Background = new SolidColorBrush(isRecording ? Color.FromRgb(70, 52, 24) : Color.FromRgb(27, 30, 33)),
                Margin = new Thickness(0, 3, 0, 3)
            };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(190) });
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) });

            var title = Text(Label(target), 13, FontWeights.Bold, Brushes.White);
            title.Margin = new Thickness(10, 9, 5, 9);
            row.Children.Add(title);

            var label = settings.KeyboardShortcut(target).DisplayLabel;
            var shortcut = Text(label == "" ? "—" : label, 13, FontWeights.Normal, label == "" ? Gray : Brushes.White);
            shortcut.FontFamily = new FontFamily("Consolas");
            shortcut.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(shortcut, 1);
            row.Children.Add(shortcut);

            // The same button starts recording and, labelled Cancel, stops it.
            var assign = new Button { Content = T(isRecording ? "cancel" : "assign"), Margin = new Thickness(4), Focusable = false };
            assign.Click += (_, _) =>
            {
                recording = isRecording ? null : target;
                pendingModifier = ModifierKeys.None;
                Refresh(T("keyboardRecorderHint"));
            };
            Grid.SetColumn(assign, 2);
            row.Children.Add(assign);

            var clear = new Button { Content = T("clear"), Margin = new Thickness(4), IsEnabled = label != "", Focusable = false };
            clear.Click += (_, _) =>
            {
                settings.KeyboardShortcuts[target] = new KeyboardShortcutBinding();
                recording = null;
                Refresh(T("keyboardRecorderHint"));
            };
            Grid.SetColumn(clear, 3);
            row.Children.Add(clear);
            rows.Children.Add(row);
        }
    }

    private string Label(string target) => target switch
    {
        "stop.all" => "STOP ALL",
        "go" => "GO",
        "back" => "BACK",
        "jump" => T("jump"),
        "cue.up" => T("cueAbove"),
        "cue.down" => T("cueBelow"),
        _ => target
    };

    private string T(string key) => UiText.Get(key, settings.Language);

    private static TextBlock Text(string value, double size, FontWeight weight, Brush foreground) => new()
    {
        Text = value,
        FontSize = size,
        FontWeight = weight,
        Foreground = foreground,
        TextWrapping = TextWrapping.Wrap
    };

    private static readonly Brush Gray = new SolidColorBrush(Color.FromRgb(174, 180, 186));
}
