using System.Text.Json.Serialization;

namespace Theater.Windows.Models;

/// <summary>One Resolume composition layer. The label shows the ordinal Layer
/// number plus its name, with a generic fallback for unnamed layers.</summary>
public sealed class TheaterLayer
{
    /// <summary>Resolume layer id, which recalled cue actions point at.</summary>
    public string Id { get; set; } = "";

    /// <summary>One-based ordinal position in the composition.</summary>
    public int Index { get; set; }

    public string Name { get; set; } = "";

    /// <summary>The layer's current transition duration when Resolume reports
    /// it.</summary>
    public double? TransitionDuration { get; set; }

    /// <summary>The parameter id for the layer's transition duration.</summary>
    public string TransitionDurationParameterID { get; set; }

    /// <summary>
    /// "Layer #" is treated as unnamed, so index 3 shows "Layer 3" rather than "Layer 3 — Layer #".
    /// </summary>
    [JsonIgnore]
    public string DisplayName => string.IsNullOrWhiteSpace(Name) || Name == "Layer #"
        ? $"Layer {Index}"
        : $"Layer {Index} — {Name}";

    public override string ToString() => DisplayName;
}
