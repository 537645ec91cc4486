/*
 * Tests LibraryService's import, save, duplicate handling and persistence against the shared
 * references.json. Each test calls LoadAsync before changing anything. ReloadAsync then builds a
 * fresh engine and library and loads the file again, so its checks prove what reached disk, not
 * just what is held in memory. Duplicates are matched by id or by DOI regardless of case, and the
 * record already stored wins.
 */
using DorteTo.Word;
using DorteTo.Word.Companion;
using Xunit;

namespace DorteTo.Citations.Tests;

/// <summary>
/// LibraryService keeps one folder for the whole run, so these tests share one class (they run one
/// after another) and each uses ids and DOIs of its own.
/// </summary>
public class LibraryServiceTests
{
    /// <summary>
    /// The library file lives at DorteTo/Word/references.json under TestFolders.Root.
    /// </summary>
    private static readonly string LibraryFile = Path.Combine(TestFolders.Root, "DorteTo", "Word", "references.json");

    /// <summary>
    /// Writes the text to a file under TestFolders.Root, replacing any earlier one, and returns the
    /// path.
    /// </summary>
    private static async Task<string> FileAsync(string name, string text)
    {
        var path = Path.Combine(TestFolders.Root, name);
        await File.WriteAllTextAsync(path, text);
        return path;
    }

    /// <summary>What a newly opened window lists, read back from references.json.</summary>
    private static async Task<List<ReferenceRecord>> ReloadAsync()
    {
        using var engine = new EngineClient();
        using var library = new LibraryService(engine);
        return (await library.LoadAsync()).ToList();
    }

    /// <summary>
    /// Builds a book record. The DOI defaults to an empty string.
    /// </summary>
    private static ReferenceRecord Record(string id, string title, string doi = "") =>
        new() { Data = { ["id"] = id, ["type"] = "book", ["title"] = title, ["DOI"] = doi } };

    [Fact]
    public async Task ImportedFileIsSavedAndLoadsBack()
    {
        // The RIS ID line supplies the record's id and DO supplies its DOI.
        var path = await FileAsync("import.ris", "TY  - JOUR\nID  - imp-ris\nAU  - Smith, John\nTI  - Imported study\nPY  - 2019\nDO  - 10.1234/imp.ris\nER  - \n");
        using var engine = new EngineClient();
        using var library = new LibraryService(engine);
        await library.LoadAsync();

        var result = await library.ImportAsync(path);

        Assert.Equal("imp-ris", Assert.Single(result.Records)["id"]!.ToString());
        Assert.Equal("Imported", library.All.Single(record => record.Id == "imp-ris").Origin);
        Assert.Contains("\"imp-ris\"", await File.ReadAllTextAsync(LibraryFile));
        // After a reload the subtitle combines the first author's family name and the year: "Smith
        // · 2019".
        Assert.Equal("Smith · 2019", (await ReloadAsync()).Single(record => record.Id == "imp-ris").Subtitle);
    }

    [Fact]
    public async Task ImportAddsEachRecordOnceAndRefusesFilesOver20MB()
    {
        using var engine = new EngineClient();
        using var library = new LibraryService(engine);
        await library.LoadAsync();

        // Within one file: the second entry has the first one's DOI in other case, the third its id.
        await library.ImportAsync(await FileAsync("dup.bib", "@article{dup-a, title={First}, doi={10.1234/Dup.A}}\n@book{dup-b, title={Same DOI}, doi={10.1234/dup.a}}\n@misc{dup-a, title={Same id}}\n"));
        // Against the library: a known id, a known DOI, then one new record; the extension's case doesn't matter.
        await library.ImportAsync(await FileAsync("dup.JSON", """
            [{"id":"dup-a","type":"book","title":"Same id"},{"id":"dup-c","type":"book","title":"Same DOI","DOI":"10.1234/DUP.A"},
             {"id":"dup-d","type":"book","title":"New"}]
            """));

        // From the BibTeX file only dup-a survives. dup-b repeats its DOI in a different case and
        // the second dup-a repeats its id. From the JSON file, dup-a (known id) and dup-c (known
        // DOI) are dropped. So the stored title stays "First" and dup-d is the one addition.
        var expected = new[] { ("dup-a", "First"), ("dup-d", "New") };
        Assert.Equal(expected, library.All.Where(record => record.Id.StartsWith("dup-")).Select(record => (record.Id, record.Title)));
        Assert.Equal(expected, (await ReloadAsync()).Where(record => record.Id.StartsWith("dup-")).Select(record => (record.Id, record.Title)));

        var large = Path.Combine(TestFolders.Root, "large.json");
        // SetLength makes a file of just over 20,000,000 bytes without writing any content. The
        // expected message shows the size is checked before those bytes are parsed.
        using (var stream = File.Create(large)) stream.SetLength(20_000_001);
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => library.ImportAsync(large));
        Assert.Equal("Choose a reference file smaller than 20 MB.", refused.Message);
    }

    [Fact]
    public async Task NewReferenceIsSavedAndListed()
    {
        using var engine = new EngineClient();
        using var library = new LibraryService(engine);
        await library.LoadAsync();

        await library.SaveReferenceAsync(Record("new-ref", "A new book", "10.1234/new.ref"));

        Assert.Contains(library.All, record => record.Id == "new-ref");
        Assert.Equal("A new book", (await ReloadAsync()).Single(record => record.Id == "new-ref").Title);
    }

    [Fact]
    public async Task SavesThatOverlapAllReachTheFile()
    {
        using var engine = new EngineClient();
        using var library = new LibraryService(engine);
        var rounds = Enumerable.Range(0, 10).ToList();
        // Keeps the current file text, or "[]" when there is none, so the overlap records can be
        // removed afterwards.
        var before = File.Exists(LibraryFile) ? await File.ReadAllTextAsync(LibraryFile) : "[]";
        // One continuation runs at a time, as on the window's thread. A long note makes each
        // library write take long enough for the second save, started 0-90 ms after the first,
        // to queue its record meanwhile in some rounds.
        await Task.Factory.StartNew(async () =>
        {
            await library.LoadAsync();
            // About 4 MB of note makes every later library write slow.
            await library.SaveReferenceAsync(new() { Data = { ["id"] = "overlap-long", ["type"] = "book", ["title"] = "Long", ["note"] = new string('x', 4_000_000) } });
            foreach (var round in rounds)
            {
                // The first save is started but not awaited, so the delay lets it run for 0 ms in
                // round 0 up to 90 ms in round 9 before the second save begins.
                var first = library.SaveReferenceAsync(Record("overlap-a" + round, "First"));
                await Task.Delay(10 * round);
                await Task.WhenAll(first, library.SaveReferenceAsync(Record("overlap-b" + round, "Second")));
            }
        }, CancellationToken.None, TaskCreationOptions.None, new ConcurrentExclusiveSchedulerPair().ExclusiveScheduler).Unwrap();

        var saved = await File.ReadAllTextAsync(LibraryFile);
        // The long note leaves with the rest of this test's records.
        await File.WriteAllTextAsync(LibraryFile, before);
        // Each round's second record must reach the file, even when it was queued while the first
        // save was still writing.
        Assert.All(rounds, round => Assert.Contains("\"overlap-b" + round + "\"", saved));
    }

    [Fact]
    public async Task SavingTakesAKnownDoiReplacesAKnownIdAndRefusesWhatTheEngineCannotUse()
    {
        using var engine = new EngineClient();
        using var library = new LibraryService(engine);
        await library.LoadAsync();
        await library.SaveReferenceAsync(Record("doi-first", "First", "10.1234/Doi.First"));

        var again = Record("doi-second", "Second", "10.1234/doi.first");
        // The DOI matches doi-first apart from case, so no record is added. Instead the object
        // passed in takes on the stored id and title.
        await library.SaveReferenceAsync(again);
        Assert.Equal(("doi-first", "First"), (again.Id, again.Title));

        // Saving under an id that already exists replaces the stored record.
        await library.SaveReferenceAsync(Record("doi-first", "First, edited", "10.1234/Doi.First"));
        Assert.Equal("First, edited", library.All.Single(record => record.Id == "doi-first").Title);

        // A title of only whitespace counts as no title. The save is refused and nothing is
        // written.
        var unusable = await Assert.ThrowsAsync<InvalidOperationException>(() => library.SaveReferenceAsync(Record("no-title", " ")));
        Assert.Equal("Reference \"no-title\" was skipped: it has no title.", unusable.Message);

        var saved = await ReloadAsync();
        Assert.Equal("First, edited", saved.Single(record => record.Id == "doi-first").Title);
        Assert.DoesNotContain(saved, record => record.Id is "doi-second" or "no-title");
    }

    [Fact]
    public async Task DocumentSourcesAreSavedToTheLibrary()
    {
        // The view holds one cited source and one source listed only in the bibliography, whose
        // author has a family name alone.
        var view = new DocumentView
        {
            Citations = { new Citation { Items = { new CitationItem { Source = new() { ["id"] = "doc-cited", ["type"] = "book", ["title"] = "Cited" } } } } },
            Options = { BibliographySources = { new() { ["id"] = "doc-listed", ["type"] = "report", ["title"] = "Listed only",
                ["author"] = new[] { new Dictionary<string, object> { ["family"] = "Müller" } } } } }
        };
        using var engine = new EngineClient();
        using var library = new LibraryService(engine);
        await library.LoadAsync();
        // SearchText is lowercased, so the author "Müller" is found as "müller".
        Assert.Contains("müller", ReferenceTools.DocumentRecords(view).Single(record => record.Id == "doc-listed").SearchText);

        // DocumentRecords yields both the cited source and the listed-only one.
        foreach (var record in ReferenceTools.DocumentRecords(view))
            await library.SaveReferenceAsync(record);

        var saved = await ReloadAsync();
        Assert.Equal("Cited", saved.Single(record => record.Id == "doc-cited").Title);
        // The report type survives the save and reload.
        Assert.Equal("report", saved.Single(record => record.Id == "doc-listed").Value("type"));
    }
}
