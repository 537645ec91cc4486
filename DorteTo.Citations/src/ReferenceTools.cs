/*
 * Static helpers that gather the reference records held in a Word document view, match a
 * citation's record against them, and check and merge metadata. DocumentRecords collects sources
 * from citation items and the bibliography list, one per id. ForCitation searches that list, and
 * Replace writes an edited record back into both places. Review reports missing titles, malformed
 * DOIs, truncated author lists and missing journal titles. Differences lists the candidate fields
 * that differ from the original, and the Selected flags on those entries decide which fields
 * MergeSelected copies.
 */
using DorteTo.Word;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DorteTo.Word.Companion;

internal static partial class ReferenceTools
{
    /// <summary>
    /// Prefers an exact id match, then a case-insensitive match on the normalized DOI, which is
    /// skipped when the citation has no DOI; with neither, the given record is returned unchanged.
    /// </summary>
    public static ReferenceRecord ForCitation(ReferenceRecord record, DocumentView view)
    {
        var doi = NormalizeDoi(record.Value("DOI"));
        var sources = DocumentRecords(view);
        return sources.FirstOrDefault(source => source.Id == record.Id) ?? sources.FirstOrDefault(source =>
            doi.Length > 0 && NormalizeDoi(source.Value("DOI")).Equals(doi, StringComparison.OrdinalIgnoreCase)) ?? record;
    }

    /// <summary>
    /// Citation item sources come before bibliography sources, so when both hold the same id the
    /// citation's copy is kept; each kept record is cloned, so editing it leaves the document's
    /// data untouched.
    /// </summary>
    public static List<ReferenceRecord> DocumentRecords(DocumentView view) => view.Citations.SelectMany(cite => cite.Items).Select(item => item.Source)
        .Concat(view.Options.BibliographySources).GroupBy(source => source["id"].ToString()!)
        .Select(group => new ReferenceRecord { Data = Clone(group.First()), Origin = "This document" }).ToList();

    /// <summary>
    /// Deep copy by JSON round-trip: values come back as JsonElement rather than their original
    /// types, and the relaxed encoder keeps non-ASCII text unescaped.
    /// </summary>
    public static Dictionary<string, object> Clone(Dictionary<string, object> source) =>
        JsonSerializer.Deserialize<Dictionary<string, object>>(JsonSerializer.Serialize(source, new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))!;

    public static void Replace(DocumentView view, string id, Dictionary<string, object> replacement)
    {
        var record = Clone(replacement);
        // The id is forced to the target so every reference to it still matches after replacement.
        record["id"] = id;
        // Every matching citation item and bibliography entry receives the same dictionary
        // instance.
        foreach (var item in view.Citations.SelectMany(cite => cite.Items).Where(item => item.Source["id"].ToString() == id)) item.Source = record;
        for (var index = 0; index < view.Options.BibliographySources.Count; index++)
        {
            if (view.Options.BibliographySources[index]["id"].ToString() == id) view.Options.BibliographySources[index] = record;
        }
    }

    public static List<ReferenceIssue> Review(IEnumerable<ReferenceRecord> records)
    {
        var issues = new List<ReferenceIssue>();
        foreach (var record in records)
        {
            if (string.IsNullOrWhiteSpace(record.Title)) add("A title has not been recorded.");
            var doi = NormalizeDoi(record.Value("DOI"));
            if (doi.Length > 0 && !DoiPattern().IsMatch(doi)) add("Check the DOI format.");
            var root = JsonSerializer.SerializeToElement(record.Data);
            // Flags an author whose family or literal name ends in "et al" (e.g. "Smith et al."),
            // or a name split into given "et" and family "al.".
            if (root.TryGetProperty("author", out var authors) && authors.ValueKind == JsonValueKind.Array &&
                authors.EnumerateArray().Any(name => name.ValueKind == JsonValueKind.Object && (name.EnumerateObject().Any(part =>
                    (part.Name == "family" || part.Name == "literal") && TruncatedCreator().IsMatch(part.Value.ToString())) ||
                    name.TryGetProperty("family", out var family) && family.ToString().Equals("al.", StringComparison.OrdinalIgnoreCase) &&
                    name.TryGetProperty("given", out var given) && given.ToString().Equals("et", StringComparison.OrdinalIgnoreCase))))
                add("The stored author list contains ‘et al.’. Review the complete author names.");
            if (record.Value("type") == "article-journal" && record.Value("container-title").Length == 0)
                add("Check whether this article needs a journal title.");
            // Declared inside the loop so each issue carries the current record's id and title.
            void add(string message) => issues.Add(new ReferenceIssue(record.Id, record.Title, message));
        }
        return issues;
    }

    public static string NormalizeDoi(string value) => DoiPrefix().Replace(value.Trim(), "");

    /// <summary>
    /// A difference starts selected only when the original lacks the field or holds null, empty
    /// text or an empty array, so gaps are filled by default while existing values are not
    /// overwritten.
    /// </summary>
    public static List<MetadataDifference> Differences(ReferenceRecord original, ReferenceRecord candidate)
    {
        var before = JsonSerializer.SerializeToElement(original.Data);
        // Keeps candidate fields other than id that are non-null and non-empty, and either absent
        // from the original or not deep-equal to it.
        return JsonSerializer.SerializeToElement(candidate.Data).EnumerateObject().Where(part => part.Name != "id" && part.Value.ValueKind != JsonValueKind.Null && part.Value.ToString().Length > 0)
            .Where(part => !before.TryGetProperty(part.Name, out var current) || !JsonElement.DeepEquals(current, part.Value))
            .Select(part => new MetadataDifference
            {
                Key = part.Name, Label = Label(part.Name), Before = before.TryGetProperty(part.Name, out var current) ? Describe(current) : "Not recorded",
                After = Describe(part.Value), Selected = !before.TryGetProperty(part.Name, out current) || current.ValueKind == JsonValueKind.Null ||
                    current.ToString().Length == 0 || current.ValueKind == JsonValueKind.Array && current.GetArrayLength() == 0
            }).ToList();
    }

    /// <summary>
    /// Starts from a copy of the original and overwrites only the selected keys the candidate
    /// holds; the id is restored afterwards so a candidate id cannot replace it.
    /// </summary>
    public static Dictionary<string, object> MergeSelected(ReferenceRecord original, ReferenceRecord candidate, IEnumerable<MetadataDifference> differences)
    {
        var merged = Clone(original.Data);
        foreach (var change in differences.Where(change => change.Selected))
            if (candidate.Data.TryGetValue(change.Key, out var value)) merged[change.Key] = value;
        merged["id"] = original.Id;
        // Cloned again so the result shares no value objects with the candidate.
        return Clone(merged);
    }

    /// <summary>
    /// Renders a JSON value as short readable text for the Before and After columns of a
    /// difference.
    /// </summary>
    private static string Describe(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Array) return string.Join("; ", value.EnumerateArray().Select(Describe));
        if (value.ValueKind == JsonValueKind.Object)
        {
            if (value.TryGetProperty("literal", out var literal)) return literal.ToString();
            // Date parts are joined with hyphens and ranges with an en dash: [[2020,5],[2021]]
            // gives "2020-5 – 2021".
            if (value.TryGetProperty("date-parts", out var date)) return string.Join(" – ", date.EnumerateArray()
                .Select(parts => string.Join("-", parts.EnumerateArray().Select(part => part.ToString()))));
            // Names read "given family", and the given part is dropped when it is missing or
            // empty.
            if (value.TryGetProperty("family", out var family))
                return string.Join(" ", new[] { value.TryGetProperty("given", out var given) ? given.ToString() : "", family.ToString() }.Where(part => part.Length > 0));
            // Any other object becomes labelled "Key: value" pairs joined by commas.
            return string.Join(", ", value.EnumerateObject().Select(part => Label(part.Name) + ": " + Describe(part.Value)));
        }
        return value.ToString();
    }

    /// <summary>
    /// Unlisted keys get an upper-case first letter and spaces in place of hyphens:
    /// "publisher-place" gives "Publisher place", and an empty key gives an empty label.
    /// </summary>
    public static string Label(string key) => key switch
    {
        "container-title" => "Journal / book",
        "container-title-short" => "Journal abbreviation",
        "issued" => "Publication date",
        "author" => "Authors",
        "page" => "Pages",
        _ => key.Length > 0 ? char.ToUpperInvariant(key[0]) + key[1..].Replace('-', ' ') : ""
    };

    /// <summary>
    /// A DOI must start with "10.", followed by 4 to 9 digits, a slash and a run of non-space
    /// characters.
    /// </summary>
    [GeneratedRegex(@"^10\.\d{4,9}/\S+$", RegexOptions.IgnoreCase)] private static partial Regex DoiPattern();
    [GeneratedRegex(@"^(?:https?://(?:dx\.)?doi\.org/|doi:\s*)", RegexOptions.IgnoreCase)] private static partial Regex DoiPrefix();
    [GeneratedRegex(@"\bet\s+al\.?$", RegexOptions.IgnoreCase)] private static partial Regex TruncatedCreator();
}
