namespace Theater.Windows.Models;

/// <summary>The state-reading result the projector views render from.
/// <see cref="DeviceIssue"/> carries a compact reason when the query
/// failed.</summary>
public sealed class ProjectorSnapshot
{
    /// <summary>
    /// Defaults to true when the query does not say otherwise.
    /// </summary>
    public bool UsesCombinedMute { get; init; } = true;

    public ProjectorShutterState Shutter { get; init; }

    /// <summary>
    /// Null when the state was read without a problem.
    /// </summary>
    public string DeviceIssue { get; init; }
}
