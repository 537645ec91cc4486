/*
 * Tests that review document references for issues, compare them with a looked-up candidate, merge
 * chosen fields and write the result back into a DocumentView. Records come either from a view
 * through DocumentRecords or straight from JSON. The merge keeps the original id, and Replace
 * swaps every copy of a source across citations and bibliography-only sources. ForCitation maps a
 * library record onto the document's own copy.
 */
using System.Text.Json;
using DorteTo.Word;
using DorteTo.Word.Companion;
using Xunit;

namespace DorteTo.Citations.Tests;

public class ReferenceReviewTests
{
    /// <summary>
    /// CitationItem.Source takes a non-nullable object dictionary, unlike ReferenceRecord.Data.
    /// </summary>
    private static Dictionary<string, object> Source(string json) => JsonSerializer.Deserialize<Dictionary<string, object>>(json)!;

    private static ReferenceRecord Record(string json) => new() { Data = JsonSerializer.Deserialize<Dictionary<string, object?>>(json)! };

    /// <summary>
    /// One citation with one item is created per source, in argument order, so Citations[i] matches
    /// the i-th argument.
    /// </summary>
    private static DocumentView Document(params Dictionary<string, object>[] cited) => new()
    {
        Citations = cited.Select(source => new Citation { Items = { new CitationItem { Source = source } } }).ToList()
    };

    [Fact]
    public async Task ReviewedReferenceTakesChosenFieldsAndKeepsItsId()
    {
        var view = Document(Source("""{"id":"rev1","type":"article-journal","title":"A study"}"""));
        var records = ReferenceTools.DocumentRecords(view);
        // The issue prints as "title · message". The only finding is a journal article without a
        // container-title.
        Assert.Equal("A study · Check whether this article needs a journal title.", Assert.Single(ReferenceTools.Review(records)).ToString());

        var candidate = Record("""{"id":"crossref1","type":"article-journal","title":"A Study","container-title":"J. Tests"}""");
        // Only container-title is preselected, because the original lacks it. The candidate's "A
        // Study" differs but is not chosen, since the original already has a title.
        var merged = ReferenceTools.MergeSelected(records[0], candidate, ReferenceTools.Differences(records[0], candidate));
        // As MainWindow replaces a source: the engine validates the merged record first.
        using var engine = new EngineClient();
        // The engine receives the merged record as a JSON array with a ".json" extension and must
        // return exactly one record.
        var validated = Assert.Single((await engine.ImportAsync(JsonSerializer.Serialize(new[] { merged }), ".json")).Records);
        ReferenceTools.Replace(view, "rev1", validated!);

        var reviewed = Assert.Single(ReferenceTools.DocumentRecords(view));
        // The id stays rev1 although the candidate's is crossref1, and the original's lowercase
        // title survives.
        Assert.Equal(("rev1", "A study", "J. Tests"), (reviewed.Id, reviewed.Title, reviewed.Value("container-title")));
        Assert.Empty(ReferenceTools.Review([reviewed]));
    }

    [Fact]
    public void ReviewReportsEachIssueOnce()
    {
        var records = new[]
        {
            Record("""{"id":"a","type":"article-journal","title":" ","DOI":"doi:10.12/x"}"""),
            Record("""{"id":"b","type":"book","title":"B","DOI":"https://doi.org/10.1234/ok","author":[{"family":"Smith et al."}]}"""),
            Record("""{"id":"c","type":"book","title":"C","author":[{"literal":"Team et al"}]}"""),
            Record("""{"id":"d","type":"book","title":"D","author":[{"given":"Ann","family":"Lee"},{"given":"et","family":"al."}]}"""),
            Record("""{"id":"e","type":"article-journal","title":"E","container-title":"J","author":[{"family":"Pet al"}]}""")
        };

        // Record a yields three issues in this order: a whitespace-only title counts as missing,
        // and a "doi:" prefix fails the format check. A doi.org URL passes. "et al" is found in a
        // family name, in a literal, and split across given and family, but not inside the word
        // "Pet".
        Assert.Equal(new[]
        {
            ("a", "A title has not been recorded."), ("a", "Check the DOI format."), ("a", "Check whether this article needs a journal title."),
            ("b", "The stored author list contains ‘et al.’. Review the complete author names."),
            ("c", "The stored author list contains ‘et al.’. Review the complete author names."),
            ("d", "The stored author list contains ‘et al.’. Review the complete author names.")
        }, ReferenceTools.Review(records).Select(issue => (issue.Id, issue.Message)));
    }

    [Fact]
    public void DifferencesPreselectOnlyEmptyFieldsAndMergeAndReplaceKeepTheId()
    {
        var original = Record("""{"id":"o","type":"book","title":"Old","DOI":"","author":[],"page":null}""");
        var candidate = Record("""
            {"id":"c","type":"book","title":"New","DOI":"10.1234/n","author":[{"given":"Ann","family":"Lee"}],"page":"1-2","volume":"3","note":""}
            """);

        var differences = ReferenceTools.Differences(original, candidate);
        // Empty string, empty list and null in the original all count as empty and are
        // preselected. A key missing from the original shows "Not recorded". The empty candidate
        // note produces no entry, and neither does the differing id. Authors display as "given
        // family".
        Assert.Equal(new[]
        {
            ("title", "Old", "New", false), ("DOI", "", "10.1234/n", true), ("author", "", "Ann Lee", true),
            ("page", "", "1-2", true), ("volume", "Not recorded", "3", true)
        }, differences.Select(change => (change.Key, change.Before, change.After, change.Selected)));

        // Even a chosen id change keeps the original's id.
        var merged = ReferenceTools.MergeSelected(original, candidate, differences.Append(new MetadataDifference { Key = "id", Selected = true }));
        // The serialized order follows the original's keys, with the new volume appended. The
        // unselected title stays "Old".
        Assert.Equal("""{"id":"o","type":"book","title":"Old","DOI":"10.1234/n","author":[{"given":"Ann","family":"Lee"}],"page":"1-2","volume":"3"}""",
            JsonSerializer.Serialize(merged));

        var other = Source("""{"id":"p","type":"book","title":"P"}""");
        // The source with id "o" is cited twice and also listed as a bibliography-only source, so
        // Replace must reach all three places.
        var view = Document(Source("""{"id":"o","type":"book","title":"Old"}"""), other, Source("""{"id":"o","type":"book","title":"Old"}"""));
        view.Options.BibliographySources.Add(Source("""{"id":"o","type":"book","title":"Old"}"""));
        ReferenceTools.Replace(view, "o", Source("""{"id":"elsewhere","type":"book","title":"Replaced"}"""));

        var replaced = view.Citations[0].Items[0].Source;
        Assert.Equal("o", replaced["id"].ToString());
        Assert.Equal("Replaced", replaced["title"].ToString());
        // All three slots hold one shared instance after Replace, while the source with another id
        // is left as the same object.
        Assert.Same(replaced, view.Citations[2].Items[0].Source);
        Assert.Same(replaced, view.Options.BibliographySources[0]);
        Assert.Same(other, view.Citations[1].Items[0].Source);
    }

    [Fact]
    public void ForCitationTakesTheDocumentsCopyByIdOrDoi()
    {
        var view = Document(Source("""{"id":"doc1","type":"book","title":"In the document","DOI":"10.1234/Doc"}"""),
            Source("""{"id":"doc2","type":"book","title":"No DOI","DOI":""}"""));

        // An id match returns the document's copy, so its title wins over the library's.
        Assert.Equal("In the document", ReferenceTools.ForCitation(Record("""{"id":"doc1","title":"Library copy"}"""), view).Title);
        // A DOI matches despite the doi.org prefix and different letter case.
        Assert.Equal("doc1", ReferenceTools.ForCitation(Record("""{"id":"lib1","DOI":"https://doi.org/10.1234/doc"}"""), view).Id);
        var unmatched = Record("""{"id":"lib2","DOI":""}""");
        // An empty DOI never matches the document's empty DOI, so the library record comes back as
        // the same instance.
        Assert.Same(unmatched, ReferenceTools.ForCitation(unmatched, view));
    }
}
