using System.Text.Json;
using Theater.Windows.Licensing;
using Theater.Windows.Models;
using Theater.Windows.Services;
using Xunit;

namespace Theater.Tests;

public sealed class ProjectFileServiceTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("theater-files-").FullName;

    public void Dispose() => Directory.Delete(folder, recursive: true);

    [Fact]
    public async Task DemoSaveIsRefusedBeforeAnythingIsWritten()
    {
        // Without a stored activation the access stays in Demo; neither double is ever asked.
        var demo = new LicenseAccess(null!, null!, new Dictionary<string, byte[]>());
        var path = Path.Combine(folder, "show.rtheater");
        // The refusal has to come before any file, including a temporary one, is created.
        var refusal = await Assert.ThrowsAsync<DemoRestrictionException>(() => ProjectFileService.SaveAsync(new TheaterProject(), path, demo));
        Assert.Equal("demoSaveBlocked", refusal.TextKey);
        Assert.Empty(Directory.EnumerateFileSystemEntries(folder));
    }

    [Fact]
    public async Task AProjectWrittenByTheSerializerLoadsBack()
    {
        var playhead = Guid.NewGuid();
        var project = new TheaterProject
        {
            Title = "Hamlet",
            PlayheadCueID = playhead,
            Cues = [new TheaterCue { Id = playhead, Title = "Ghost", Clips = [new TheaterClip { Id = "21", ParameterIDs = new() { Position = "31" } }],
                Actions = [new CueAction { Kind = CueActionKind.SendOSC, Value = "/go 1", ProjectorDelayTenths = 15 }] }],
            ExternalViewerSources = new() { [2] = new ViewerSourceReference { Kind = "windowsDisplay", Identifier = "DISPLAY2" } },
        };
        var path = Path.Combine(folder, "show.rtheater");
        // The file comes from JsonSerializer with default options rather than from
        // ProjectFileService, so loading must accept that form.
        await File.WriteAllTextAsync(path, JsonSerializer.Serialize(project, new JsonSerializerOptions { WriteIndented = true }));

        var loaded = await ProjectFileService.LoadAsync(path);
        Assert.Equal(("Hamlet", playhead), (loaded.Title, loaded.PlayheadCueID));
        var cue = Assert.Single(loaded.Cues);
        Assert.Equal(("Ghost", "31"), (cue.Title, cue.Clips[0].ParameterIDs.Position));
        // A SendOSC action keeps its delay too: 15 tenths is read back as EffectiveDelayTenths.
        Assert.Equal(("/go 1", 15), (cue.Actions[0].Value, cue.Actions[0].EffectiveDelayTenths));
        // System.Text.Json writes the integer dictionary key 2 as a string property name, and it
        // must load back as 2.
        Assert.Equal("DISPLAY2", loaded.ExternalViewerSources![2].Identifier);
    }
}
