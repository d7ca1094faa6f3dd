/*
 * Reads a cue score from a plain text file or an Arena XML file, splits it into blocks at step and
 * CL markers, and writes each block's text into the project's cue whose ColumnIndex equals the
 * block's number. ImportFile and ImportArenaNotes only turn their input into one string for
 * Import, which does the matching and throws InvalidDataException when no marker is found or no
 * cue is updated. Export writes cues as "CLnn." lines that Import reads as explicit markers, so an
 * exported score can be imported again.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using Theater.Windows.Models;

namespace Theater.Windows.Services;

// Score import replaces text only. It recognises numbered-step blocks ("1) …", "2. …", "(3) …")
// and explicit "CL1 …" blocks. Bare-number blocks ("22 …") are not markers.
public static partial class ScoreService {
    // A marker is an explicit "CL<number>" marker, or a numbered step that starts a block:
    // "1) …" / "1. …" / "1: …" / "(1) …" / "1)\n" with an optional №. The match's "number"
    // group is the step's number; steps that match no Column are skipped.
    [GeneratedRegex(@"(?im)^[\t ]*(?:CL[\t ]*(?<number>\d+)(?![\p{L}\p{N}_])|(?:№[\t ]*)?(?:\((?<number>\d+)\)|(?<number>\d+)[\t ]*[.):\-–—])(?=[\t ]|\r?$)[\t ]*)", RegexOptions.CultureInvariant)]
    private static partial Regex MarkerRegex();

    /// <summary>
    /// The encoding is chosen by Decode from the raw bytes rather than by a reader default.
    /// </summary>
    public static int ImportFile(TheaterProject project, string path)
        => Import(project, Decode(File.ReadAllBytes(path)));

    public static int ImportArenaNotes(TheaterProject project, string path)
    {
        // DTDs are ignored and no resolver is set, so no external entities are resolved while
        // parsing.
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
        using var reader = XmlReader.Create(path, settings);
        var doc = XDocument.Load(reader, LoadOptions.PreserveWhitespace);
        // Takes Note and Text elements at any depth under any Notes element; each gives its text
        // or value attribute if present, else its inner text, and blank results are dropped.
        // Joining with \n keeps markers at line starts, where the multiline ^ can match them.
        var lines = doc.Descendants()
            .Where(element => element.Name.LocalName == "Notes")
            .SelectMany(element => element.DescendantsAndSelf())
            .Where(element =>
            {
                var name = element.Name.LocalName;
                return name is "Note" or "Text";
            })
            .Select(element => element.Attributes().FirstOrDefault(attribute =>
            {
                var name = attribute.Name.LocalName;
                return name is "text" or "value";
            })?.Value ?? element.Value)
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .ToList();
        if (lines.Count == 0)
        {
            throw new InvalidDataException("No composition Notes were found in the Arena file.");
        }

        return Import(project, string.Join("\n", lines));
    }

    public static int Import(TheaterProject project, string text)
    {
        var matches = MarkerRegex().Matches(text);
        if (matches.Count == 0)
        {
            throw new InvalidDataException("No numbered steps or CL markers were found.");
        }

        var updated = 0;
        for (var index = 0; index < matches.Count; index++)
        {
            // A digit run too large for int fails to parse, and that block is skipped.
            if (!int.TryParse(matches[index].Groups["number"].Value, out var number))
            {
                continue;
            }

            // A block runs from the end of its marker to the start of the next marker, or to the
            // end of the text; text before the first marker is never assigned.
            var start = matches[index].Index + matches[index].Length;
            var end = index + 1 < matches.Count ? matches[index + 1].Index : text.Length;

            var marker = matches[index].Value.TrimStart();
            // CL markers are never case-sensitive: "Cl01" must read exactly like "CL01".
            var isExplicitMarker = marker.StartsWith("CL", StringComparison.OrdinalIgnoreCase);
            // A CL marker stops before the punctuation that follows it, so "CL01. Lights up"
            // leaves ". Lights up", which CleanCueText reduces to "Lights up"; "01" parses as 1.
            var cueText = isExplicitMarker
                ? CleanCueText(text[start..end])
                : text[start..end].Trim();
            // When several cues share a ColumnIndex, only the last is updated; a step number
            // repeated in the text overwrites the earlier block and is counted again in updated.
            var cue = project.Cues.LastOrDefault(item => item.ColumnIndex == number);
            if (cue is not null)
            {
                cue.CueText = cueText;
                updated++;
            }
        }

        if (updated == 0)
        {
            throw new InvalidDataException("Step numbers do not match any Column in the composition.");
        }

        return updated;
    }

    public static string Export(TheaterProject project)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"ПАРТИТУРА спектакля \"{project.Title}\"");
        sb.AppendLine();
        foreach (var cue in project.Cues)
        {
            // Two-digit padding gives "CL05." for column 5; an empty cue yields the marker alone.
            var marker = $"CL{cue.ColumnIndex:00}.";
            var text = cue.CueText.Trim();
            sb.AppendLine(string.IsNullOrWhiteSpace(text) ? marker : marker + " " + text);
            sb.AppendLine();
        }

        return sb.ToString();
    }

    private static string CleanCueText(string value)
    {
        var clean = value.Trim();
        // Strips leading punctuation and symbols one at a time, with any whitespace after each, so
        // "— «Text»" becomes "Text»"; a value made only of punctuation becomes empty.
        while (clean.Length > 0 && char.GetUnicodeCategory(clean, 0) is
            UnicodeCategory.DashPunctuation or UnicodeCategory.OpenPunctuation or
            UnicodeCategory.ClosePunctuation or UnicodeCategory.ConnectorPunctuation or
            UnicodeCategory.InitialQuotePunctuation or UnicodeCategory.FinalQuotePunctuation or UnicodeCategory.OtherPunctuation or
            UnicodeCategory.MathSymbol or UnicodeCategory.CurrencySymbol or
            UnicodeCategory.ModifierSymbol or UnicodeCategory.OtherSymbol)
        {
            clean = clean[1..].TrimStart();
        }

        return clean.Trim();
    }

    private static string Decode(byte[] data)
    {
        // Byte-order marks for UTF-16 LE, UTF-16 BE and UTF-8 select the encoding and are left out
        // of the decoded text.
        if (data.Length >= 2 && data[0] == 0xFF && data[1] == 0xFE)
        {
            return Encoding.Unicode.GetString(data, 2, data.Length - 2);
        }

        if (data.Length >= 2 && data[0] == 0xFE && data[1] == 0xFF)
        {
            return Encoding.BigEndianUnicode.GetString(data, 2, data.Length - 2);
        }

        if (data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF)
        {
            return Encoding.UTF8.GetString(data, 3, data.Length - 3);
        }

        try
        {
            // Without a mark, strict UTF-8 throws on invalid bytes, and only then is code page
            // 1251 used; its provider must be registered before GetEncoding can supply it.
            return new UTF8Encoding(false, true).GetString(data);
        }
        catch (DecoderFallbackException)
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            return Encoding.GetEncoding(1251).GetString(data);
        }
    }
}
