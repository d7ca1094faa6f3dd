using System.Text;
using Theater.Windows.Models;
using Theater.Windows.Services;
using Xunit;

namespace Theater.Tests;

public sealed class ScoreServiceTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("theater-score-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    private static TheaterProject Project(params int[] columns) => new()
    {
        Title = "Play",
        Cues = columns.Select(column => new TheaterCue { ColumnIndex = column, CueText = "old" }).ToList(),
    };

    [Fact]
    public void ImportFileReadsNumberedStepsFromAWindows1251File()
    {
        var project = Project(1, 2, 3);
        var path = Path.Combine(folder, "score.txt");
        // .NET offers code page 1251 only after this provider is registered.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        // Text before the first marker is dropped. Both "1)" and "(2)" start a step, and a bare
        // "22" does not.
        File.WriteAllBytes(path, Encoding.GetEncoding(1251).GetBytes("Пролог\n1) Свет\nзанавес\n(2) Музыка\n22 не маркер\n"));

        // The count covers only the steps that were applied. Column 3 gets no step and keeps
        // "old".
        Assert.Equal(2, ScoreService.ImportFile(project, path));
        // A continuation line joins its step with "\n".
        Assert.Equal("Свет\nзанавес", project.Cues[0].CueText);
        // A bare number starts no block, so it stays inside step 2's text.
        Assert.Equal("Музыка\n22 не маркер", project.Cues[1].CueText);
        Assert.Equal("old", project.Cues[2].CueText);
    }

    [Fact]
    public void ImportStripsPunctuationAfterClMarkersOfAnyCase()
    {
        var project = Project(1, 3);

        // Zero padding, case, and the dot, dash, colon and spaces after the marker are all
        // ignored, so "CL01." matches column 1.
        Assert.Equal(2, ScoreService.Import(project, "CL01. — Light up\ncl3: Fade"));
        Assert.Equal("Light up", project.Cues[0].CueText);
        Assert.Equal("Fade", project.Cues[1].CueText);
    }

    [Fact]
    public void ImportRefusesTextWithoutMarkersOrWithoutMatchingColumns()
    {
        var project = Project(1);

        // Text with no marker is refused, and so is a marker that names no existing column.
        Assert.Throws<InvalidDataException>(() => ScoreService.Import(project, "just prose\n22 nothing"));
        Assert.Throws<InvalidDataException>(() => ScoreService.Import(project, "5) no such column"));
        // A refused import changes no cue text.
        Assert.Equal("old", project.Cues[0].CueText);
    }

    [Fact]
    public void ImportArenaNotesReadsNoteAttributesAndTextElements()
    {
        var project = Project(1, 2);
        var path = Path.Combine(folder, "show.avc");
        File.WriteAllText(path, """
            <?xml version="1.0" encoding="utf-8"?>
            <Composition name="Show">
              <Notes><Note text="1) Open curtain" /><Text>2) Blackout</Text><Note value="  " /></Notes>
            </Composition>
            """);

        // Both the text attribute of a Note and the content of a Text element are read. A
        // whitespace-only value contributes nothing.
        Assert.Equal(2, ScoreService.ImportArenaNotes(project, path));
        Assert.Equal("Open curtain", project.Cues[0].CueText);
        Assert.Equal("Blackout", project.Cues[1].CueText);

        File.WriteAllText(path, "<Composition><Notes><Note text=\" \" /></Notes></Composition>");
        // Notes that are all blank count as no markers.
        Assert.Throws<InvalidDataException>(() => ScoreService.ImportArenaNotes(project, path));
    }

    [Fact]
    public void ExportImportsAgainIncludingEmptyCues()
    {
        // Column 7 exports as "CL07.", so two digits is a minimum width: 123 keeps all three. A
        // blank cue is still exported and counted.
        var project = Project(1, 7, 123);
        project.Cues[0].CueText = "First\nsecond line";
        project.Cues[1].CueText = "  ";
        project.Cues[2].CueText = "Last";
        var text = ScoreService.Export(project);
        foreach (var cue in project.Cues) cue.CueText = "changed";

        Assert.Equal(3, ScoreService.Import(project, text));
        // Line endings are normalised because Export may write platform newlines. The blank cue
        // comes back as "".
        Assert.Equal(["First\nsecond line", "", "Last"], project.Cues.Select(cue => cue.CueText.ReplaceLineEndings("\n")));
        Assert.Contains("CL07.", text);
    }
}
