// Saving a new activation keeps the existing license on disk until a complete
// new candidate has been written and flushed. File.Replace then swaps the
// completed candidate into place.

namespace Theater.Windows.Licensing;

/// <summary>On-disk storage for the activation file. A missing file or
/// directory reads as no activation.</summary>
public sealed class FileLicenseStorage : ILicenseStorage
{
    private readonly string path;

    public FileLicenseStorage(string path)
    {
        this.path = path;
    }

    public byte[] Read()
    {
        try
        {
            return LicenseFormat.Read(path);
        }
        catch (FileNotFoundException)
        {
            // No activation file is a normal, silent demo start.
            return null;
        }
        catch (DirectoryNotFoundException)
        {
            return null;
        }
    }

    public void Save(byte[] data)
    {
        // Creates the folder on first activation so the candidate file can be written.
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // A unique name per save keeps concurrent saves from sharing one candidate file.
        string candidate = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (FileStream stream = new FileStream(
                       candidate, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(data);
                // Flushes to disk before the swap, so a crash cannot leave a half-written file in
                // place of the old license.
                stream.Flush(true);
            }
            // File.Replace needs an existing destination, so the first save moves the file
            // instead.
            if (File.Exists(path))
                File.Replace(candidate, path, null);
            else
                File.Move(candidate, path);
        }
        finally
        {
            // Removes the candidate only when the swap or move did not consume it, for example
            // after a write failure.
            if (File.Exists(candidate)) File.Delete(candidate);
        }
    }
}
