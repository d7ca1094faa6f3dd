namespace Theater.Windows.Services;

/// <summary>
/// Timestamped lines in %LOCALAPPDATA%\Theater\diagnostic.log. Logging is called from catch blocks
/// and shutdown paths, so it must never throw itself.
/// </summary>
public static class DiagnosticLog
{
    private const long MaximumLength = 5 * 1024 * 1024;
    private static readonly object Gate = new();
    private static readonly string LogPath =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Theater", "diagnostic.log");

    public static void Write(string message) => Append(message);

    public static void Write(string message, Exception exception) => Append(message + " · " + exception);

    private static void Append(string text)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
                // One previous generation is kept so the log cannot grow without bound.
                var current = new FileInfo(LogPath);
                if (current.Exists && current.Length > MaximumLength) File.Move(LogPath, LogPath + ".old", overwrite: true);
                File.AppendAllText(LogPath, $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz} {text}{Environment.NewLine}");
            }
        }
        catch
        {
            // Nothing sensible remains when the log itself cannot be written.
        }
    }
}
