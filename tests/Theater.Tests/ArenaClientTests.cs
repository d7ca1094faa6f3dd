using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Theater.Windows.Models;
using Theater.Windows.Services;
using Xunit;

namespace Theater.Tests;

public sealed class ArenaClientTests
{
    /// <summary>Answers each request from a function and records "METHOD path body".</summary>
    private sealed class Arena(Func<int, string> composition) : HttpMessageHandler
    {
        public readonly ConcurrentQueue<string> Requests = new();
        private int reads;
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            var body = request.Content == null ? "" : await request.Content.ReadAsStringAsync(token);
            Requests.Enqueue($"{request.Method} {request.RequestUri!.AbsolutePath} {body}".TrimEnd());
            var json = request.RequestUri.AbsolutePath.EndsWith("/composition") ? composition(Interlocked.Increment(ref reads)) : "";
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(json) };
        }
    }

    private const string Composition = """
        { "name": { "value": "Show" },
          "layers": [
            { "id": 11, "name": { "value": "Layer #" }, "transition": { "duration": { "id": 111, "value": 0.5 } },
              "clips": [
                { "id": 21, "name": { "value": "Intro" }, "connected": { "value": "Disconnected" },
                  "video": { "fileinfo": { "path": "C:\\media\\intro.mov" } },
                  "transport": { "position": { "id": 31 }, "controls": { "playdirection": { "id": 32 }, "speed": { "id": 33 },
                    "playmode": { "id": 34 }, "playmodeaway": { "id": 35 } } } },
                { "id": 22, "name": { "value": "" }, "connected": { "value": "Empty" } } ] },
            { "id": 12, "name": { "value": "Text" }, "transition": { "duration": { "id": 112, "value": 0 } },
              "clips": [ { "id": 23, "connected": { "value": "Empty" } }, { "id": 24, "name": { "value": "Title" }, "connected": { "value": "Disconnected" } } ] } ],
          "columns": [ { "id": 41, "name": { "value": "Column #" }, "connected": { "value": "Disconnected" } },
                       { "id": 42, "name": { "value": "Finale" }, "connected": { "value": "Disconnected" } } ],
          "decks": [ { "id": 51, "name": { "value": "Rehearsal" }, "selected": { "value": false } },
                     { "id": 52, "name": { "value": "Main" }, "selected": { "value": true } } ] }
        """;

    private static ArenaClient Client(Arena arena)
    {
        var client = new ArenaClient(arena);
        client.Configure("127.0.0.1:8080/", 7000);
        return client;
    }

    [Fact]
    public async Task CompositionBecomesLayersCuesAndTheirClips()
    {
        using var client = Client(new Arena(_ => Composition));
        var snapshot = await client.GetCompositionAsync();

        Assert.Equal(("Show", "Main", "52"), (snapshot.Name, snapshot.DeckName, snapshot.DeckID));
        Assert.Equal(["11:1:0.5:111", "12:2:0:112"],
            snapshot.Layers.Select(l => $"{l.Id}:{l.Index}:{l.TransitionDuration}:{l.TransitionDurationParameterID}"));
        Assert.Equal(["001|Column 1|Column #|41|1", "002|Finale|Finale|42|2"],
            snapshot.Cues.Select(c => $"{c.Number}|{c.Title}|{c.ResolumeColumnName}|{c.ColumnID}|{c.ColumnIndex}"));
        var intro = Assert.Single(snapshot.Cues[0].Clips);
        Assert.Equal(("21", "Intro", 1, 1, @"C:\media\intro.mov"), (intro.Id, intro.Name, intro.LayerIndex, intro.ClipIndex, intro.MediaPath));
        Assert.Equal(("31", "32", "33", "34", "35"), (intro.ParameterIDs.Position, intro.ParameterIDs.PlayDirection,
            intro.ParameterIDs.Speed, intro.ParameterIDs.PlayMode, intro.ParameterIDs.PlayModeAway));
        var title = Assert.Single(snapshot.Cues[1].Clips);
        Assert.Equal(("24", 2, 2), (title.Id, title.LayerIndex, title.ClipIndex));
        Assert.Null(title.ParameterIDs);
    }

    [Fact]
    public async Task FiringACuePostsToItsColumnByIdOrElseByIndex()
    {
        var arena = new Arena(_ => "");
        using var client = Client(arena);
        await client.TriggerColumnAsync(new TheaterCue { ColumnID = "41", ColumnIndex = 1 });
        await client.TriggerColumnAsync(new TheaterCue { ColumnID = "", ColumnIndex = 3 });
        Assert.Equal(["POST /api/v1/composition/columns/by-id/41/connect", "POST /api/v1/composition/columns/3/connect"], arena.Requests);
    }

    [Fact]
    public async Task TransitionTimeWritesTheLayersDurationInSeconds()
    {
        var arena = new Arena(_ => "");
        using var client = Client(arena);
        TheaterLayer[] layers = [new() { Id = "11", Index = 1, TransitionDurationParameterID = "111" },
            new() { Id = "12", Index = 2, TransitionDurationParameterID = "112" }];
        await client.ExecuteArenaActionAsync(new CueAction { Kind = CueActionKind.TransitionTime, LayerID = "12", LayerIndex = 1, Value = "2.5" },
            layers, CancellationToken.None);
        Assert.Equal(["PUT /api/v1/parameter/by-id/112 {\"value\":2.5}"], arena.Requests);
    }

    [Fact]
    public async Task SendOscDeliversOneEncodedMessageOverUdp()
    {
        using var receiver = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        using var client = new ArenaClient(new Arena(_ => ""));
        client.Configure("http://127.0.0.1:8080", ((IPEndPoint)receiver.Client.LocalEndPoint!).Port);
        await client.ExecuteArenaActionAsync(new CueAction { Kind = CueActionKind.SendOSC, Value = "/layer1/go 7 0.5 on" }, [], CancellationToken.None);

        using var wait = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        var packet = (await receiver.ReceiveAsync(wait.Token)).Buffer;
        byte[] expected = [.. Encoding.ASCII.GetBytes("/layer1/go\0\0,ifs\0\0\0\0"), 0, 0, 0, 7, 0x3F, 0, 0, 0, .. Encoding.ASCII.GetBytes("on\0\0")];
        Assert.Equal(expected, packet);
    }

    [Fact]
    public async Task FeedbackReportsEachNewlyConnectedColumnOnce()
    {
        // Column 41 is live from the first poll (not a fire); 42 connects from the second poll on.
        static string Columns(string second) => $$"""
            { "name": { "value": "Show" }, "columns": [ { "id": 41, "connected": { "value": "Connected" } },
              { "id": 42, "connected": { "value": "{{second}}" } } ] }
            """;
        var arena = new Arena(poll => Columns(poll == 1 ? "Disconnected" : "Connected & previewing"));
        using var client = Client(arena);
        var fired = new ConcurrentQueue<string>();
        var states = new ConcurrentQueue<string>();
        client.StartFeedback(fired.Enqueue, states.Enqueue);
        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (arena.Requests.Count < 4 && DateTime.UtcNow < deadline) await Task.Delay(50);
        client.StopFeedback();

        Assert.Equal(["42"], fired);
        Assert.Equal(["Arena connected · Show"], states);
    }

    [Fact]
    public async Task ConnectionTestReportsAnUnreachableArena()
    {
        using var client = new ArenaClient(new Refusing());
        Assert.Equal("Arena unavailable · connection refused", await client.TestConnectionAsync());
    }

    private sealed class Refusing : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token) =>
            throw new HttpRequestException("connection refused");
    }

    [Fact]
    public async Task ClipTransportSeeksInMillisecondsAndRefusesAClipWithoutTheParameter()
    {
        var arena = new Arena(_ => "");
        using var client = Client(arena);
        using var transport = new ClipTransport(client);
        var clip = new TheaterClip { Name = "Intro", LayerIndex = 1, ParameterIDs = new() { Position = "31" } };
        await transport.SeekAsync(clip, 1.5);
        await Assert.ThrowsAsync<InvalidOperationException>(() => transport.PlaybackAsync(clip, "play"));
        Assert.Equal(["PUT /api/v1/parameter/by-id/31 {\"value\":1500}"], arena.Requests);
    }
}
