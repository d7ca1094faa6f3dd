/*
 * Binds incoming MIDI notes and control changes to app targets and matches live messages against
 * those bindings. MidiTargetIds supplies the target strings, with one per projector slot.
 * MidiMapping compares its device, kind, channel and number with a MidiInputMessage or with
 * another mapping.
 */
using System.Text.Json.Serialization;

namespace Theater.Windows.Models;

public static class MidiTargetIds
{
    // Incoming MIDI route targets.
    public const string Go = "go";
    public const string Back = "back";
    public const string Jump = "jump";
    public const string CueUp = "cue.up";
    public const string CueDown = "cue.down";

    /// <summary>
    /// For example, Projector(3) yields "projector.3".
    /// </summary>
    public static string Projector(int slot) => $"projector.{slot}";
}

/// <summary>One app-level incoming MIDI note or control-change mapping to a
/// Go/Back/Jump/cue or projector target.</summary>
public sealed class MidiMapping
{
    public string Target { get; set; } = "";

    public string DeviceName { get; set; } = "MIDI Input";

    /// <summary>Device index of the MIDI input.</summary>
    public uint DeviceID { get; set; }

    public string Kind { get; set; } = "note";

    public int Channel { get; set; } = 1;

    public int Number { get; set; }

    [JsonIgnore]
    public string Label => Kind == MidiMessageKinds.ControlChange
        ? $"CC {Number} · Ch {Channel} · {DeviceName}"
        : $"Note {NoteName(Number)} ({Number}) · Ch {Channel} · {DeviceName}";

    /// <summary>
    /// Device index and device name must both match, with the name compared case-sensitively; Value
    /// is not compared, so a press and a release both match.
    /// </summary>
    public bool Matches(MidiInputMessage message) =>
        DeviceID == message.DeviceID &&
        string.Equals(DeviceName, message.DeviceName, StringComparison.Ordinal) &&
        Kind == message.Kind &&
        Channel == message.Channel &&
        Number == message.Number;

    /// <summary>
    /// Uses the same five fields as Matches.
    /// </summary>
    public bool SameInput(MidiMapping other) =>
        DeviceID == other.DeviceID &&
        string.Equals(DeviceName, other.DeviceName, StringComparison.Ordinal) &&
        Kind == other.Kind &&
        Channel == other.Channel &&
        Number == other.Number;

    private static string NoteName(int number)
    {
        string[] names = ["C", "C♯", "D", "D♯", "E", "F", "F♯", "G", "G♯", "A", "A♯", "B"];
        int safeNumber = Math.Clamp(number, 0, 127);
        // With the number clamped to 0–127, 60 gives "C" (60 % 12 = 0) and octave 4 (60 / 12 − 1),
        // so "C4".
        return $"{names[safeNumber % 12]}{safeNumber / 12 - 1}";
    }
}

public readonly record struct MidiInputMessage(
    uint DeviceID,
    string DeviceName,
    string Kind,
    int Channel,
    int Number,
    int Value)
{
    /// <summary>
    /// A message with value 0 does not count as pressed.
    /// </summary>
    public bool IsPressed => Value > 0;
}
