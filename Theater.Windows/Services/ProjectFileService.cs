using System.Text.Json;
using Theater.Windows.Licensing;
using Theater.Windows.Models;

namespace Theater.Windows.Services;

/// <summary>Reads and writes .rtheater project files (indented JSON).</summary>
public static class ProjectFileService
{
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        AllowTrailingCommas = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
    };

    public static string DefaultDirectory =>
        Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Theater")).FullName;

    public static async Task<TheaterProject> LoadAsync(string path, CancellationToken token = default)
    {
        await using var stream = File.OpenRead(path);
        return await JsonSerializer.DeserializeAsync<TheaterProject>(stream, Options, token)
            ?? throw new InvalidDataException($"'{path}' holds no project.");
    }

    public static async Task SaveAsync(TheaterProject project, string path, LicenseAccess access)
    {
        // The gate comes before any file is touched, so a refused save leaves the disk as it was.
        access.RequireProjectSave();
        var target = Path.GetFullPath(path);
        // Written beside the target so the final move stays on one volume and replaces it whole.
        var temporary = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                await JsonSerializer.SerializeAsync(stream, project, Options);
                stream.Flush(true);
            }
            File.Move(temporary, target, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }
}
