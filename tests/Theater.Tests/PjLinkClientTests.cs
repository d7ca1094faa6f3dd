using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Theater.Windows.Models;
using Theater.Windows.Services;
using Xunit;

namespace Theater.Tests;

public sealed class PjLinkClientTests
{
    /// <summary>A loopback projector: greets each connection, records the command line and
    /// answers it (a null greeting stays silent).</summary>
    internal sealed class Projector : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system choose a free port, and Configuration reads it back from the
        /// listener.
        /// </summary>
        private readonly TcpListener listener = new(IPAddress.Loopback, 0);
        public readonly ConcurrentQueue<string> Commands = new();

        public Projector(string? greeting, Func<string, string> answer)
        {
            listener.Start();
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    // Each connection is greeted, serves a single line, and is then closed. A
                    // client therefore needs a new connection for every command.
                    using var client = await listener.AcceptTcpClientAsync();
                    var stream = client.GetStream();
                    // This holds the connection silent for 10 s, well past the client timeout
                    // asserted below.
                    if (greeting == null) { await Task.Delay(10_000); continue; }
                    await stream.WriteAsync(Encoding.ASCII.GetBytes(greeting + "\r"));
                    var line = new StringBuilder();
                    // Bytes are read one at a time up to the carriage return, so the command is
                    // recorded without its terminator.
                    var one = new byte[1];
                    while (await stream.ReadAsync(one) == 1 && one[0] != '\r') line.Append((char)one[0]);
                    Commands.Enqueue(line.ToString());
                    await stream.WriteAsync(Encoding.ASCII.GetBytes(answer(line.ToString()) + "\r"));
                }
            });
        }

        public ProjectorConfiguration Configuration(string password = "") =>
            new() { Host = "127.0.0.1", Port = ((IPEndPoint)listener.LocalEndpoint).Port, Password = password };

        public void Dispose() => listener.Stop();
    }

    /// <summary>
    /// Only states that mute video read as Closed: "21" is Open even though it ends in 1. A leading
    /// 3 marks the combined mute.
    /// </summary>
    [Theory]
    [InlineData("30", ProjectorShutterState.Open, true)]
    [InlineData("21", ProjectorShutterState.Open, false)]
    [InlineData("31", ProjectorShutterState.Closed, true)]
    [InlineData("11", ProjectorShutterState.Closed, false)]
    public async Task QueryReadsTheMuteState(string state, ProjectorShutterState shutter, bool combined)
    {
        using var projector = new Projector("PJLINK 0", _ => "%1AVMT=" + state);
        var snapshot = await PjLinkClient.QueryAsync(projector.Configuration());
        Assert.Equal((shutter, combined, null), (snapshot.Shutter, snapshot.UsesCombinedMute, snapshot.DeviceIssue));
        Assert.Equal(["%1AVMT ?"], projector.Commands);
    }

    [Fact]
    public async Task SetClosesThenReadsBack()
    {
        // The set and the read-back arrive as two commands on two connections, in that order.
        using var projector = new Projector("PJLINK 0", command => command == "%1AVMT ?" ? "%1AVMT=31" : "%1AVMT=OK");
        var snapshot = await PjLinkClient.SetShutterAsync(projector.Configuration(), closed: true);
        Assert.Equal(ProjectorShutterState.Closed, snapshot.Shutter);
        Assert.Equal(["%1AVMT 31", "%1AVMT ?"], projector.Commands);
    }

    [Fact]
    public async Task AuthenticatedCommandsCarryTheDigestOfRandomAndPassword()
    {
        // The example from the PJLink specification.
        using var projector = new Projector("PJLINK 1 498e4a67", _ => "%1AVMT=30");
        var snapshot = await PjLinkClient.QueryAsync(projector.Configuration("JBMIAProjectorLink"));
        Assert.Equal(ProjectorShutterState.Open, snapshot.Shutter);
        // The digest is placed directly before the command, with no separator.
        Assert.Equal(["5d8409bc1c3fa39749434aa3a5c38682%1AVMT ?"], projector.Commands);
    }

    [Fact]
    public async Task AWrongPasswordIsUnauthorized()
    {
        using var projector = new Projector("PJLINK 1 498e4a67", _ => "PJLINK ERRA");
        // An ERRA answer must surface as UnauthorizedAccessException rather than as a device
        // issue.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => PjLinkClient.QueryAsync(projector.Configuration("wrong")));
    }

    [Fact]
    public async Task AnErrorAnswerBecomesADeviceIssue()
    {
        using var projector = new Projector("PJLINK 0", _ => "%1AVMT=ERR3");
        var snapshot = await PjLinkClient.SetShutterAsync(projector.Configuration(), closed: false);
        Assert.Equal((ProjectorShutterState.Unknown, "unavailable time"), (snapshot.Shutter, snapshot.DeviceIssue));
        // A failed set becomes a device issue with an Unknown shutter, and no read-back query
        // follows it.
        Assert.Equal(["%1AVMT 30"], projector.Commands);
    }

    [Fact]
    public async Task ASilentProjectorTimesOutWithinAFewSeconds()
    {
        using var projector = new Projector(null, _ => "");
        var clock = Stopwatch.StartNew();
        await Assert.ThrowsAsync<TimeoutException>(() => PjLinkClient.QueryAsync(projector.Configuration()));
        // The lower bound shows the client waited instead of failing at once. The upper bound
        // stays far below the 10 s stall.
        Assert.InRange(clock.Elapsed.TotalSeconds, 2, 5);
    }
}
