/*
 * Toggles the Arena composition's video opacity between its current level and zero through Arena's
 * HTTP API, fading over about one second. ToggleAsync reads the composition, takes its video
 * opacity parameter and repeatedly PUTs interpolated values to that parameter's by-id endpoint.
 * IsMuted, the saved restore level and the parameter key persist between calls, so the next toggle
 * fades back. A one-slot semaphore lets only one toggle run at a time, and Uncertain is raised
 * whenever a toggle throws.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace Theater.Windows.Services;

public sealed class VideoMuteController : IDisposable
{
    private readonly HttpClient http;
    /// <summary>
    /// Capacity one, tried with a zero timeout, so a toggle requested while another is fading is
    /// dropped rather than queued.
    /// </summary>
    private readonly SemaphoreSlim toggleGate = new(1);
    /// <summary>
    /// Endpoint, composition id and opacity parameter id joined together; a different value means
    /// another Arena or composition, so the mute state is reset.
    /// </summary>
    private string? parameterKey;
    /// <summary>
    /// Opacity captured when muting; the next unmute fades back to it.
    /// </summary>
    private double restoreValue;
    public bool IsMuted { get; private set; }
    /// <summary>
    /// Set when a toggle fails or is cancelled, so IsMuted may not match what Arena shows; the next
    /// successful toggle clears it.
    /// </summary>
    public bool Uncertain { get; private set; }
    public VideoMuteController(HttpMessageHandler? handler = null)
    {
        http = handler is null ? new HttpClient { Timeout = TimeSpan.FromSeconds(3) }
            : new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(3) };
    }
    public async Task ToggleAsync(string arena, CancellationToken token)
    {
        // Returns at once without touching state when another toggle holds the gate. If the token
        // is already cancelled, WaitAsync throws before the try, so a slot that was never taken is
        // not released.
        if (!await toggleGate.WaitAsync(0, token)) return;
        try
        {
            var endpoint = arena.TrimEnd('/') + "/api/v1/";
            using var compositionResponse = await http.GetAsync(endpoint + "composition", token);
            compositionResponse.EnsureSuccessStatusCode();
            var compositionJson = await compositionResponse.Content.ReadAsStringAsync(token);
            using var composition = JsonDocument.Parse(compositionJson);
            var opacity = composition.RootElement.GetProperty("video").GetProperty("opacity");
            var id = opacity.GetProperty("id").ToString();
            var start = opacity.GetProperty("value").GetDouble();
            if (!double.IsFinite(start) || start < 0 || start > 1 || string.IsNullOrWhiteSpace(id))
                throw new InvalidDataException("Arena composition video opacity is invalid.");
            var key = endpoint + composition.RootElement.GetProperty("id") + ":" + id;
            if (key != parameterKey) { IsMuted = false; Uncertain = false; parameterKey = key; }

            var mute = !IsMuted;
            if (mute) restoreValue = start;
            // Marked muted before the fade starts, so a failed or cancelled fade-out leaves
            // IsMuted true with Uncertain set.
            if (mute) IsMuted = true;
            var destination = mute ? 0.0 : restoreValue;
            var clock = Stopwatch.StartNew();
            while (true)
            {
                token.ThrowIfCancellationRequested();
                // This is a linear ramp over one second of wall time. Muting from 0.8, a write at
                // 0.25 s sends 0.6. Progress is clamped, so the final write sends exactly the
                // destination.
                var progress = Math.Clamp(clock.Elapsed.TotalSeconds, 0, 1);
                var value = start + (destination - start) * progress;
                using var write = await http.PutAsJsonAsync(endpoint + "parameter/by-id/" + Uri.EscapeDataString(id),
                    new { value }, token);
                write.EnsureSuccessStatusCode();
                if (progress >= 1) break;
                // The number of writes depends on request latency, since each pass waits 25 ms
                // plus the PUT's own duration.
                await Task.Delay(25, token);
            }
            IsMuted = mute;
            Uncertain = false;
        }
        catch { Uncertain = true; throw; }
        finally { toggleGate.Release(); }
    }
    public void Dispose() => http.Dispose();
}
