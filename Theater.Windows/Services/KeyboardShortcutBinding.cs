using System.Text.Json.Serialization;
using System.Windows.Input;
using InputKey = System.Windows.Input.Key;

namespace Theater.Windows.Services;

/// <summary>One configurable shortcut: a key with the modifiers held, or a lone modifier that fires
/// on release. Stored as plain ints so the settings file stays readable and WPF-version proof.</summary>
public sealed class KeyboardShortcutBinding
{
    public int Key { get; set; }

    public int Modifiers { get; set; }

    public int ModifierOnly { get; set; }

    [JsonIgnore]
    public string DisplayLabel => ModifierOnly != 0
        ? ModifierLabel((ModifierKeys)ModifierOnly)
        : Key == 0 ? "" : string.Join("+", new[] { ModifierLabel((ModifierKeys)Modifiers), KeyLabel((InputKey)Key) }.Where(part => part != ""));

    /// <summary>A modifier-only binding fires on key-up in MainWindow, so it never matches a key-down.</summary>
    public bool Matches(KeyEventArgs e) =>
        ModifierOnly == 0 && Key != 0 &&
        NormalizeKey(e) == (InputKey)Key &&
        e.KeyboardDevice.Modifiers == (ModifierKeys)Modifiers;

    /// <summary>Alt combinations arrive as Key.System and IME / dead-key input as placeholders; the
    /// real key sits in a side property.</summary>
    public static InputKey NormalizeKey(KeyEventArgs e) => e.Key switch
    {
        InputKey.System => e.SystemKey,
        InputKey.ImeProcessed => e.ImeProcessedKey,
        InputKey.DeadCharProcessed => e.DeadCharProcessedKey,
        _ => e.Key
    };

    public static ModifierKeys ModifierForKey(InputKey key) => key switch
    {
        InputKey.LeftCtrl or InputKey.RightCtrl => ModifierKeys.Control,
        InputKey.LeftShift or InputKey.RightShift => ModifierKeys.Shift,
        InputKey.LeftAlt or InputKey.RightAlt => ModifierKeys.Alt,
        InputKey.LWin or InputKey.RWin => ModifierKeys.Windows,
        _ => ModifierKeys.None
    };

    private static string ModifierLabel(ModifierKeys modifiers) => string.Join("+",
        new[] { (ModifierKeys.Control, "Ctrl"), (ModifierKeys.Shift, "Shift"), (ModifierKeys.Alt, "Alt"), (ModifierKeys.Windows, "Win") }
            .Where(item => modifiers.HasFlag(item.Item1)).Select(item => item.Item2));

    // Enter and Return share one value, and digit keys are named D0..D9: spell them as users do.
    private static string KeyLabel(InputKey key) => key switch
    {
        InputKey.Back => "Backspace",
        InputKey.Return => "Enter",
        InputKey.Escape => "Esc",
        InputKey.Prior => "PageUp",
        InputKey.Next => "PageDown",
        >= InputKey.D0 and <= InputKey.D9 => (key - InputKey.D0).ToString(),
        _ => key.ToString()
    };
}

public static class KeyboardCommandIds
{
    /// <summary>Order matters: MainWindow gives the first command the win when bindings overlap.</summary>
    public static IReadOnlyList<string> All { get; } = ["stop.all", "go", "back", "jump", "cue.up", "cue.down"];
}
