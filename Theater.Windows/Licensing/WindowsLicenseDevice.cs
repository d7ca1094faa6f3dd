using System.Security.Cryptography;

namespace Theater.Windows.Licensing;

/// <summary>
/// Binds a licence to a per-user, non-exportable CNG ECDSA P-256 key, held by the TPM where there is
/// one. The binding is the SHA-256 of the key's public blob; the private key never leaves the provider.
/// </summary>
public sealed class WindowsLicenseDevice : ILicenseDevice
{
    private const string KeyName = "Theater.LicenseDevice";
    // A TPM that is present but busy must fail as Provider (retry), not fall back to software and
    // create a second, different key.
    private const int DeviceNotReady = unchecked((int)0x80090030);
    private static readonly CngProvider Tpm = new("Microsoft Platform Crypto Provider");

    public byte[] Binding(bool create) => Guard(() =>
    {
        using var key = Open(create);
        return Hash(key);
    });

    public void Prove(byte[] binding) => Guard(() =>
    {
        using var key = Open(false);
        // Signing shows the private key is usable here, not just that a public blob can be read.
        using var signer = new ECDsaCng(key);
        var challenge = RandomNumberGenerator.GetBytes(32);
        var signature = signer.SignData(challenge, HashAlgorithmName.SHA256);
        using var verifier = ECDsa.Create(signer.ExportParameters(false));
        if (!verifier.VerifyData(challenge, signature, HashAlgorithmName.SHA256) ||
            !CryptographicOperations.FixedTimeEquals(Hash(key), binding))
            throw new LicenseException(LicenseError.Device);
        return true;
    });

    private static CngKey Open(bool create)
    {
        var software = CngProvider.MicrosoftSoftwareKeyStorageProvider;
        var home = software;
        try
        {
            if (CngKey.Exists(KeyName, Tpm)) return CngKey.Open(KeyName, Tpm);
            home = Tpm;
        }
        catch (CryptographicException e) when (e.HResult != DeviceNotReady)
        {
            // The TPM provider does not open: this machine has none, the software provider holds the key.
        }
        if (CngKey.Exists(KeyName, software)) return CngKey.Open(KeyName, software);
        if (!create) throw new LicenseException(LicenseError.MissingKey);
        return CngKey.Create(CngAlgorithm.ECDsaP256, KeyName,
            new CngKeyCreationParameters { Provider = home, KeyUsage = CngKeyUsages.Signing, ExportPolicy = CngExportPolicies.None });
    }

    private static byte[] Hash(CngKey key) => SHA256.HashData(key.Export(CngKeyBlobFormat.EccPublicBlob));

    private static T Guard<T>(Func<T> operation)
    {
        try { return operation(); }
        catch (Exception e) when (e is CryptographicException or PlatformNotSupportedException)
        {
            throw new LicenseException(LicenseError.Provider);
        }
    }
}
