namespace Theater.Windows.Licensing;

/// <summary>Current access answer. Stored activation data is only trusted after
/// the key signature and the device proof both pass.</summary>
public sealed class LicenseAccess
{
    private readonly ILicenseDevice device;
    private readonly ILicenseStorage storage;
    /// <summary>
    /// Key material keyed by name, passed to LicenseFormat.Verify on every verification path.
    /// </summary>
    private readonly IReadOnlyDictionary<string, byte[]> keys;
    // Accepted payloads are published as a single reference, so readers see
    // either the verified payload or none.
    private LicensePayload verified;

    public LicenseAccess(
        ILicenseDevice device,
        ILicenseStorage storage,
        IReadOnlyDictionary<string, byte[]> keys)
    {
        this.device = device;
        this.storage = storage;
        this.keys = keys;
    }

    /// <summary>
    /// Volatile read pairs with the volatile writes, so other threads see a fully published
    /// payload.
    /// </summary>
    public AccessState State =>
        Volatile.Read(ref verified) == null ? AccessState.Demo : AccessState.Licensed;

    public bool CanSaveProject => State == AccessState.Licensed;

    /// <summary>The project-save gate. Demo refuses with a typed error so the
    /// caller can show the save note and keep the program running.</summary>
    public void RequireProjectSave()
    {
        // The gate throws instead of returning a flag, so a save path cannot continue in Demo.
        if (!CanSaveProject)
            throw new DemoRestrictionException("demoSaveBlocked");
    }

    /// <summary>Returns the request to export. Without stored activation data a
    /// new request is formed from this device. With stored data, its signature
    /// is verified and this device must prove the binding before the request is
    /// returned. Neither path grants access locally.</summary>
    public byte[] Request()
    {
        // Missing file or directory comes back as null from storage; other read errors propagate
        // to the caller.
        byte[] stored = storage.Read();
        if (stored == null)
            return LicenseFormat.Request(device.Binding(true));

        // A verification failure throws here, before the device is ever queried.
        LicensePayload payload = LicenseFormat.Verify(stored, keys);

        // The device is only asked for proof after signature verification.
        device.Prove(payload.Binding);
        // The request reuses the stored binding, and verified is never set on this path.
        return LicenseFormat.Request(payload.Binding);
    }

    /// <summary>Restores a stored activation. Without stored data the state
    /// remains Demo.</summary>
    public void Restore()
    {
        byte[] data = storage.Read();
        if (data == null)
            return;

        // Failures throw and leave the state unchanged, so a bad or foreign activation file stays
        // in Demo.
        LicensePayload payload = LicenseFormat.Verify(data, keys);
        device.Prove(payload.Binding);
        Volatile.Write(ref verified, payload);
    }

    /// <summary>Manual activation. The data is verified against a device proof,
    /// saved, and only then enables Licensed.</summary>
    public void Activate(byte[] data)
    {
        // Verification and proof both precede any write, so rejected data never replaces a saved
        // activation.
        LicensePayload payload = LicenseFormat.Verify(data, keys);
        device.Prove(payload.Binding);

        // Licensed is only enabled once the data has been saved.
        try
        {
            storage.Save(data);
        }
        catch (IOException)
        {
            // Storage failures are reported as one typed error, and the state stays Demo because
            // verified has not been written yet.
            throw new LicenseException(LicenseError.Storage);
        }
        catch (UnauthorizedAccessException)
        {
            throw new LicenseException(LicenseError.Storage);
        }
        // Published last, so Licensed only follows a completed save.
        Volatile.Write(ref verified, payload);
    }
}

/// <summary>Typed refusal from the project-save gate. TextKey is an invariant
/// resource name; the consumer owns the localized copy.</summary>
public sealed class DemoRestrictionException : InvalidOperationException
{
    /// <summary>
    /// The text key doubles as the exception message, so logs show the key.
    /// </summary>
    public DemoRestrictionException(string textKey) : base(textKey)
    {
        TextKey = textKey;
    }

    public string TextKey { get; }
}
