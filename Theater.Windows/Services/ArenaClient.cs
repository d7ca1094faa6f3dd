using System.Buffers.Binary;
using System.Globalization;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Theater.Windows.Models;

namespace Theater.Windows.Services;

/// <summary>
/// Resolume Arena over its web server API (/api/v1) and OSC. One HttpClient with a short timeout,
/// like VideoMuteController, so a missing Arena costs seconds, not minutes.
/// </summary>
public sealed class ArenaClient : IDisposable
{
    private readonly HttpClient http;
    private CancellationTokenSource? feedback;
    /// <summary>
    /// Configure may run while the poll loop reads these fields on another thread.
    /// </summary>
    private volatile string address = "http://127.0.0.1:8080";
    private volatile int oscPort = 7000;

    public ArenaClient(HttpMessageHandler? handler = null)
    {
        http = handler is null ? new HttpClient() : new HttpClient(handler);
        http.Timeout = TimeSpan.FromSeconds(3);
    }

    public string Address => address;

    private string Endpoint => address + "/api/v1/";

    public void Configure(string address, int oscPort)
    {
        // The trailing slash is removed so Endpoint does not form "//api".
        var trimmed = address.Trim().TrimEnd('/');
        // Operators often type just "host:port"; the API is plain HTTP then.
        this.address = trimmed.Contains("://") ? trimmed : "http://" + trimmed;
        this.oscPort = oscPort;
    }

    public async Task<string> TestConnectionAsync(CancellationToken token = default)
    {
        try
        {
            using var quick = CancellationTokenSource.CreateLinkedTokenSource(token);
            // This 2 s limit cuts in before the client's 3 s timeout, and the linked source still
            // honours the caller's token.
            quick.CancelAfter(TimeSpan.FromSeconds(2));
            using var composition = await ReadCompositionAsync(quick.Token);
            return "Arena connected · " + (Text(composition.RootElement, "name", "value") ?? "Untitled");
        }
        catch (Exception ex) { return "Arena unavailable · " + Reason(ex); }
    }

    public void StartFeedback(Action<string> columnFired, Action<string> state)
    {
        // At most one poll loop runs; a previous one is cancelled first.
        StopFeedback();
        // The loop keeps its own token, so a later StartFeedback cannot swap the source under it.
        var cancellation = feedback = new CancellationTokenSource();
        _ = Task.Run(() => PollAsync(columnFired, state, cancellation.Token));
    }

    public void StopFeedback()
    {
        // The exchange lets only one caller cancel and dispose a given source, even when
        // StopFeedback and Dispose race.
        var cancellation = Interlocked.Exchange(ref feedback, null);
        cancellation?.Cancel();
        cancellation?.Dispose();
    }

    private async Task PollAsync(Action<string> columnFired, Action<string> state, CancellationToken token)
    {
        // Null until a poll succeeds: columns live at the first poll (or after a reconnect) are
        // the state Arena was already in, not fires to replay.
        HashSet<string>? live = null;
        string? lastState = null;
        while (!token.IsCancellationRequested)
        {
            string text;
            List<string> fired = [];
            try
            {
                using var composition = await ReadCompositionAsync(token);
                var now = Items(composition.RootElement, "columns")
                    .Where(column => Text(column, "connected", "value") is { } value &&
                        (value.StartsWith("Connected", StringComparison.OrdinalIgnoreCase) || value == "True"))
                    .Select(column => Text(column, "id")).OfType<string>().ToHashSet();
                // Only columns connected since the previous poll fire. With live {1} and now
                // {1,2}, only "2" fires, and a column that stays connected never fires again.
                if (live != null) fired = now.Except(live).ToList();
                live = now;
                text = "Arena connected · " + (Text(composition.RootElement, "name", "value") ?? "Untitled");
            }
            catch when (token.IsCancellationRequested) { return; }
            catch (Exception ex) { live = null; text = "Arena unavailable · " + Reason(ex); }
            // Callbacks run outside the try so a failing handler is not mistaken for Arena failing.
            foreach (var columnID in fired) Guard(() => columnFired(columnID));
            // State is reported only when the text changes, not every 500 ms.
            if (text != lastState) { lastState = text; Guard(() => state(text)); }
            try { await Task.Delay(500, token); } catch (OperationCanceledException) { return; }
        }
    }

    private static void Guard(Action callback)
    {
        try { callback(); } catch (Exception ex) { DiagnosticLog.Write("Arena feedback callback failed", ex); }
    }

    public async Task ExecuteArenaActionAsync(CueAction action, IReadOnlyList<TheaterLayer> layers, CancellationToken token)
    {
        if (action.Kind == CueActionKind.TransitionTime)
        {
            // The layer is matched by id first, then by 1-based index when the action has no id or
            // the id is not found.
            var layer = layers.FirstOrDefault(l => !string.IsNullOrEmpty(action.LayerID) && l.Id == action.LayerID)
                ?? layers.FirstOrDefault(l => l.Index == action.LayerIndex);
            if (string.IsNullOrEmpty(layer?.TransitionDurationParameterID))
                throw new InvalidOperationException($"Layer {action.LayerIndex} has no transition duration parameter; synchronize with Arena.");
            // Invariant culture means "1.5" works on any system locale. Text that is not a number
            // throws FormatException.
            var seconds = double.Parse(action.Value, NumberStyles.Float, CultureInfo.InvariantCulture);
            await SetParameterAsync(layer.TransitionDurationParameterID, seconds, token);
        }
        else if (action.Kind == CueActionKind.SendOSC)
        {
            using var udp = new UdpClient();
            // OSC goes to the same host as the web API, on the configured OSC port; each message
            // uses its own socket.
            await udp.SendAsync(OscMessage(action.Value), new Uri(address).Host, oscPort, token);
        }
    }

    /// <summary>One OSC 1.0 message from "/address arg …": ints as 'i', other numbers as 'f',
    /// the rest as strings, each part padded to four bytes.</summary>
    private static byte[] OscMessage(string text)
    {
        // Arguments are split on spaces, so a string argument cannot contain a space, and repeated
        // spaces count as one.
        var parts = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0 || !parts[0].StartsWith('/'))
            throw new FormatException($"OSC message '{text}' must start with an address such as /composition/tempo.");
        var tags = new StringBuilder(",");
        var arguments = new List<byte>();
        foreach (var argument in parts.Skip(1))
        {
            var number = new byte[4];
            // Integers are tried first so "3" is sent as 'i'. "3.5" falls through to 'f', and
            // "NaN" or "Infinity" fail the finite check and go as strings.
            if (int.TryParse(argument, NumberStyles.Integer, CultureInfo.InvariantCulture, out var integer))
            {
                tags.Append('i');
                BinaryPrimitives.WriteInt32BigEndian(number, integer);
                arguments.AddRange(number);
            }
            else if (float.TryParse(argument, NumberStyles.Float, CultureInfo.InvariantCulture, out var single) && float.IsFinite(single))
            {
                tags.Append('f');
                BinaryPrimitives.WriteSingleBigEndian(number, single);
                arguments.AddRange(number);
            }
            else { tags.Append('s'); arguments.AddRange(OscString(argument)); }
        }
        // OSC order is address, then type tag string (starting with ','), then the argument bytes
        // in the same order as the tags.
        return [.. OscString(parts[0]), .. OscString(tags.ToString()), .. arguments];
    }

    // At least one NUL terminator, then up to the next multiple of four.
    private static byte[] OscString(string value)
    {
        var bytes = Encoding.UTF8.GetBytes(value);
        // Length rounds up to the next multiple of four and always grows, so a four-byte "/abc"
        // becomes 8 bytes and a five-byte string also becomes 8.
        Array.Resize(ref bytes, (bytes.Length / 4 + 1) * 4);
        return bytes;
    }

    public async Task<byte[]> ThumbnailDataAsync(TheaterClip clip, CancellationToken token)
    {
        // Without an id, the clip is addressed by its layer and column position.
        var path = string.IsNullOrEmpty(clip.Id)
            ? $"composition/layers/{clip.LayerIndex}/clips/{clip.ClipIndex}/thumbnail"
            : $"composition/clips/by-id/{Uri.EscapeDataString(clip.Id)}/thumbnail";
        using var response = await http.GetAsync(Endpoint + path, token);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsByteArrayAsync(token);
    }

    public async Task<ArenaCompositionSnapshot> GetCompositionAsync(CancellationToken token = default)
    {
        using var composition = await ReadCompositionAsync(token);
        var root = composition.RootElement;
        var layers = Items(root, "layers").ToList();
        // With no selected deck this is a default element of kind Undefined, which the Object
        // checks below turn into "".
        var deck = Items(root, "decks").FirstOrDefault(d => At(d, "selected", "value")?.ValueKind == JsonValueKind.True);
        return new ArenaCompositionSnapshot
        {
            Name = Text(root, "name", "value") ?? "Untitled",
            DeckName = deck.ValueKind == JsonValueKind.Object ? Text(deck, "name", "value") ?? "" : "",
            DeckID = deck.ValueKind == JsonValueKind.Object ? Text(deck, "id") ?? "" : "",
            Layers = layers.Select((layer, i) => new TheaterLayer
            {
                Id = Text(layer, "id") ?? "",
                Index = i + 1,
                Name = Text(layer, "name", "value") ?? "",
                TransitionDuration = At(layer, "transition", "duration", "value") is { ValueKind: JsonValueKind.Number } duration
                    ? duration.GetDouble() : null,
                TransitionDurationParameterID = Text(layer, "transition", "duration", "id"),
            }).ToList(),
            Cues = Items(root, "columns").Select((column, i) =>
            {
                var name = Text(column, "name", "value") ?? "Column #";
                return new TheaterCue
                {
                    Number = $"{i + 1:000}",
                    Title = ColumnTitle(name, i + 1),
                    ResolumeColumnName = name,
                    ColumnID = Text(column, "id") ?? "",
                    ColumnIndex = i + 1,
                    Clips = layers.Select((layer, layerIndex) => (Clip: Items(layer, "clips").ElementAtOrDefault(i), Layer: layerIndex + 1))
                        .Where(slot => slot.Clip.ValueKind == JsonValueKind.Object && Text(slot.Clip, "connected", "value") != "Empty")
                        .Select(slot => Clip(slot.Clip, slot.Layer, i + 1)).ToList(),
                };
            }).ToList(),
        };
    }

    // Arena names columns "Column #" and shows the # as the column's number.
    public static string ColumnTitle(string name, int columnIndex) => name.Replace("#", columnIndex.ToString(CultureInfo.InvariantCulture));

    private static TheaterClip Clip(JsonElement clip, int layer, int column)
    {
        var ids = new ClipPlaybackParameterIDs
        {
            Position = Text(clip, "transport", "position", "id"),
            PlayDirection = Text(clip, "transport", "controls", "playdirection", "id"),
            Speed = Text(clip, "transport", "controls", "speed", "id"),
            PlayMode = Text(clip, "transport", "controls", "playmode", "id"),
            PlayModeAway = Text(clip, "transport", "controls", "playmodeaway", "id"),
        };
        return new TheaterClip
        {
            Id = Text(clip, "id") ?? "",
            Name = Text(clip, "name", "value") ?? "",
            LayerIndex = layer,
            ClipIndex = column,
            MediaPath = Text(clip, "video", "fileinfo", "path")!,
            ParameterIDs = ids is { Position: null, PlayDirection: null, Speed: null, PlayMode: null, PlayModeAway: null } ? null! : ids,
        };
    }

    public Task TriggerColumnAsync(TheaterCue cue, CancellationToken token = default) => PostAsync(string.IsNullOrEmpty(cue.ColumnID)
        ? $"composition/columns/{cue.ColumnIndex}/connect"
        : $"composition/columns/by-id/{Uri.EscapeDataString(cue.ColumnID)}/connect", token);

    public async Task SetParameterAsync(string parameterId, object value, CancellationToken token = default)
    {
        using var response = await http.PutAsJsonAsync(Endpoint + "parameter/by-id/" + Uri.EscapeDataString(parameterId), new { value }, token);
        response.EnsureSuccessStatusCode();
    }

    public Task DisconnectAllAsync(CancellationToken token = default) => PostAsync("composition/disconnect-all", token);

    private async Task PostAsync(string path, CancellationToken token)
    {
        using var response = await http.PostAsync(Endpoint + path, null, token);
        response.EnsureSuccessStatusCode();
    }

    private async Task<JsonDocument> ReadCompositionAsync(CancellationToken token)
    {
        using var response = await http.GetAsync(Endpoint + "composition", token);
        response.EnsureSuccessStatusCode();
        // The caller owns the returned document and must dispose it.
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync(token));
    }

    /// <summary>
    /// HttpClient reports its own timeout as a cancellation, so both read as "no answer".
    /// </summary>
    private static string Reason(Exception ex) => ex is OperationCanceledException or TimeoutException ? "no answer" : ex.Message;

    /// <summary>
    /// A missing or non-array property yields no items.
    /// </summary>
    private static IEnumerable<JsonElement> Items(JsonElement element, string name) =>
        At(element, name) is { ValueKind: JsonValueKind.Array } array ? array.EnumerateArray() : [];

    private static JsonElement? At(JsonElement element, params string[] path)
    {
        foreach (var name in path)
            if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(name, out element)) return null;
        // JSON null counts as absent.
        return element.ValueKind == JsonValueKind.Null ? null : element;
    }

    // Ids arrive as JSON numbers; ToString keeps their exact digits.
    private static string? Text(JsonElement element, params string[] path) =>
        At(element, path) is { ValueKind: not (JsonValueKind.Object or JsonValueKind.Array) } found ? found.ToString() : null;

    public void Dispose()
    {
        StopFeedback();
        http.Dispose();
    }
}
