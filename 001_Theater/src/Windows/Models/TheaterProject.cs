using System.Text.Json;
using System.Text.Json.Serialization;

using Theater.Windows.Models;

namespace Theater.Windows.Models;

/// <summary>
/// Root of a saved show. FormatVersion starts at CurrentFormatVersion for a new project. A value
/// read from a file replaces it, so a loaded show keeps the version it was written with.
/// </summary>
public sealed class TheaterProject
{
    public int FormatVersion { get; set; } = CurrentFormatVersion;
    public const int CurrentFormatVersion = 4;
    public string Title { get; set; } = "Untitled";
    public string CompositionName { get; set; } = "Untitled";
    public string CompositionID { get; set; } = "";
    public string DeckName { get; set; } = "";
    public string DeckID { get; set; } = "";
    public string? CompositionPath { get; set; }
    public string ArenaAddress { get; set; } = "http://127.0.0.1:8080";
    public int? ArenaOSCPort { get; set; } = 7000;
    public Guid? PlayheadCueID { get; set; }
    public Guid? LastFiredCueID { get; set; }
    public List<TheaterLayer> Layers { get; set; } = [];
    public List<TheaterCue> Cues { get; set; } = [];
    public List<string> MonitorIDs { get; set; } = [];
    public int? ViewerCount { get; set; } = 1;
    public List<LogicalViewer> LogicalViewers { get; set; } = [];
    public Dictionary<int, ViewerSourceReference>? ExternalViewerSources { get; set; }
}
public sealed class LogicalViewer
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "Viewer";
}
public sealed class ViewerSourceReference
{
    public string Kind { get; set; } = "ndi";
    public string Identifier { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Address { get; set; }
}
public sealed class TheaterCue
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Number { get; set; } = "001"; public string Title { get; set; } = "Column 1"; public string CueText { get; set; } = "";
    /// <summary>
    /// ColumnIndex defaults to 1 and the default names read "Column 1", so column numbering here
    /// starts at 1.
    /// </summary>
    public string ResolumeColumnName { get; set; } = "Column 1"; public string ColumnID { get; set; } = ""; public int ColumnIndex { get; set; } = 1; public string ColorHex { get; set; } = "#667085"; public bool Enabled { get; set; } = true; public List<TheaterClip> Clips { get; set; } = [];
    public byte[]? VisualCueImage { get; set; }
    public string? VisualCueImageName { get; set; }
    /// <summary>
    /// AdditionalVisualCueImages and AdditionalVisualCueImageNames are separate lists. Nothing here
    /// keeps them the same length, so code that pairs them by position must allow for a mismatch.
    /// </summary>
    public List<byte[]> AdditionalVisualCueImages { get; set; } = [];
    public List<string> AdditionalVisualCueImageNames { get; set; } = [];
    public List<CueAction> Actions { get; set; } = [];
    /// <summary>
    /// A cue counts as skipped when any of its actions has Kind "skipCue". A null Actions list
    /// yields false rather than throwing.
    /// </summary>
    [JsonIgnore] public bool IsSkipped => Actions?.Any(action => action.Kind == "skipCue") == true;
}
public sealed class TheaterLayer
{
    public string Id { get; set; } = ""; public int Index { get; set; } public string Name { get; set; } = ""; public double? TransitionDuration { get; set; } public string? TransitionDurationParameterID { get; set; }
    /// <summary>
    /// A blank name or the literal "Layer #" falls back to the bare index. For example, index 3
    /// gives "Layer 3", and index 3 with the name "Back" gives "Layer 3 — Back".
    /// </summary>
    [JsonIgnore] public string DisplayName => string.IsNullOrWhiteSpace(Name) || Name == "Layer #" ? $"Layer {Index}" : $"Layer {Index} — {Name}";
    public override string ToString() => DisplayName;
}
public sealed class TheaterClip
{
    public string Id { get; set; } = ""; public string Name { get; set; } = ""; public int LayerIndex { get; set; } public int ClipIndex { get; set; } public string? MediaPath { get; set; }
    public ClipPlaybackParameterIDs? ParameterIDs { get; set; }
}
public sealed class ClipPlaybackParameterIDs
{
    public string? Speed { get; set; }
    public string? Position { get; set; }
    public string? PlayDirection { get; set; }
    public string? PlayMode { get; set; }
    public string? PlayModeAway { get; set; }
}
public sealed class CueAction { public Guid Id { get; set; } = Guid.NewGuid(); public string LayerID { get; set; } = ""; public int LayerIndex { get; set; } public string Kind { get; set; } = "transitionTime"; public string Value { get; set; } = "0.0"; public int? ProjectorSlot { get; set; } public int? ProjectorDelayTenths { get; set; }
    /// <summary>
    /// The delay is held in tenths of a second. Null counts as 0, and values are clamped to
    /// 0..18000, which is at most 1800 s (30 minutes). For example, 25 gives 2.5 s and -4 gives 0.
    /// </summary>
    [JsonIgnore] public int EffectiveDelayTenths => Math.Clamp(ProjectorDelayTenths ?? 0, 0, 18000);
    [JsonIgnore] public int EffectiveProjectorDelayTenths => EffectiveDelayTenths;
}
public sealed class ArenaCompositionSnapshot
{
    public string Name { get; init; } = "Untitled"; public string DeckName { get; init; } = ""; public string DeckID { get; init; } = "";
    public List<TheaterLayer> Layers { get; init; } = [];
    public List<TheaterCue> Cues { get; init; } = [];
}

public sealed class ProjectorConfiguration
{
    public int Slot { get; set; }
    public string Name { get; set; } = "";
    public string Host { get; set; } = "";
    public int Port { get; set; } = 4352;
    public string Password { get; set; } = "";
    /// <summary>
    /// A blank name falls back to the slot number padded to three digits, so slot 7 gives "007".
    /// Otherwise the name is cut to its first three characters, so "Left" gives "Lef".
    /// </summary>
    [JsonIgnore] public string ShortName => string.IsNullOrWhiteSpace(Name) ? Slot.ToString("000") : Name[..Math.Min(3, Name.Length)];
    /// <summary>
    /// A projector counts as configured as soon as it has a non-blank host. The port and password
    /// are not checked.
    /// </summary>
    [JsonIgnore] public bool IsConfigured => !string.IsNullOrWhiteSpace(Host);
    public override string ToString() => ShortName;
}

public sealed class ProjectorSnapshot
{
    public bool UsesCombinedMute { get; init; } = true;

    public ProjectorShutterState Shutter { get; init; }

    public string? DeviceIssue { get; init; }
}

public static class MidiTargetIds
{
    public const string Go = "go";
    public const string Back = "back";
    public const string Jump = "jump";
    public const string CueUp = "cue.up";
    public const string CueDown = "cue.down";
    /// <summary>
    /// The projector target embeds the slot number, so slot 2 maps to "projector.2".
    /// </summary>
    public static string Projector(int slot) => $"projector.{slot}";
}

public sealed class MidiMapping
{
    public string Target { get; set; } = "";
    public string DeviceName { get; set; } = "MIDI Input";
    public uint DeviceID { get; set; }
    public string Kind { get; set; } = "note";
    public int Channel { get; set; } = 1;
    public int Number { get; set; }
    [JsonIgnore] public string Label => Kind == "controlChange"
        ? $"CC {Number} · Ch {Channel} · {DeviceName}"
        : $"Note {NoteName(Number)} ({Number}) · Ch {Channel} · {DeviceName}";

    /// <summary>
    /// A message matches only if all five input fields agree, and the device name is compared
    /// case-sensitively. The message Value is not part of the match, so both press and release
    /// messages match.
    /// </summary>
    public bool Matches(MidiInputMessage message) =>
        DeviceID == message.DeviceID && string.Equals(DeviceName, message.DeviceName, StringComparison.Ordinal) &&
        Kind == message.Kind && Channel == message.Channel && Number == message.Number;

    public bool SameInput(MidiMapping other) =>
        DeviceID == other.DeviceID && string.Equals(DeviceName, other.DeviceName, StringComparison.Ordinal) &&
        Kind == other.Kind && Channel == other.Channel && Number == other.Number;

    /// <summary>
    /// The number is clamped to 0..127 before the lookup. Octaves follow the convention where 60 is
    /// C4: 60 gives "C4", 0 gives "C-1", and 127 gives "G9".
    /// </summary>
    private static string NoteName(int number)
    {
        var names = new[] { "C", "C♯", "D", "D♯", "E", "F", "F♯", "G", "G♯", "A", "A♯", "B" };
        var clamped = Math.Clamp(number, 0, 127);
        return $"{names[clamped % 12]}{(clamped / 12) - 1}";
    }
}

public readonly record struct MidiInputMessage(uint DeviceID, string DeviceName, string Kind, int Channel, int Number, int Value)
{
    /// <summary>
    /// Any positive value counts as pressed. A value of 0 counts as released.
    /// </summary>
    public bool IsPressed => Value > 0;
}
