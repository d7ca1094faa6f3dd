/*
 * Pairs an action kind code with its display label.
 */
namespace Theater.Windows.ViewModels;

public sealed class ActionKindOption
{
    public string Kind { get; init; } = "";
    public string Label { get; init; } = "";
    /// <summary>
    /// List controls show Label, because ToString returns it.
    /// </summary>
    public override string ToString() => Label;
}
