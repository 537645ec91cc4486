/*
 * Tests that document citation sources export to RIS, BibTeX and CSL-JSON. The first test builds a
 * DocumentView and reads its records back through ReferenceTools.DocumentRecords. The other tests
 * pass parsed dictionaries straight to the ReferenceExport methods. Expected lines cover name
 * order, role tags, dates, page ranges, escaping and BibTeX key generation.
 */
using System.Text.Json;
using DorteTo.Word;
using DorteTo.Word.Companion;
using Xunit;

namespace DorteTo.Citations.Tests;

public class ReferenceExportTests
{
    /// <summary>
    /// System.Text.Json fills an object-typed dictionary with JsonElement values, so nested authors
    /// and dates reach the exporter still as JSON.
    /// </summary>
    private static Dictionary<string, object?> Parse(string json) => JsonSerializer.Deserialize<Dictionary<string, object?>>(json)!;

    /// <summary>
    /// Splitting on CRLF and dropping empty entries removes the blank line that ends each record,
    /// so assertions see only field lines in order.
    /// </summary>
    private static string[] Lines(string text) => text.Split("\r\n", StringSplitOptions.RemoveEmptyEntries);

    [Fact]
    public void DocumentReferencesExportAsRisBibTeXAndCslJson()
    {
        // The page range uses an en dash, which the RIS export must recognise as a range
        // separator.
        const string source = """
            {"id":"smith2019","type":"article-journal","title":"A study","author":[{"family":"Smith","given":"John"}],
             "issued":{"date-parts":[[2019,5,3]]},"container-title":"J. Tests","volume":"4","issue":"2","page":"12–19","DOI":"10.1234/x"}
            """;
        // The source is wrapped in a citation so the export reads records the way the document
        // supplies them, not a hand-built list.
        var view = new DocumentView { Citations = { new Citation { Items = { new CitationItem { Source = JsonSerializer.Deserialize<Dictionary<string, object>>(source)! } } } } };
        var sources = ReferenceTools.DocumentRecords(view).Select(record => record.Data).ToList();

        // Trace: "12–19" splits into SP 12 and EP 19, date-parts [2019,5,3] give PY 2019 and DA
        // 2019/05/03, and each record closes with "ER  -" plus a blank line.
        Assert.Equal("TY  - JOUR\r\nID  - smith2019\r\nTI  - A study\r\nAU  - Smith, John\r\nPY  - 2019\r\nDA  - 2019/05/03\r\nT2  - J. Tests\r\n" +
            "DO  - 10.1234/x\r\nVL  - 4\r\nIS  - 2\r\nSP  - 12\r\nEP  - 19\r\nER  -\r\n\r\n", ReferenceExport.ToRis(sources));
        // BibTeX keeps the page range whole, zero-pads month and day (05, 03), maps
        // article-journal to @article, container-title to journal and issue to number.
        Assert.Equal("@article{smith2019,\r\n  title = {A study},\r\n  author = {Smith, John},\r\n  journal = {J. Tests},\r\n  year = {2019},\r\n" +
            "  month = {05},\r\n  day = {03},\r\n  date = {2019-05-03},\r\n  volume = {4},\r\n  number = {2},\r\n  pages = {12–19},\r\n" +
            "  doi = {10.1234/x},\r\n}\r\n\r\n", ReferenceExport.ToBibTeX(sources));
        // Both sides are reserialized from JsonElement, so whitespace in the raw literal cannot
        // affect the comparison. Only the record's content must survive.
        Assert.Equal(JsonSerializer.Serialize(JsonSerializer.Deserialize<JsonElement>(source)),
            JsonSerializer.Serialize(JsonSerializer.Deserialize<JsonElement[]>(ReferenceExport.ToCslJson(sources))![0]));
    }

    [Fact]
    public void NamesKeepLiteralsWholeAndPlaceParticlesAndSuffixes()
    {
        var book = Parse("""
            {"id":"b","type":"book","title":"T","author":[{"literal":"Acme, Inc"},{"literal":"World Health Organization"},
             {"non-dropping-particle":"van","family":"Dijk","given":"Jan","suffix":"Jr."},{"given":"Plato"},{"family":"Lee"}],
             "editor":[{"family":"Ed","given":"A"}],"translator":[{"family":"Tr","given":"B"}]}
            """);
        var chapter = Parse("""{"id":"c","type":"chapter","title":"T","container-title":"The volume","editor":[{"family":"Ed","given":"A"}]}""");

        var ris = Lines(ReferenceExport.ToRis([book, chapter]));
        // RIS name trace: a literal containing a comma has it doubled ("Acme,, Inc"), and a
        // literal without one gets a trailing comma. Particle and suffix render as "van Dijk, Jan,
        // Jr.". A lone given or family name stands alone. The editor is A3 on a book but A2 on a
        // chapter.
        Assert.Equal(new[] { "TY  - BOOK", "AU  - Acme,, Inc", "AU  - World Health Organization,", "AU  - van Dijk, Jan, Jr.", "AU  - Plato", "AU  - Lee",
            "A3  - Ed, A", "A4  - Tr, B", "TY  - CHAP", "A2  - Ed, A", "T2  - The volume" }, ris.Where(line => line[..2] is "TY" or "AU" or "A2" or "A3" or "A4" or "T2"));

        var bib = Lines(ReferenceExport.ToBibTeX([book, chapter]));
        // In BibTeX, literals are braced so their commas and spaces stay one name, and the suffix
        // comes before the given name ("van Dijk, Jr., Jan").
        Assert.Contains("  author = {{Acme, Inc} and {World Health Organization} and van Dijk, Jr., Jan and Plato and Lee},", bib);
        Assert.Contains("  editor = {Ed, A},", bib);
        Assert.Contains("  translator = {Tr, B},", bib);
        Assert.Contains("@incollection{c,", bib);
        Assert.Contains("  booktitle = {The volume},", bib);
    }

    [Fact]
    public void DatesAndPageRanges()
    {
        var records = new[]
        {
            Parse("""{"id":"a","type":"report","title":"T","issued":{"literal":"Spring 2020"},"accessed":{"date-parts":[[2021,1]]},"page":"3-5, 8","number":"7"}"""),
            Parse("""{"id":"b","type":"article-journal","title":"T","issued":{"date-parts":[[2018]]},"number":"e42"}""")
        };

        var ris = Lines(ReferenceExport.ToRis(records));
        // Trace: a literal date goes verbatim into both PY and DA. The accessed date [2021,1]
        // becomes Y2 2021/01. "3-5, 8" is not a single range, so it stays whole in SP. The journal
        // number "e42" is written as SP.
        Assert.Equal(new[] { "PY  - Spring 2020", "DA  - Spring 2020", "Y2  - 2021/01", "SP  - 3-5, 8", "PY  - 2018", "DA  - 2018", "SP  - e42" },
            ris.Where(line => line[..2] is "PY" or "DA" or "Y2" or "SP" or "EP"));

        var bib = Lines(ReferenceExport.ToBibTeX(records));
        // No month or day lines appear because neither date has those parts. The article's "e42"
        // becomes eid rather than pages.
        Assert.Equal(new[] { "  year = {Spring 2020},", "  date = {Spring 2020},", "  pages = {3-5, 8},", "  year = {2018},", "  date = {2018},", "  eid = {e42}," },
            bib.Where(line => line.Split(" = ")[0].Trim() is "year" or "month" or "day" or "date" or "pages" or "eid"));
    }

    [Fact]
    public void ValuesAreEscapedAndBibTeXKeysAreValidAndUnique()
    {
        // The title holds every character BibTeX must escape, plus a CRLF inside the value.
        var title = "50% of R&D_costs {x} $5 #1 ~ ^ \\ end\r\nnext";
        var records = new[] { "smith", "smith", "bad id", "", "smith" }
            .Select(id => new Dictionary<string, object?> { ["id"] = id, ["type"] = "book", ["title"] = title }).ToList();

        // RIS leaves special characters alone, but CR and LF each become one space, giving "end
        // next" with two spaces.
        Assert.Contains("TI  - 50% of R&D_costs {x} $5 #1 ~ ^ \\ end  next", Lines(ReferenceExport.ToRis(records.Take(1))));

        var bib = Lines(ReferenceExport.ToBibTeX(records));
        // bib[1] is the title line because Lines removed nothing before it and bib[0] is the
        // "@book{smith," header.
        Assert.Equal(@"  title = {50\% of R\&D\_costs \{x\} \$5 \#1 \textasciitilde{} \textasciicircum{} \textbackslash{} end  next},", bib[1]);
        // Key trace: the repeated "smith" becomes smith_2 and then smith_3. "bad id" (contains a
        // space) and "" fall back to reference_1 and reference_2.
        Assert.Equal(new[] { "@book{smith,", "@book{smith_2,", "@book{reference_1,", "@book{reference_2,", "@book{smith_3," },
            bib.Where(line => line.StartsWith('@')));
    }
}
