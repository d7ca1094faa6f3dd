using System.Collections.ObjectModel;
using System.Security.Cryptography;
using System.Text.Json;

namespace Theater.Windows.Licensing;

/// <summary>
/// The .theaterlicense file is UTF-8 JSON {"payload", "key", "signature"}: payload is the base64 of
/// the payload JSON, key names the issuer key, signature is ECDSA P-256 / SHA-256 (IEEE P1363) over
/// the payload bytes exactly as stored, so no re-serialisation can change what was signed.
/// </summary>
public static class LicenseFormat
{
    public const int Version = 1;
    public const string Product = "Theater.Windows";
    public const string Entitlement = "full";
    public const string BindingScheme = "windows-cng-ecdsa-p256-sha256";
    // A licence is a few hundred bytes; the cap keeps a wrongly chosen large file out of memory.
    private const int MaximumBytes = 64 * 1024;
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Issuer public keys (SubjectPublicKeyInfo) by name. The production issuer public key is not
    /// part of this source: the set is empty, so every licence is refused with Configuration and
    /// the program stays in demo.
    /// </summary>
    public static IReadOnlyDictionary<string, byte[]> IssuerKeys { get; } = ReadOnlyDictionary<string, byte[]>.Empty;

    public static byte[] Read(string path)
    {
        using var stream = File.OpenRead(path);
        if (stream.Length > MaximumBytes) throw new LicenseException(LicenseError.Malformed);
        var data = new byte[stream.Length];
        stream.ReadExactly(data);
        return data;
    }

    public static byte[] Request(byte[] binding) =>
        JsonSerializer.SerializeToUtf8Bytes(new { version = Version, product = Product, bindingScheme = BindingScheme, binding }, Json);

    public static LicensePayload Verify(byte[] data, IReadOnlyDictionary<string, byte[]> keys)
    {
        Envelope? envelope;
        LicensePayload? payload;
        try
        {
            envelope = JsonSerializer.Deserialize<Envelope>(data, Json);
            payload = envelope?.Payload is { } bytes ? JsonSerializer.Deserialize<LicensePayload>(bytes, Json) : null;
        }
        catch (JsonException)
        {
            throw new LicenseException(LicenseError.Malformed);
        }
        if (envelope?.Payload is null || envelope.Key is null || envelope.Signature is null || payload is null)
            throw new LicenseException(LicenseError.Malformed);

        // The binding scheme hashes with SHA-256, so any other length cannot be ours; an explicit
        // null in the file overrides the empty default and is refused the same way.
        if (payload.Version != Version || payload.Product != Product || payload.Entitlement != Entitlement ||
            payload.BindingScheme != BindingScheme || payload.Binding?.Length != 32)
            throw new LicenseException(LicenseError.Unsupported);

        if (keys.Count == 0) throw new LicenseException(LicenseError.Configuration);
        if (!keys.TryGetValue(envelope.Key, out var publicKey)) throw new LicenseException(LicenseError.Signature);

        using var issuer = ECDsa.Create();
        try { issuer.ImportSubjectPublicKeyInfo(publicKey, out _); }
        catch (CryptographicException) { throw new LicenseException(LicenseError.Configuration); }
        if (!issuer.VerifyData(envelope.Payload, envelope.Signature, HashAlgorithmName.SHA256))
            throw new LicenseException(LicenseError.Signature);
        return payload;
    }

    // byte[] members read base64, so bad base64 surfaces as a JsonException like any other damage.
    private sealed record Envelope(byte[]? Payload, string? Key, byte[]? Signature);
}
