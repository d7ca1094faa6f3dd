/*
 * Describes a discovered non-local video source and turns it into the ViewerSourceReference the
 * viewer panes consume, copying its four fields.
 */
using Theater.Windows.Models;

namespace Theater.Windows.Services;

/// <summary>Discovered non-local video sources offered to the viewer panes.</summary>
public sealed class ExternalVideoSource
{
    public string Kind { get; init; } = "ndi";
    public string Identifier { get; init; } = "";
    public string Name { get; init; } = "";
    public string? Address { get; init; }
    /// <summary>
    /// Kind and Identifier joined by a bar, so the default kind with identifier cam1 gives
    /// ndi|cam1.
    /// </summary>
    public string Key => Kind + "|" + Identifier;
    public string Label => "[" + Kind.ToUpperInvariant() + "] " + Name;
    public ViewerSourceReference Reference() => new()
    {
        Kind = Kind,
        Identifier = Identifier,
        Name = Name,
        Address = Address,
    };
}
