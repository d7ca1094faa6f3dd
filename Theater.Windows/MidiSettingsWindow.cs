/*
 * A settings dialog for assigning MIDI Note On or Control Change messages to cue commands and to
 * the ten projector slots. The constructor builds the whole layout in code: a header with a
 * refresh button, a status area, a scrolling list of command rows and a footer that shows the last
 * received message. The window subscribes to the manager's StateChanged event and rebuilds every
 * row from the manager's current state whenever the event fires. Each row's Learn and Clear
 * buttons call straight back into the shared MidiManager, so all mapping state lives there and not
 * in this window.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Theater.Windows.Models;
using Theater.Windows.Services;

namespace Theater.Windows;

public sealed class MidiSettingsWindow : Window
{
    /// <summary>
    /// Shared with the rest of the app; this window only reads its state and forwards Learn, Clear
    /// and Refresh requests to it.
    /// </summary>
    private readonly MidiManager _midi;
    private readonly LocalSettings _settings;
    /// <summary>
    /// Container for the command rows; RefreshView empties and refills it on every refresh.
    /// </summary>
    private readonly StackPanel _rows = new();
    private readonly TextBlock _status = new();
    private readonly TextBlock _devices = new();
    private readonly TextBlock _lastMessage = new();

    public MidiSettingsWindow(MidiManager midi, LocalSettings settings)
    {
        _midi = midi;
        _settings = settings;
        Title = "MIDI Control";
        Width = 820;
        Height = 690;
        MinWidth = 680;
        MinHeight = 520;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        Background = new SolidColorBrush(Color.FromRgb(17, 19, 21));

        var root = new Grid { Margin = new Thickness(20) };
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // The third row takes the remaining height, so only the command list grows or shrinks when
        // the window is resized.
        root.RowDefinitions.Add(new RowDefinition());
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var header = new Grid();
        header.ColumnDefinitions.Add(new ColumnDefinition());
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var titles = new StackPanel();
        titles.Children.Add(Text("MIDI Control", 19, FontWeights.Bold, Brushes.White));
        titles.Children.Add(Text(
            "Click Learn beside a command, then press a Note On or Control Change button.",
            12, FontWeights.Normal, Gray));
        header.Children.Add(titles);

        var refresh = new Button { Content = "Refresh Inputs", MinWidth = 125, Height = 34 };
        refresh.Click += (_, _) => _midi.RefreshInputs();
        Grid.SetColumn(refresh, 1);
        header.Children.Add(refresh);
        root.Children.Add(header);

        var status = new StackPanel { Margin = new Thickness(0, 12, 0, 10) };
        status.Children.Add(_status);
        status.Children.Add(_devices);
        Grid.SetRow(status, 1);
        root.Children.Add(status);

        var scroller = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = _rows
        };
        Grid.SetRow(scroller, 2);
        root.Children.Add(scroller);

        var footer = new Grid { Margin = new Thickness(0, 10, 0, 0) };
        footer.ColumnDefinitions.Add(new ColumnDefinition());
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _lastMessage.Foreground = Gray;
        _lastMessage.FontFamily = new FontFamily("Consolas");
        _lastMessage.VerticalAlignment = VerticalAlignment.Center;
        footer.Children.Add(_lastMessage);
        var close = new Button
        {
            Content = "Close",
            IsDefault = true,
            IsCancel = true,
            MinWidth = 90
        };
        Grid.SetColumn(close, 1);
        footer.Children.Add(close);
        Grid.SetRow(footer, 3);
        root.Children.Add(footer);
        Content = root;

        // The handler is removed on Closed so that the long-lived manager does not keep calling
        // into a window that has already closed.
        _midi.StateChanged += Midi_StateChanged;
        Closed += (_, _) => _midi.StateChanged -= Midi_StateChanged;
        RefreshView();
    }

    /// <summary>
    /// StateChanged may be raised off the UI thread, for example from a MIDI input callback, and
    /// WPF controls can only be touched on their owning thread.
    /// </summary>
    private void Midi_StateChanged()
    {
        if (!Dispatcher.CheckAccess())
        {
            // The refresh is queued asynchronously rather than run with Invoke, so the thread that
            // raised the event is not blocked waiting for the UI.
            Dispatcher.BeginInvoke(RefreshView);
            return;
        }
        RefreshView();
    }

    private void RefreshView()
    {
        _status.Text = _midi.Status;
        // The status turns green when at least one input device is present and orange when none
        // is.
        _status.Foreground = _midi.Devices.Count > 0 ? Green : Brushes.Orange;
        _devices.Text = _midi.Devices.Count == 0
            ? ""
            : string.Join("  ·  ", _midi.Devices.Select(device => device.Name));
        _devices.Foreground = Gray;
        _lastMessage.Text = _midi.LastMessage;
        // Every row is rebuilt from scratch, so the learning highlight and the mapping labels
        // always match the manager after any change.
        _rows.Children.Clear();

        AddRow(MidiTargetIds.Go, "GO", true);
        AddRow(MidiTargetIds.Back, "BACK", true);
        AddRow(MidiTargetIds.Jump, "JUMP", true);
        AddRow(MidiTargetIds.CueUp, "Select Cue Above", true);
        AddRow(MidiTargetIds.CueDown, "Select Cue Below", true);
        // Slots run from 1 to 10 inclusive, giving ten projector rows after the five cue commands.
        for (var slot = 1; slot <= 10; slot++)
        {
            // First throws if no projector in the settings has this slot, so the settings must
            // contain an entry for every slot from 1 to 10.
            var projector = _settings.Projectors.First(item => item.Slot == slot);
            AddRow(MidiTargetIds.Projector(slot),
                $"Projector {slot:00} · {projector.ShortName}", false);
        }
    }

    private void AddRow(string target, string label, bool emphasized)
    {
        var mapping = _midi.Mapping(target);
        // Only the one row whose target equals the manager's LearningTarget is drawn in the amber
        // listening colour and labelled "Listening…".
        var isLearning = _midi.LearningTarget == target;
        var row = new Grid
        {
            Background = new SolidColorBrush(isLearning
                ? Color.FromRgb(70, 52, 24)
                : Color.FromRgb(27, 30, 33)),
            Margin = new Thickness(0, 3, 0, 3)
        };
        // The fixed widths for the label, Learn and Clear columns keep the buttons lined up across
        // rows, and the binding text fills whatever width is left.
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(175) });
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(112) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(74) });

        var title = Text(label, 13,
            emphasized ? FontWeights.Bold : FontWeights.Normal, Brushes.White);
        title.Margin = new Thickness(10, 9, 5, 9);
        row.Children.Add(title);

        // When nothing is mapped, gray proportional text is shown. A mapped label is shown in
        // white monospace and is trimmed with an ellipsis when it is too long.
        var binding = Text(mapping?.Label ?? "Not assigned", 12, FontWeights.Normal,
            mapping is null ? Gray : Brushes.White);
        binding.FontFamily = mapping is null ? new FontFamily("Segoe UI") : new FontFamily("Consolas");
        binding.TextTrimming = TextTrimming.CharacterEllipsis;
        binding.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(binding, 1);
        row.Children.Add(binding);

        var learn = new Button { Content = isLearning ? "Listening…" : "Learn", Margin = new Thickness(4) };
        learn.Click += (_, _) => _midi.ToggleLearning(target);
        Grid.SetColumn(learn, 2);
        row.Children.Add(learn);

        // Clear is disabled when there is no mapping, so it can only be pressed for a target that
        // has something to remove.
        var clear = new Button { Content = "Clear", IsEnabled = mapping is not null, Margin = new Thickness(4) };
        clear.Click += (_, _) => _midi.Clear(target);
        Grid.SetColumn(clear, 3);
        row.Children.Add(clear);

        _rows.Children.Add(row);
    }

    /// <summary>
    /// Wrapping is on by default, so the long subtitle breaks across lines instead of being
    /// clipped.
    /// </summary>
    private static TextBlock Text(string value, double size, FontWeight weight, Brush foreground)
        => new()
        {
            Text = value,
            FontSize = size,
            FontWeight = weight,
            Foreground = foreground,
            TextWrapping = TextWrapping.Wrap
        };

    private static readonly Brush Gray = new SolidColorBrush(Color.FromRgb(174, 180, 186));
    private static readonly Brush Green = new SolidColorBrush(Color.FromRgb(70, 210, 116));
}
