namespace Theater.Windows.Licensing;

/// <summary>
/// The licence window's operations over one LicenseAccess. Refusals never throw: they end in
/// ErrorKey (a UiText key) and the state stays what it was.
/// </summary>
public sealed class LicenseController
{
    public LicenseController(LicenseAccess access)
    {
        Access = access;
    }

    public static LicenseController ForCurrentUser() => new(new LicenseAccess(
        new WindowsLicenseDevice(),
        new FileLicenseStorage(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Theater", "license.theaterlicense")),
        LicenseFormat.IssuerKeys));

    public LicenseAccess Access { get; }
    public AccessState State => Access.State;
    public string? ErrorKey { get; private set; }
    public event Action? Changed;

    public bool Restore() => Run(Access.Restore);

    public bool Retry() => Restore();

    public bool SaveRequest(string path) => Run(() => File.WriteAllBytes(path, Access.Request()));

    public bool Import(string path) => Run(() => Access.Activate(LicenseFormat.Read(path)));

    private bool Run(Action operation)
    {
        try
        {
            operation();
            ErrorKey = null;
            return true;
        }
        catch (LicenseException e)
        {
            ErrorKey = e.TextKey;
            return false;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            ErrorKey = "licenseErrorStorage";
            return false;
        }
        finally
        {
            Changed?.Invoke();
        }
    }
}
