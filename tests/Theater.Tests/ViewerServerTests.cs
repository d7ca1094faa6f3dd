using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using Theater.ViewerHost;
using Theater.ViewerTransport;
using Xunit;

namespace Theater.Tests;

public sealed class ViewerServerTests : IAsyncLifetime
{
    /// <summary>
    /// Port 0 lets the system choose a port, and server.Port reports it after Start. Only loopback
    /// is bound.
    /// </summary>
    private readonly ViewerServer server = new(new Frames(), _ => { }, 0, IPAddress.Loopback);
    /// <summary>
    /// A hung server fails the test within 5 s instead of stalling the run.
    /// </summary>
    private readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(5) };

    public Task InitializeAsync()
    {
        server.Start();
        http.BaseAddress = new Uri($"http://127.0.0.1:{server.Port}/");
        return Task.CompletedTask;
    }

    public async Task DisposeAsync()
    {
        http.Dispose();
        await server.DisposeAsync();
    }

    // Raw requests for what HttpClient will not send: a pipelined pair and an oversized header.
    private async Task<string> ExchangeAsync(string request)
    {
        using var client = new TcpClient();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        await client.ConnectAsync(IPAddress.Loopback, server.Port, timeout.Token);
        var stream = client.GetStream();
        await stream.WriteAsync(Encoding.ASCII.GetBytes(request), timeout.Token);
        using var response = new MemoryStream();
        // This reads until the server closes the connection, so each raw request must end in a
        // close or a refusal. Otherwise the 5 s timeout ends it.
        await stream.CopyToAsync(response, timeout.Token);
        return Encoding.ASCII.GetString(response.ToArray());
    }

    [Fact]
    public async Task ListingIsACompatibleDisplayList()
    {
        var listing = await http.GetFromJsonAsync<DisplayListing>("viewer/v1/displays", ViewerProtocol.Json);

        Assert.True(ViewerProtocol.IsCompatible(listing!));
        // The order follows List(), and "gone" is listed even though it yields no frame.
        Assert.Equal(["one", "gone"], listing!.Displays.Select(display => display.Id));
    }

    [Fact]
    public async Task FrameCarriesJpegAndSequenceHeader()
    {
        using var response = await http.GetAsync("viewer/v1/frame?id=one");

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("image/jpeg", response.Content.Headers.ContentType?.MediaType);
        // xUnit gives each test a fresh Frames, so the first capture here is sequence 1.
        Assert.Equal("1", Assert.Single(response.Headers.GetValues("X-Theater-Frame")));
        Assert.Equal(Frames.Jpeg, await response.Content.ReadAsByteArrayAsync());
    }

    [Fact]
    public async Task RefusalsCarryTheirStatusCodes()
    {
        async Task<HttpStatusCode> Status(HttpMethod method, string path)
        {
            using var response = await http.SendAsync(new HttpRequestMessage(method, path));
            return response.StatusCode;
        }

        Assert.Equal(HttpStatusCode.NotFound, await Status(HttpMethod.Get, "viewer/v1/frame?id=none"));
        Assert.Equal(HttpStatusCode.NotFound, await Status(HttpMethod.Get, "viewer/v2/displays"));
        // A listed display with no frame is 503, kept apart from the 404 for an unknown id.
        Assert.Equal(HttpStatusCode.ServiceUnavailable, await Status(HttpMethod.Get, "viewer/v1/frame?id=gone"));
        Assert.Equal(HttpStatusCode.MethodNotAllowed, await Status(HttpMethod.Post, "viewer/v1/displays"));
        // Exactly 8192 bytes without an end of header: the server has read all of it when it refuses.
        var head = "GET /viewer/v1/displays HTTP/1.1\r\nX-Pad: ";
        Assert.StartsWith("HTTP/1.1 431 ", await ExchangeAsync(head.PadRight(8192, 'a')));
    }

    [Fact]
    public async Task KeepAliveConnectionServesSeveralFrames()
    {
        var response = await ExchangeAsync(
            "GET /viewer/v1/frame?id=one HTTP/1.1\r\nHost: x\r\n\r\n" +
            "GET /viewer/v1/frame?id=one HTTP/1.1\r\nHost: x\r\nConnection: close\r\n\r\n");

        // Splitting on the status line gives one more part than there are matches, so two
        // responses came back on one connection.
        Assert.Equal(2, response.Split("HTTP/1.1 200 OK").Length - 1);
        // Sequences 1 and 2 show that each request captured its own frame. The first kept the
        // connection alive, and the second honoured close.
        Assert.Contains("Connection: keep-alive\r\nX-Theater-Frame: 1\r\n", response);
        Assert.Contains("Connection: close\r\nX-Theater-Frame: 2\r\n", response);
    }

    [Fact]
    public void CompatibilityNeedsOurProtocolVersionAndDisplayIds()
    {
        RemoteDisplay[] displays = [new("a", "A", 1, 1)];

        Assert.True(ViewerProtocol.IsCompatible(new DisplayListing(ViewerProtocol.Name, ViewerProtocol.Version, "pc", displays)));
        Assert.False(ViewerProtocol.IsCompatible(new DisplayListing("Other", ViewerProtocol.Version, "pc", displays)));
        // The version must match exactly, so a newer listing is refused as well.
        Assert.False(ViewerProtocol.IsCompatible(new DisplayListing(ViewerProtocol.Name, ViewerProtocol.Version + 1, "pc", displays)));
        // A blank display id makes the whole listing incompatible.
        Assert.False(ViewerProtocol.IsCompatible(new DisplayListing(ViewerProtocol.Name, ViewerProtocol.Version, "pc", [new(" ", "A", 1, 1)])));
    }

    private sealed class Frames : IDisplayFrames
    {
        public static readonly byte[] Jpeg = [0xFF, 0xD8, 1, 2, 3, 0xFF, 0xD9];
        private int sequence;

        public IReadOnlyList<RemoteDisplay> List() => [new("one", "One", 1920, 1080), new("gone", "Gone", 800, 600)];

        // "gone" is listed but yields no frame, as a display unplugged between listing and capture.
        public Task<EncodedFrame?> CaptureAsync(string displayId, CancellationToken cancellationToken) =>
            Task.FromResult(displayId == "one" ? new EncodedFrame(Jpeg, (++sequence).ToString()) : null);

        public void Dispose() { }
    }
}
