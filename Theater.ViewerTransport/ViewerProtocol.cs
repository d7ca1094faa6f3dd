/*
 * Shared constants and helpers that set how a viewer reaches a host, names displays and requests
 * frames. HostAddress builds the host's base URI, FrameAddress adds a per-display frame query, and
 * IsCompatible checks a DisplayListing before its displays are used.
 */
using System.Text.Json;

namespace Theater.ViewerTransport;

public static class ViewerProtocol
{
    public const int Port = 9090;
    public const string Name = "Theater.Windows.ViewerHost";
    public const string SourceKind = "windowsDisplay";
    public const int Version = 1;
    public const int MaximumFramesPerSecond = 25;
    public const int MaximumJpegBytes = 2 * 1024 * 1024;
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static bool IsLocalOnly(string kind) =>
        string.Equals(kind, SourceKind, StringComparison.OrdinalIgnoreCase) ||
        string.Equals(kind, "relay", StringComparison.OrdinalIgnoreCase);

    public static Uri HostAddress(string arenaAddress)
    {
        var text = arenaAddress.Trim();
        if (!text.Contains("://", StringComparison.Ordinal)) text = "http://" + text;
        var uri = new Uri(text, UriKind.Absolute);
        if (uri.Scheme is not ("http" or "https")) throw new ArgumentException("Arena address must use HTTP or HTTPS.");
        return new UriBuilder("http", uri.Host, Port).Uri;
    }

    public static string NdiId(string identifier)
    {
        // The result is "ndi:" plus 64 uppercase hex digits of the SHA-256 of the UTF-8 text, so
        // equal identifiers always give the same id.
        var bytes = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(identifier));
        return "ndi:" + Convert.ToHexString(bytes);
    }

    public static bool IsNdiId(string identifier) => identifier.StartsWith("ndi:", StringComparison.Ordinal);

    public static Uri FrameAddress(Uri host, string id)
    {
        return new Uri(host, "viewer/v1/frame?id=" + Uri.EscapeDataString(id));
    }

    public static bool IsCompatible(DisplayListing listing) =>
        listing.Protocol == Name && listing.Version == Version && listing.Displays?.Count <= 256
        && listing.Displays.All(display => !string.IsNullOrWhiteSpace(display.Id));
}

public sealed record RemoteDisplay(string Id, string Name, int Width, int Height);
public sealed record DisplayListing(string Protocol, int Version, string MachineName, IReadOnlyList<RemoteDisplay> Displays);
public sealed record EncodedFrame(byte[] Jpeg, string Sequence);
