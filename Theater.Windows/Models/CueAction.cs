using System.Text.Json.Serialization;

namespace Theater.Windows.Models;

/// <summary>One Resolume step recalled into a cue. Kind names the step, for
/// example transitionTime or skipCue.</summary>
public sealed class CueAction
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public string Kind { get; set; } = "transitionTime";

    public int LayerIndex { get; set; }

    public string LayerID { get; set; } = "";

    /// <summary>
    /// Stored as text so each Kind can interpret its own value format.
    /// </summary>
    public string Value { get; set; } = "0.0";

    /// <summary>Projector device to switch for a projector action.</summary>
    public int? ProjectorSlot { get; set; }

    /// <summary>Tenths of a second to wait before the action is sent. Null is
    /// immediate.</summary>
    public int? ProjectorDelayTenths { get; set; }

    /// <summary>Resolved delay, clamped to the supported range.</summary>
    [JsonIgnore]
    public int EffectiveDelayTenths =>
        Math.Clamp(ProjectorDelayTenths ?? 0, 0, 18000);

    /// <summary>Compatibility accessor; there is no separate delay field.</summary>
    [JsonIgnore]
    public int EffectiveProjectorDelayTenths => EffectiveDelayTenths;
}
