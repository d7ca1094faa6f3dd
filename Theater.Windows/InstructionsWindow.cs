using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Theater.Windows.Services;

namespace Theater.Windows;

/// <summary>Code-only help dialog: short operating instructions as plain scrollable text.</summary>
public sealed class InstructionsWindow : Window
{
    // English only; the licence paragraph is appended in the chosen language from UiText.
    private const string Body = """
        CREATE
        Start Resolume Arena with its web server enabled, set its address and OSC port in Settings → Arena Connection, then choose File → New from Arena. Every Arena column becomes one cue, with its layers and clips. Synchronize with Arena picks up later changes; File → Open and Save keep compositions as .rtheater files.

        RUN THE SHOW
        GO fires the cue at the playhead and moves the playhead to the next cue. JUMP fires the selected cue. BACK fires the cue before the one that is live. STOP ALL cancels every pending delayed action and countdown and disconnects all clips in Arena. A column fired in Arena itself also moves the playhead.

        CUES AND ACTIONS
        Select a cue to edit its title and text and to add visual cue images. Under Actions add: transition time (seconds for a layer), send OSC ("/address arg …"), projector shutter (Open or Closed for a projector slot), countdown timer (mm:ss), skip cue, clip playback (play, pause, reverse) and clip transport (a position in seconds). Each action but the countdown timer and skip cue may wait a delay in seconds; delayed actions count down in the cue rows.

        PROJECTORS
        Settings → Projectors sets each slot's name, address, PJLink port and password; Test checks the connection. The buttons in the projector panel open or close the shutter (green open, red closed) and show the polled state.

        MIDI
        Settings → MIDI lists the inputs. Click Learn beside a command, then press a note or control-change button on the controller; Clear removes the mapping.

        KEYBOARD
        Settings → Keyboard Shortcuts: click Assign and press a key or chord. To use a modifier on its own, press and release it. Defaults: Space GO, Backspace BACK, Enter JUMP, Esc STOP ALL, ↑/↓ select cue. Shortcuts are ignored while typing in a text box.

        VIEWERS
        The viewer panes show live output: choose how many panes and, per pane, a local display, a display served by the Viewer Host on the media-server PC (port 9090) or an NDI source. The clip panel under a pane controls the live cue's clips.

        LICENCE
        """;

    public InstructionsWindow(string language)
    {
        Title = UiText.Get("instructions", language);
        Width = 720;
        Height = 640;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        Background = new SolidColorBrush(Color.FromRgb(17, 19, 21));
        var close = new Button
        {
            Content = UiText.Get("close", language),
            MinWidth = 90,
            Height = 32,
            IsDefault = true,
            IsCancel = true,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 12, 0, 0)
        };
        DockPanel.SetDock(close, Dock.Bottom);
        var root = new DockPanel { Margin = new Thickness(20) };
        root.Children.Add(close);
        root.Children.Add(new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = new TextBlock
            {
                Text = Body + Environment.NewLine + UiText.Get("licenseInstructions", language) + Environment.NewLine +
                    UiText.Get("demoRestrictions", language),
                TextWrapping = TextWrapping.Wrap,
                FontSize = 13,
                LineHeight = 20,
                Foreground = new SolidColorBrush(Color.FromRgb(214, 218, 222))
            }
        });
        Content = root;
    }
}
