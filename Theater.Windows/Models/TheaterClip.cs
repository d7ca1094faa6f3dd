using System.Text.Json.Serialization;

namespace Theater.Windows.Models;

/// <summary>One Resolume clip assigned to a cue. The parameter IDs let the
/// clip be addressed directly.</summary>
public sealed class TheaterClip
{
    public string Id { get; set; } = "";

    public string Name { get; set; } = "";

    /// <summary>
    /// Together with ClipIndex this locates the clip in the composition grid.
    /// </summary>
    public int LayerIndex { get; set; }

    public int ClipIndex { get; set; }

    /// <summary>The local media path Resolume reported for this clip, when it
    /// reports one.</summary>
    public string MediaPath { get; set; }

    /// <summary>
    /// Null when no playback parameter IDs were captured for the clip.
    /// </summary>
    public ClipPlaybackParameterIDs ParameterIDs { get; set; }
}

/// <summary>
/// Each ID may be null when that parameter was not reported.
/// </summary>
public sealed class ClipPlaybackParameterIDs
{
    public string Speed { get; set; }

    public string Position { get; set; }

    public string PlayDirection { get; set; }

    public string PlayMode { get; set; }

    public string PlayModeAway { get; set; }
}
