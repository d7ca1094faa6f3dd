/*
 * Plain mutable data classes hold one show project: Arena connection settings and identifiers,
 * layers, cues, playhead and last-fired cue, and the monitor and viewer setup. Apart from the
 * version constant, every member is a public get/set property with an initializer, so a freshly
 * constructed object has usable defaults and empty lists. The exceptions are the nullable members
 * without initializers, such as CompositionPath and ExternalViewerSources, which start as null.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Theater.Windows.Models;

public sealed class TheaterProject
{
    public const int CurrentFormatVersion = 4;

    /// <summary>
    /// Starts at CurrentFormatVersion, so every object made with new reports version 4 until
    /// something assigns another value.
    /// </summary>
    public int FormatVersion { get; set; } = CurrentFormatVersion;
    public string Title { get; set; } = "Untitled";
    public string CompositionName { get; set; } = "Untitled";
    public string CompositionID { get; set; } = "";
    public string DeckName { get; set; } = "";
    public string DeckID { get; set; } = "";
    public string ArenaAddress { get; set; } = "http://127.0.0.1:8080";
    public int? ArenaOSCPort { get; set; } = 7000;
    public List<TheaterLayer> Layers { get; set; } = new();
    public List<TheaterCue> Cues { get; set; } = new();
    public string? CompositionPath { get; set; }

    public Guid? PlayheadCueID { get; set; }

    /// <summary>The cue that fired last.</summary>
    public Guid? LastFiredCueID { get; set; }

    public List<string> MonitorIDs { get; set; } = new();
    public int? ViewerCount { get; set; } = 1;
    public List<LogicalViewer> LogicalViewers { get; set; } = new();
    public Dictionary<int, ViewerSourceReference>? ExternalViewerSources { get; set; }
}

public sealed class LogicalViewer
{
    /// <summary>
    /// Each new LogicalViewer gets a fresh random Guid at construction; assigning Id afterwards
    /// replaces it.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "Viewer";
}

public sealed class ViewerSourceReference
{
    public string Kind { get; set; } = "ndi";
    public string Identifier { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Address { get; set; }
}
