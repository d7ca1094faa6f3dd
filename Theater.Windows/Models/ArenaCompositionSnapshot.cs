namespace Theater.Windows.Models;

/// <summary>The active composition as the Arena last captured it: its name,
/// deck, layers and cues.</summary>
public sealed class ArenaCompositionSnapshot
{
    /// <summary>
    /// Init-only, so a snapshot is fixed once captured.
    /// </summary>
    public string Name { get; init; } = "Untitled";

    public string DeckName { get; init; } = "";

    public string DeckID { get; init; } = "";

    public List<TheaterLayer> Layers { get; init; } = [];

    public List<TheaterCue> Cues { get; init; } = [];
}
