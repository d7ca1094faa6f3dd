using Theater.Windows.Models;

namespace Theater.Windows.Services;

/// <summary>
/// Clip transport through Arena's clip parameters. Position is written in milliseconds and play
/// direction as Arena's choice labels, the units its transport parameters use.
/// </summary>
public sealed class ClipTransport(ArenaClient arena) : IDisposable
{
    // Not disposed: cancelling is all Dispose needs, and a late call must still be able to link
    // to it (and see it cancelled) instead of failing with ObjectDisposedException.
    private readonly CancellationTokenSource lifetime = new();

    public Task PlaybackAsync(TheaterClip clip, string command, CancellationToken token = default) =>
        WriteAsync(clip, ids => ids.PlayDirection, "play direction", command switch
        {
            "play" => ">",
            "pause" => "||",
            "reverse" => "<",
            _ => throw new ArgumentException($"Unknown clip playback command '{command}'.", nameof(command)),
        }, token);

    public Task SeekAsync(TheaterClip clip, double seconds, CancellationToken token = default) =>
        WriteAsync(clip, ids => ids.Position, "position", Math.Max(0, seconds) * 1000, token);

    public Task SpeedAsync(TheaterClip clip, double speed, CancellationToken token = default) =>
        WriteAsync(clip, ids => ids.Speed, "speed", speed, token);

    public async Task RestartAsync(TheaterClip clip, CancellationToken token = default)
    {
        await SeekAsync(clip, 0, token);
        await PlaybackAsync(clip, "play", token);
    }

    private async Task WriteAsync(TheaterClip clip, Func<ClipPlaybackParameterIDs, string?> parameter, string name, object value, CancellationToken token)
    {
        var id = clip.ParameterIDs is { } ids ? parameter(ids) : null;
        if (string.IsNullOrEmpty(id))
            throw new InvalidOperationException($"Clip '{clip.Name}' on layer {clip.LayerIndex} has no {name} parameter; synchronize with Arena.");
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token, token);
        await arena.SetParameterAsync(id, value, linked.Token);
    }

    public void Dispose() => lifetime.Cancel();
}
