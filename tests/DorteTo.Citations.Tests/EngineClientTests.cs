/*
 * Checks EngineClient against the real citation engine. It covers listing the bundled styles,
 * importing RIS, BibTeX and CSL-JSON text into records plus warnings, and formatting citations and
 * a bibliography as text and formatted runs. It also checks that the engine's refusals arrive as
 * exceptions with readable messages. Source and Cite build the CSL-JSON dictionaries and Citation
 * objects the format tests pass in, and AssertRuns checks that each rendered text matches its
 * runs.
 */
using System.Text.RegularExpressions;
using DorteTo.Word;
using DorteTo.Word.Companion;
using Xunit;

namespace DorteTo.Citations.Tests;

public class EngineClientTests
{
    /// <summary>
    /// The first character must be a letter or digit, followed by up to 159 letters, digits, dots,
    /// underscores or hyphens, so an id has 1 to 160 characters.
    /// </summary>
    private static readonly Regex IdRule = new("^[A-Za-z0-9][A-Za-z0-9._-]{0,159}$");

    /// <summary>
    /// Every author gets the given name "Ann", which is why entries read "Smith, A." in APA and
    /// "Bee A." in Vancouver. The year sits in the nested date-parts array as [[year]].
    /// </summary>
    private static Dictionary<string, object> Source(string id, string type, string title, string family, int year) => new()
    {
        ["id"] = id, ["type"] = type, ["title"] = title,
        ["author"] = new[] { new { family, given = "Ann" } },
        ["issued"] = new Dictionary<string, object> { ["date-parts"] = new[] { new[] { year } } }
    };

    /// <summary>
    /// Builds a citation holding a single item, rendered in the "default" display mode unless
    /// another mode is given.
    /// </summary>
    private static Citation Cite(string id, Dictionary<string, object> source, string mode = "default") =>
        new() { Id = id, DisplayMode = mode, Items = { new CitationItem { Source = source } } };

    /// <summary>
    /// Besides matching the concatenated runs, the text must hold no angle brackets, line breaks or
    /// "&amp;#" sequences, so markup and character escapes must already be resolved into plain
    /// characters.
    /// </summary>
    private static void AssertRuns(string text, List<RichRun> runs)
    {
        Assert.Equal(text, string.Concat(runs.Select(run => run.Text)));
        Assert.DoesNotMatch("[<>\r\n]|&#", text);
    }

    [Fact]
    public async Task StylesAreTheBundledOnesWithTheirTitles()
    {
        using var engine = new EngineClient();
        var styles = await engine.StylesAsync();
        Assert.Equal(new[] { "apa", "harvard1", "vancouver" }, styles.Select(style => style.Id).Order());
        Assert.Equal("APA Style 7th edition", styles.Single(style => style.Id == "apa").Title);
    }

    [Fact]
    public async Task ImportReadsRisBibTexAndJsonWithValidUniqueIdsAndWarnings()
    {
        using var engine = new EngineClient();
        // The second RIS entry has no TI line, so it is dropped and produces the only warning.
        var ris = await engine.ImportAsync("TY  - JOUR\nAU  - Smith, John\nTI  - A study\nPY  - 2019\nER  - \n\nTY  - BOOK\nAU  - Lee, Ann\nPY  - 2020\nER  - \n", ".ris");
        var record = Assert.Single(ris.Records);
        Assert.Equal("A study", record["title"]!.ToString());
        Assert.Matches(IdRule, record["id"]!.ToString()!);
        Assert.Contains("no title", Assert.Single(ris.Warnings));

        // The @string macro jt expands into the journal name, and "smith:2019" becomes
        // "smith_2019" because a colon breaks IdRule. The entry with an unclosed brace is reported
        // and skipped, and the @misc entry after it is still read.
        var bib = await engine.ImportAsync("@string{jt = \"J. Test\"}\n@article{smith:2019, author = {Smith, John}, title = {On \\emph{things}}, journal = jt, year = 2019}\n@book{broken, title = {Missing brace\n@misc{ok, title = {Fine}}\n", ".bib");
        Assert.Equal(new[] { "smith_2019", "ok" }, bib.Records.Select(data => data["id"]!.ToString()));
        Assert.Equal("J. Test", bib.Records[0]["container-title"]!.ToString());
        Assert.StartsWith("BibTeX entry \"broken\" could not be read", Assert.Single(bib.Warnings));

        // The bare 7 is not an object, so it is skipped with a warning, leaving four records.
        var json = await engine.ImportAsync("[{\"id\":\"kept\",\"type\":\"book\",\"title\":\"T\",\"note\":\"x\"},{\"id\":\"kept\",\"type\":\"book\",\"title\":\"T2\"},{\"id\":\"-bad id\",\"type\":\"book\",\"title\":\"T3\"},{\"type\":\"book\",\"title\":\"T4\"},7]", ".json");
        // The first record comes back unchanged, including the unknown "note" field and the key
        // order.
        Assert.Equal("{\"id\":\"kept\",\"type\":\"book\",\"title\":\"T\",\"note\":\"x\"}", System.Text.Json.JsonSerializer.Serialize(json.Records[0]));
        var ids = json.Records.Select(data => data["id"]!.ToString()!).ToList();
        // The repeated "kept" stays as is and "-bad id" becomes "bad_id". The id-less fourth
        // record is given an id of its own.
        Assert.Equal(new[] { "kept", "kept", "bad_id" }, ids.Take(3));
        Assert.All(ids, id => Assert.Matches(IdRule, id));
        // Four ids but three distinct values: only the two "kept" records share an id, so the
        // generated one clashes with nothing.
        Assert.Equal(3, ids.Distinct().Count());
        Assert.Contains("not a CSL-JSON object", Assert.Single(json.Warnings));

        // A single top-level object is accepted as a one-record import.
        var single = await engine.ImportAsync("{\"id\":\"one\",\"type\":\"book\",\"title\":\"T\"}", ".json");
        Assert.Equal("one", Assert.Single(single.Records)["id"]!.ToString());
    }

    [Fact]
    public async Task AuthorDateFormatGivesCitationsInOrderAndTheBibliographyAsRuns()
    {
        using var engine = new EngineClient();
        // The title carries inline <i> markup, which the bibliography check below relies on.
        var smith = Source("smith2019", "article-journal", "A study of <i>E. coli</i>", "Smith", 2019);
        var lee = Source("lee2020", "book", "A handbook", "Lee", 2020);
        var located = Cite("c1", smith);
        // The prefix and locator wrap the cite: "(see Smith, 2019, p. 12)".
        located.Items[0].Locator = "12"; located.Items[0].Prefix = "see ";
        var suppressed = Cite("c2", lee);
        // Suppressing the author leaves only the year: "(2020)".
        suppressed.Items[0].SuppressAuthor = true;
        // Zed is never cited but still appears in the bibliography through BibliographySources.
        var options = new DocumentOptions { BibliographySources = { Source("zed2001", "book", "Only listed", "Zed", 2001) } };

        // The third citation uses narrative mode, which renders as "Smith (2019)".
        var plan = await engine.FormatAsync(new[] { located, suppressed, Cite("c3", smith, "narrative") }, options);

        Assert.Equal(new[] { "c1", "c2", "c3" }, plan.Citations.Select(item => item.Id));
        Assert.Equal(new[] { "(see Smith, 2019, p. 12)", "(2020)", "Smith (2019)" }, plan.Citations.Select(item => item.Text));
        // The bibliography is sorted by author (Lee, Smith, Zed), not by citation order.
        Assert.Equal(new[] { "Lee, A. (2020). A handbook.", "Smith, A. (2019). A study of E. coli.", "Zed, A. (2001). Only listed." },
            plan.Bibliography.Select(entry => entry.Text));
        // GetValueOrDefault treats a run without an "Italic" key as not italic. In Lee's entry
        // only the book title is italic.
        Assert.Equal("A handbook", plan.Bibliography[0].Runs.Single(run => run.Format.GetValueOrDefault("Italic")).Text);
        // Markup in a field flips inside the italic title: E. coli is set roman.
        Assert.Contains(plan.Bibliography[1].Runs, run => run.Text == "E. coli" && !run.Format["Italic"]);
        foreach (var rendered in plan.Citations) AssertRuns(rendered.Text, rendered.Runs);
        foreach (var entry in plan.Bibliography) AssertRuns(entry.Text, entry.Runs);
        Assert.True(plan.HangingIndent);
        Assert.Equal(2, plan.LineSpacing);
        Assert.True(plan.SupportsNarrative);
        Assert.StartsWith("citeproc-js ", plan.EngineVersion);
        // The style digest must be exactly 64 lowercase hex digits.
        Assert.Matches("^[0-9a-f]{64}$", plan.StyleDigest);
    }

    [Fact]
    public async Task NumericFormatNumbersCitationsAndEntries()
    {
        using var engine = new EngineClient();
        // Vancouver numbers by first citation, so "Bee", cited first under source id "b", becomes
        // 1 even though its id sorts second.
        var plan = await engine.FormatAsync(new[] { Cite("a", Source("b", "book", "Second", "Bee", 2000)), Cite("b", Source("a", "book", "First", "Ay", 2001)) },
            new DocumentOptions { StyleId = "vancouver" });
        Assert.Equal(new[] { "(1)", "(2)" }, plan.Citations.Select(item => item.Text));
        Assert.Equal(new[] { "1. Bee A. Second. 2000.", "2. Ay A. First. 2001." }, plan.Bibliography.Select(entry => entry.Text));
        Assert.False(plan.SupportsNarrative);
        Assert.False(plan.HangingIndent);
    }

    [Fact]
    public async Task EngineRefusalsCarryTheirReason()
    {
        using var engine = new EngineClient();
        var narrative = await Assert.ThrowsAsync<InvalidOperationException>(() => engine.FormatAsync(
            new[] { Cite("n", Source("s", "book", "T", "Smith", 2019), "narrative") }, new DocumentOptions { StyleId = "vancouver" }));
        Assert.StartsWith("Narrative citations require", narrative.Message);
        var custom = await Assert.ThrowsAsync<InvalidOperationException>(() => engine.FormatAsync(
            Array.Empty<Citation>(), new DocumentOptions { StyleId = "custom_x", StyleXml = "<style>broken" }));
        Assert.StartsWith("The citation processor cannot use this CSL style", custom.Message);
        // The engine keeps serving after an error.
        Assert.Equal(3, (await engine.StylesAsync()).Count);
    }
}
