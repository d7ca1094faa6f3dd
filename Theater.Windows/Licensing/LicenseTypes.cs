namespace Theater.Windows.Licensing;

/// <summary>Where the activation file lives. Read returns null when there is none.</summary>
public interface ILicenseStorage
{
    byte[]? Read();
    void Save(byte[] data);
}

/// <summary>The device a licence is bound to: Binding identifies it, Prove shows it is still here.</summary>
public interface ILicenseDevice
{
    byte[] Binding(bool create);
    void Prove(byte[] binding);
}

/// <summary>The signed part of a licence. Fields left out of the file keep their empty defaults,
/// so they fail the format checks instead of passing as null.</summary>
public sealed class LicensePayload
{
    public int Version { get; init; }
    public string Product { get; init; } = "";
    public string Entitlement { get; init; } = "";
    public string BindingScheme { get; init; } = "";
    public byte[] Binding { get; init; } = [];
}

public enum AccessState { Demo, Licensed }

public enum LicenseError { Malformed, Unsupported, Signature, Device, MissingKey, Provider, Storage, Configuration }

/// <summary>A typed licence refusal. TextKey names the UiText entry that explains it.</summary>
public sealed class LicenseException : Exception
{
    public LicenseException(LicenseError error) : base("licenseError" + error)
    {
        Error = error;
    }

    public LicenseError Error { get; }

    public string TextKey => "licenseError" + Error;
}
