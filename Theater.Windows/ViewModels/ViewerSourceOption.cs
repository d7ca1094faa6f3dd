/*
 * Describes a selectable viewer source, builds its lookup key and display label, and converts it
 * into a ViewerSourceReference model.
 */
using Theater.Windows.Models;

namespace Theater.Windows.ViewModels;

public sealed class ViewerSourceOption
{
    public string Kind { get; init; } = "display";
    public string Identifier { get; init; } = "";
    public string Name { get; init; } = "";
    public string Address { get; init; }
    /// <summary>
    /// For Kind "display" and Identifier "2", Key is "display|2".
    /// </summary>
    public string Key => Kind + "|" + Identifier;
    /// <summary>
    /// For the same source named "Main", Label is "[DISPLAY] Main".
    /// </summary>
    public string Label => "[" + Kind.ToUpperInvariant() + "] " + Name;
    /// <summary>
    /// Copies all four fields into a new reference.
    /// </summary>
    public ViewerSourceReference Reference() => new() { Kind = Kind, Identifier = Identifier, Name = Name, Address = Address };
}
