using System.Text.Json.Serialization;

namespace Theater.Windows.Models;

/// <summary>One Arena Theater cue with its clips, images and recalled
/// actions.</summary>
public sealed class TheaterCue
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public string Number { get; set; } = "001";

    public string Title { get; set; } = "Column 1";

    /// <summary>Link and action notes written into the cue.</summary>
    public string CueText { get; set; } = "";

    public string ResolumeColumnName { get; set; } = "Column 1";

    public string ColumnID { get; set; } = "";

    /// <summary>Column index starting at 1.</summary>
    public int ColumnIndex { get; set; } = 1;

    public string ColorHex { get; set; } = "#667085";

    public bool Enabled { get; set; } = true;

    /// <summary>Every Resolume clip assigned to this cue. A clip carries its
    /// own playback parameter IDs.</summary>
    public List<TheaterClip> Clips { get; set; } = [];

    /// <summary>
    /// Null when the cue has no main image; the additional images and names are separate parallel
    /// lists.
    /// </summary>
    public byte[] VisualCueImage { get; set; }

    public string VisualCueImageName { get; set; }

    /// <summary>
    /// Kept index-aligned with AdditionalVisualCueImageNames, so add and remove entries in both
    /// lists together.
    /// </summary>
    public List<byte[]> AdditionalVisualCueImages { get; set; } = [];

    public List<string> AdditionalVisualCueImageNames { get; set; } = [];

    public List<CueAction> Actions { get; set; } = [];

    /// <summary>
    /// Derived from Actions and not stored, so a cue counts as skipped exactly while any action has
    /// Kind "skipCue"; a null Actions list reads as not skipped.
    /// </summary>
    [JsonIgnore]
    public bool IsSkipped => Actions?.Any(action => action.Kind == "skipCue") == true;
}
