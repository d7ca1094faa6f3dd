using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Theater.Windows.Models;
using Theater.Windows.Services;

namespace Theater.Windows;

/// <summary>
/// Transport strip for the live cue's clips under a viewer pane: one row per clip with reverse,
/// pause, play, restart and speed. Failures show in the strip and are never thrown, and keys typed
/// here fire no desk shortcut (MainWindow checks for this panel).
/// </summary>
public sealed class ClipPlaybackPanel : UserControl, IDisposable
{
    private static readonly Brush Gray = new SolidColorBrush(Color.FromRgb(174, 180, 186));
    private readonly ClipTransport transport;
    private readonly CancellationTokenSource lifetime = new();
    private readonly StackPanel rows = new();
    private readonly TextBlock status = new() { Foreground = Brushes.Orange, FontSize = 11, TextWrapping = TextWrapping.Wrap };
    private TheaterClip[] shown = [];

    public ClipPlaybackPanel(ClipTransport transport)
    {
        this.transport = transport;
        var root = new StackPanel { Margin = new Thickness(0, 4, 0, 0) };
        root.Children.Add(rows);
        root.Children.Add(status);
        Content = root;
        Visibility = Visibility.Collapsed;
    }

    public void Show(IReadOnlyList<TheaterClip> clips)
    {
        // The same clips keep their rows, so a speed being dragged is not reset by a refresh.
        if (clips.SequenceEqual(shown)) return;
        shown = [.. clips];
        rows.Children.Clear();
        status.Text = "";
        foreach (var clip in shown) rows.Children.Add(Row(clip));
        Visibility = shown.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    private DockPanel Row(TheaterClip clip)
    {
        var row = new DockPanel { Margin = new Thickness(0, 1, 0, 1) };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        buttons.Children.Add(TransportButton("◀", "Reverse", token => transport.PlaybackAsync(clip, "reverse", token)));
        buttons.Children.Add(TransportButton("❚❚", "Pause", token => transport.PlaybackAsync(clip, "pause", token)));
        buttons.Children.Add(TransportButton("▶", "Play", token => transport.PlaybackAsync(clip, "play", token)));
        buttons.Children.Add(TransportButton("⟲", "Restart", token => transport.RestartAsync(clip, token)));
        DockPanel.SetDock(buttons, Dock.Left);
        row.Children.Add(buttons);

        var speedText = new TextBlock { Text = "1.00×", Width = 40, Foreground = Gray, FontSize = 11, VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(speedText, Dock.Right);
        row.Children.Add(speedText);
        var speed = new Slider { Minimum = 0, Maximum = 2, Value = 1, Width = 80, SmallChange = 0.05, LargeChange = 0.25, VerticalAlignment = VerticalAlignment.Center, ToolTip = "Speed" };
        DockPanel.SetDock(speed, Dock.Right);
        row.Children.Add(speed);
        // While one speed write is in flight only the newest value waits, so dragging sends at
        // most one write at a time and always ends on the value the slider shows.
        double? pending = null;
        var sending = false;
        speed.ValueChanged += async (_, e) =>
        {
            speedText.Text = $"{e.NewValue:0.00}×";
            pending = e.NewValue;
            if (sending) return;
            sending = true;
            while (pending is { } value)
            {
                pending = null;
                await Run("Speed", token => transport.SpeedAsync(clip, value, token));
            }
            sending = false;
        };

        row.Children.Add(new TextBlock
        {
            Text = $"L{clip.LayerIndex} {clip.Name}",
            Foreground = Brushes.White,
            Margin = new Thickness(6, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        return row;
    }

    private Button TransportButton(string glyph, string tip, Func<CancellationToken, Task> call)
    {
        var button = new Button { Content = glyph, ToolTip = tip, MinWidth = 26, Padding = new Thickness(4, 0, 4, 0), Margin = new Thickness(0, 0, 2, 0) };
        button.Click += async (_, _) => await Run(tip, call);
        return button;
    }

    private async Task Run(string what, Func<CancellationToken, Task> call)
    {
        if (lifetime.IsCancellationRequested) return;
        try
        {
            await call(lifetime.Token);
            status.Text = "";
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        catch (Exception failure)
        {
            status.Text = $"{what}: {failure.Message}";
        }
    }

    public void Dispose() => lifetime.Cancel();
}
