using System.Text.Json;
using System.Windows.Input;
using Theater.Windows.Models;

namespace Theater.Windows.Services;

/// <summary>Per-user desk settings, kept apart from the composition so they survive project changes.</summary>
public sealed class LocalSettings
{
    public string Language { get; set; } = "en";

    public string ArenaAddress { get; set; } = "http://127.0.0.1:8080";

    public int ArenaOSCPort { get; set; } = 7000;

    public double CueTitleFontSize { get; set; } = 16;

    public double CueHintFontSize { get; set; } = 12;

    public List<ProjectorConfiguration> Projectors { get; set; } = [];

    public List<MidiMapping> MidiMappings { get; set; } = [];

    /// <summary>Only changed shortcuts are stored; a cleared one is stored as an empty binding so
    /// the default does not come back.</summary>
    public Dictionary<string, KeyboardShortcutBinding> KeyboardShortcuts { get; set; } = [];

    public KeyboardShortcutBinding KeyboardShortcut(string target) =>
        KeyboardShortcuts.TryGetValue(target, out var binding) && binding is not null ? binding : new()
        {
            Key = (int)(target switch
            {
                "stop.all" => Key.Escape,
                "go" => Key.Space,
                "back" => Key.Back,
                "jump" => Key.Enter,
                "cue.up" => Key.Up,
                "cue.down" => Key.Down,
                _ => Key.None
            })
        };
}

public static class LocalSettingsService
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Theater", "settings.json");

    /// <summary>Never throws: a missing or damaged file starts the desk with defaults rather than
    /// keeping it from opening.</summary>
    public static LocalSettings Load()
    {
        LocalSettings? settings = null;
        try
        {
            if (File.Exists(FilePath))
                settings = JsonSerializer.Deserialize<LocalSettings>(File.ReadAllText(FilePath), Options);
        }
        catch (Exception ex)
        {
            DiagnosticLog.Write("Settings unreadable; using defaults", ex);
        }
        settings ??= new LocalSettings();
        settings.Language ??= "en";
        settings.ArenaAddress ??= "http://127.0.0.1:8080";
        settings.MidiMappings = (settings.MidiMappings ?? []).Where(item => item is not null).ToList();
        settings.KeyboardShortcuts ??= [];
        // Exactly slots 1..10, each once: the MIDI dialog and the projector panel look slots up by number.
        var stored = (settings.Projectors ?? []).Where(item => item is not null).ToList();
        settings.Projectors = Enumerable.Range(1, 10)
            .Select(slot => stored.FirstOrDefault(item => item.Slot == slot) ?? new ProjectorConfiguration { Slot = slot })
            .ToList();
        return settings;
    }

    /// <summary>Writes beside the file and moves it over, so a crash mid-write cannot leave a
    /// truncated settings file. Never throws: menus save on the fly, and a file that cannot be
    /// written must not end the show, so the failure is logged.</summary>
    public static void Save(LocalSettings settings)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            var temporary = FilePath + ".tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(settings, Options));
            File.Move(temporary, FilePath, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            DiagnosticLog.Write("Settings could not be saved", ex);
        }
    }
}
