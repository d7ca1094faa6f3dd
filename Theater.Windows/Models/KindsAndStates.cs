/*
 * Holds string constants for cue action kinds and MIDI message kinds, and an enum of projector
 * shutter states.
 */
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace Theater.Windows.Models;

public static class CueActionKind
{
    public const string TransitionTime = "transitionTime";
    public const string SendOSC = "sendOSC";
    public const string ProjectorShutter = "projectorShutter";
    public const string CountdownTimer = "countdownTimer";
    public const string SkipCue = "skipCue";
    public const string ClipPlayback = "clipPlayback";
    public const string ClipTransport = "clipTransport";
}

public enum ProjectorShutterState
{
    /// <summary>
    /// Unknown is the first member, so a default-initialized state reads as Unknown.
    /// </summary>
    Unknown,
    Open,
    Closed
}

public static class MidiMessageKinds
{
    public const string Note = "note";
    public const string ControlChange = "controlChange";
}
