using System.Text.Json.Serialization;

namespace Theater.Windows.Models;

// Closed vocabularies.
public static class MidiMessageKinds
{
    public const string Note = "note";
    public const string ControlChange = "controlChange";
}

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

public enum ProjectorShutterState { Unknown, Open, Closed }
