using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Theater.ViewerTransport;

namespace Theater.ViewerHost;

/// <summary>HTTP listener lifecycle, routing, and admission limits.</summary>
public sealed class ViewerServer : IAsyncDisposable
{
    public ViewerServer(IDisplayFrames frames, Action<string> log, int port = ViewerProtocol.Port, IPAddress? bindAddress = null)
    {
        this.frames = frames;
        this.log = log;
        listener = new TcpListener(bindAddress ?? IPAddress.Any, port);
    }

    public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;
    public Task Completion => accept ?? Task.CompletedTask;

    public void Start()
    {
        listener.Start(16);
        accept = AcceptAsync();
    }

    private async Task AcceptAsync()
    {
        try
        {
            while (!stop.IsCancellationRequested)
            {
                await connections.WaitAsync(stop.Token);
                TcpClient client;
                try { client = await listener.AcceptTcpClientAsync(stop.Token); }
                catch { connections.Release(); throw; }
                var id = Interlocked.Increment(ref nextRequest);
                var task = HandleAndReleaseAsync(client);
                requests[id] = task;
                _ = task.ContinueWith(_ => requests.TryRemove(id, out _),
                    CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            }
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
        catch (ObjectDisposedException) when (stop.IsCancellationRequested) { }
        catch (Exception ex) { log($"Listener failed: {ex}"); throw; }
    }

    private async Task HandleAndReleaseAsync(TcpClient client)
    {
        try { await HandleAsync(client); }
        finally { connections.Release(); }
    }

    private async Task HandleAsync(TcpClient client)
    {
        using (client)
        using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(stop.Token))
        {
            timeout.CancelAfter(TimeSpan.FromSeconds(5));
            var token = timeout.Token;
            try
            {
                client.NoDelay = true;
                await using var stream = client.GetStream();
                var pending = "";
                var buffer = new byte[1024];
                while (!stop.IsCancellationRequested)
                {
                    timeout.CancelAfter(TimeSpan.FromSeconds(5));
                    var header = pending.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                    while (header < 0 && pending.Length < 8192)
                    {
                        var read = await stream.ReadAsync(buffer, token);
                        if (read == 0) return;
                        pending += Encoding.ASCII.GetString(buffer, 0, read);
                        header = pending.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                    }
                    if (header < 0 || header + 4 > 8192)
                    {
                        await SendAsync(stream, 431, "text/plain", [], token); return;
                    }
                    var head = pending[..header];
                    pending = pending[(header + 4)..];
                    var lines = head.Split("\r\n");
                    var parts = lines[0].Split(' ');
                    if (parts.Length != 3 || parts[0] != "GET" || lines.Skip(1).Any(line =>
                        line.StartsWith("Transfer-Encoding:", StringComparison.OrdinalIgnoreCase) ||
                        (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase) &&
                         line[15..].Trim() != "0")))
                    {
                        await SendAsync(stream, 405, "text/plain", [], token); return;
                    }
                    var keepAlive = parts[2] == "HTTP/1.1" && !lines.Skip(1).Any(line =>
                        line.StartsWith("Connection:", StringComparison.OrdinalIgnoreCase) &&
                        line[11..].Trim().Equals("close", StringComparison.OrdinalIgnoreCase));
                    await slots.WaitAsync(token);
                    try
                    {
                        if (parts[1] == "/viewer/v1/displays")
                        {
                            var listing = new DisplayListing(
                                ViewerProtocol.Name,
                                ViewerProtocol.Version,
                                Environment.MachineName,
                                frames.List()
                            );
                            await SendAsync(stream, 200, "application/json",
                                JsonSerializer.SerializeToUtf8Bytes(listing, ViewerProtocol.Json), token);
                            return;
                        }
                        else if (parts[1].StartsWith("/viewer/v1/frame?id=", StringComparison.Ordinal))
                        {
                            var id = Uri.UnescapeDataString(
                                parts[1]["/viewer/v1/frame?id=".Length..]);
                            if (!frames.List().Any(display => display.Id == id))
                            {
                                await SendAsync(stream, 404, "text/plain", [], token); return;
                            }
                            var frame = await frames.CaptureAsync(id, token);
                            if (frame is null || frame.Jpeg.Length > ViewerProtocol.MaximumJpegBytes)
                            {
                                await SendAsync(stream, 503, "text/plain", [], token); return;
                            }
                            await SendAsync(stream, 200, "image/jpeg", frame.Jpeg, token, frame.Sequence, keepAlive);
                            if (!keepAlive) return;
                        }
                        else { await SendAsync(stream, 404, "text/plain", [], token); return; }
                    }
                    finally { slots.Release(); }
                }
            }
            catch (OperationCanceledException) { }
            catch (IOException) { }
            catch (SocketException) { }
            catch (Exception ex) { log($"Viewer request failed: {ex}"); }
        }
    }

    private static async Task SendAsync(NetworkStream stream, int status, string type, byte[] body,
        CancellationToken token, string? sequence = null, bool keepAlive = false)
    {
        var reason = status switch
        {
            200 => "OK", 404 => "Not Found", 405 => "Method Not Allowed",
            431 => "Request Header Fields Too Large", _ => "Service Unavailable",
        };
        var sequenceHeader = sequence is null ? "" : $"X-Theater-Frame: {sequence}\r\n";
        var header = Encoding.ASCII.GetBytes(
            $"HTTP/1.1 {status} {reason}\r\nContent-Type: {type}\r\n" +
            $"Content-Length: {body.Length}\r\nCache-Control: no-store\r\nConnection: {(keepAlive ? "keep-alive" : "close")}\r\n{sequenceHeader}\r\n");
        await stream.WriteAsync(header, token);
        await stream.WriteAsync(body, token);
    }

    public async ValueTask DisposeAsync()
    {
        stop.Cancel();
        listener.Stop();
        if (accept is not null)
        {
            try { await accept; }
            catch (Exception ex) { log($"Listener shutdown: {ex.Message}"); }
        }
        await Task.WhenAll(requests.Values.ToArray());
        frames.Dispose();
        slots.Dispose();
        connections.Dispose();
        stop.Dispose();
    }

    private readonly TcpListener listener;
    private readonly IDisplayFrames frames;
    private readonly Action<string> log;
    private Task? accept;
    private int nextRequest;
    private readonly CancellationTokenSource stop = new();
    private readonly SemaphoreSlim slots = new(16, 16);
    private readonly SemaphoreSlim connections = new(64, 64);
    private readonly ConcurrentDictionary<int, Task> requests = new();
}
