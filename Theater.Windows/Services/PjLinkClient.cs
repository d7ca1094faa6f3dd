using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Theater.Windows.Models;

namespace Theater.Windows.Services;

/// <summary>
/// PJLink class 1 AV mute over TCP. Each command gets its own connection, so every command is
/// the first after the greeting and carries the authentication digest when one is asked for.
/// </summary>
public static class PjLinkClient
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(3);

    public static async Task<ProjectorSnapshot> QueryAsync(ProjectorConfiguration projector, CancellationToken token = default)
    {
        var answer = await SendAsync(projector, "%1AVMT ?", token);
        if (Issue(answer) is { } issue) return issue;
        return answer switch
        {
            "30" or "21" => new ProjectorSnapshot { Shutter = ProjectorShutterState.Open, UsesCombinedMute = answer == "30" },
            "31" or "11" => new ProjectorSnapshot { Shutter = ProjectorShutterState.Closed, UsesCombinedMute = answer == "31" },
            _ => new ProjectorSnapshot { Shutter = ProjectorShutterState.Unknown, DeviceIssue = "unexpected answer " + answer },
        };
    }

    public static async Task<ProjectorSnapshot> SetShutterAsync(ProjectorConfiguration projector, bool closed, CancellationToken token = default)
    {
        var answer = await SendAsync(projector, closed ? "%1AVMT 31" : "%1AVMT 30", token);
        // The read-back is the truth: a projector may answer OK and still refuse in its current mode.
        return Issue(answer) ?? await QueryAsync(projector, token);
    }

    private static ProjectorSnapshot? Issue(string answer) => answer switch
    {
        "ERR1" => Failed("undefined command"),
        "ERR2" => Failed("out of parameter"),
        "ERR3" => Failed("unavailable time"),
        "ERR4" => Failed("projector failure"),
        _ => null,
    };

    private static ProjectorSnapshot Failed(string issue) => new() { Shutter = ProjectorShutterState.Unknown, DeviceIssue = issue };

    /// <summary>Returns the text after '=' in the projector's answer.</summary>
    private static async Task<string> SendAsync(ProjectorConfiguration projector, string command, CancellationToken token)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(Timeout);
        try
        {
            using var tcp = new TcpClient();
            await tcp.ConnectAsync(projector.Host, projector.Port, timeout.Token);
            var stream = tcp.GetStream();
            var greeting = await ReadLineAsync(stream, timeout.Token);
            var digest = "";
            if (greeting.StartsWith("PJLINK 1 ", StringComparison.OrdinalIgnoreCase))
                digest = Convert.ToHexStringLower(MD5.HashData(Encoding.ASCII.GetBytes(greeting[9..].Trim() + projector.Password)));
            else if (!greeting.StartsWith("PJLINK 0", StringComparison.OrdinalIgnoreCase))
                throw (Exception?)Unauthorized(greeting) ?? new IOException("Unexpected PJLink greeting: " + greeting);
            await stream.WriteAsync(Encoding.ASCII.GetBytes(digest + command + "\r"), timeout.Token);
            var answer = await ReadLineAsync(stream, timeout.Token);
            if (Unauthorized(answer) is { } refused) throw refused;
            var equals = answer.IndexOf('=');
            return equals < 0 ? answer : answer[(equals + 1)..].Trim().ToUpperInvariant();
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            throw new TimeoutException($"Projector {projector.Host}:{projector.Port} did not answer within {Timeout.TotalSeconds:0} s.");
        }
    }

    private static UnauthorizedAccessException? Unauthorized(string line) =>
        line.EndsWith("ERRA", StringComparison.OrdinalIgnoreCase)
            ? new UnauthorizedAccessException("PJLink authentication failed: check the projector password.") : null;

    // PJLink ends lines with CR alone; StreamReader would wait for a possible LF that never comes.
    private static async Task<string> ReadLineAsync(NetworkStream stream, CancellationToken token)
    {
        var line = new StringBuilder();
        var one = new byte[1];
        while (line.Length < 256)
        {
            if (await stream.ReadAsync(one, token) == 0) throw new IOException("The projector closed the connection.");
            if (one[0] == '\r') return line.ToString();
            if (one[0] != '\n') line.Append((char)one[0]);
        }
        throw new IOException("The projector sent an overlong line.");
    }
}
