/*
 * Converts reference dictionaries in CSL JSON shape into three text formats: indented CSL JSON,
 * BibTeX and RIS. BibTeX and RIS serialize each dictionary to a JsonElement and read it through
 * Text and Date, which flatten arrays and date-parts into strings. Both writers map the CSL type
 * to their own entry type, format person lists from literal or family, particle, given and suffix
 * parts, and emit a field only when its value is non-empty. Output uses CRLF line ends with a
 * blank line after each entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace DorteTo.Word.Companion;

internal static class ReferenceExport
{
    /// <summary>
    /// The dictionaries are written as they are, with no key mapping.
    /// </summary>
    public static string ToCslJson(IEnumerable<Dictionary<string, object?>> sources) =>
        JsonSerializer.Serialize(sources, new JsonSerializerOptions { WriteIndented = true });

    public static string ToBibTeX(IEnumerable<Dictionary<string, object?>> sources)
    {
        var output = new StringBuilder();
        // Skips empty values; escaped is set only for name lists, which BibEscape has already
        // processed piece by piece.
        void Field(string name, string value, bool escaped = false) {
            if (value.Length > 0) {
                output.Append("  ").Append(name).Append(" = {").Append(escaped ? value : BibEscape(value)).Append("},\r\n");
            }
        }
        // Ordinal set of keys already written, used to make each citation key unique within one
        // export.
        var keys = new HashSet<string>(StringComparer.Ordinal);
        var missing = 0;

        foreach (var source in sources)
        {
            var record = JsonSerializer.SerializeToElement(source);
            // Types with no BibTeX counterpart here, such as webpage or dataset, fall back to
            // misc.
            var entryType = Text(record, "type") switch
            {
                "book" => "book",
                "chapter" => "incollection",
                "paper-conference" => "inproceedings",
                "thesis" => "phdthesis",
                "report" => "techreport",
                "article-journal" => "article",
                _ => "misc"
            };
            var key = Text(record, "id");
            // An empty id or one with characters outside ASCII letters, digits, underscore, hyphen
            // and dot is replaced by reference_1, reference_2 and so on.
            if (key.Length == 0 || key.Any(character => !char.IsAsciiLetterOrDigit(character) && character is not '_' and not '-' and not '.')) {
                key = "reference_" + (++missing);
            }
            var unique = key;
            var counter = 1;
            // Duplicates get a suffix starting at _2: a second "smith2020" becomes "smith2020_2",
            // a third "smith2020_3".
            while (!keys.Add(unique)) {
                unique = key + "_" + (++counter);
            }
            output.Append('@').Append(entryType).Append('{').Append(unique).Append(",\r\n");
            Field("title", Text(record, "title"));
            foreach (var name in new[] { "author", "editor", "translator" })
            {
                if (!record.TryGetProperty(name, out var people) || people.ValueKind != JsonValueKind.Array) continue;
                var values = new List<string>();
                foreach (var person in people.EnumerateArray())
                {
                    if (person.ValueKind != JsonValueKind.Object) continue;
                    var literal = Text(person, "literal");
                    if (literal.Length > 0)
                    {
                        // Wrapping a literal in braces keeps BibTeX from splitting it into name
                        // parts.
                        values.Add("{" + BibEscape(literal) + "}");
                        continue;
                    }
                    var particle = Text(person, "non-dropping-particle");
                    // A non-dropping particle joins the family name, e.g. "van" and "Gogh" give
                    // "van Gogh".
                    var family = string.Join(" ", new[] { particle, Text(person, "family") }.Where(part => part.Length > 0));
                    var given = Text(person, "given");
                    var suffix = Text(person, "suffix");
                    // Without a family name only the given name is written; with a suffix the
                    // three-part "Family, Suffix, Given" form is used.
                    values.Add(family.Length == 0 ? BibEscape(given) :
                        suffix.Length > 0 ? BibEscape(family) + ", " + BibEscape(suffix) + ", " + BibEscape(given) :
                        BibEscape(family) + (given.Length > 0 ? ", " + BibEscape(given) : ""));
                }
                Field(name, string.Join(" and ", values), escaped: true);
            }
            // Chapters and proceedings papers put the container in booktitle; every other type
            // uses journal.
            Field(entryType is "inproceedings" or "incollection" ? "booktitle" : "journal", Text(record, "container-title"));
            var date = Date(record, "issued");
            var dateParts = date.Split('/');
            // Date parts [[2020,5,3]] arrive as "2020/05/03", giving year 2020, month 05, day 03
            // and date 2020-05-03; a literal date without slashes is written whole as year and
            // date.
            Field("year", dateParts[0]);
            if (dateParts.Length > 1) Field("month", dateParts[1]);
            if (dateParts.Length > 2) Field("day", dateParts[2]);
            if (date.Length > 0) Field("date", date.Replace('/', '-'));
            foreach (var (field, property) in new[]
            {
                ("volume", "volume"), ("number", "issue"), ("pages", "page"), ("publisher", "publisher"),
                ("address", "publisher-place"), ("edition", "edition"), ("doi", "DOI"), ("url", "URL"),
                ("isbn", "ISBN"), ("issn", "ISSN"), ("language", "language"), ("abstract", "abstract")
            })
            {
                Field(field, Text(record, property));
            }
            // An article number is only exported as eid when there are no pages.
            if (Text(record, "page").Length == 0) Field("eid", Text(record, "number"));
            output.Append("}\r\n\r\n");
        }
        return output.ToString();
    }

    /// <summary>
    /// Escapes characters that are special in LaTeX and turns line breaks into spaces so a field
    /// stays on one line.
    /// </summary>
    private static string BibEscape(string value)
    {
        var output = new StringBuilder();
        foreach (var character in value)
        {
            output.Append(character switch
            {
                '\\' => "\\textbackslash{}", '{' => "\\{", '}' => "\\}", '&' => "\\&", '%' => "\\%",
                '$' => "\\$", '#' => "\\#", '_' => "\\_", '~' => "\\textasciitilde{}",
                '^' => "\\textasciicircum{}", '\n' or '\r' => " ", _ => character.ToString()
            });
        }
        return output.ToString();
    }

    public static string ToRis(IEnumerable<Dictionary<string, object?>> sources)
    {
        var output = new StringBuilder();
        void Add(string tag, string value)
        {
            // Whitespace-only values are skipped and line breaks become spaces, since each RIS tag
            // must fit on one line.
            if (!string.IsNullOrWhiteSpace(value)) output.Append(tag).Append("  - ").Append(value.Replace('\r', ' ').Replace('\n', ' ')).Append("\r\n");
        }

        foreach (var source in sources)
        {
            var record = JsonSerializer.SerializeToElement(source);
            void Creators(string key, string tag)
            {
                if (!record.TryGetProperty(key, out var people) || people.ValueKind != JsonValueKind.Array) return;
                foreach (var person in people.EnumerateArray())
                {
                    if (person.ValueKind != JsonValueKind.Object) continue;
                    var value = Text(person, "literal");
                    if (value.Length > 0)
                    {
                        // A literal gets an extra comma at its first comma or one at the end:
                        // "Acme, Inc." becomes "Acme,, Inc." and "UNESCO" becomes "UNESCO,".
                        var comma = value.IndexOf(',');
                        value = comma >= 0 ? value.Insert(comma, ",") : value + ",";
                    }
                    else
                    {
                        var particle = Text(person, "non-dropping-particle");
                        var family = string.Join(" ", new[] { particle, Text(person, "family") }.Where(part => part.Length > 0));
                        var given = Text(person, "given");
                        // Unlike BibTeX the suffix goes last here: "Family, Given, Suffix".
                        value = family.Length == 0 ? given : family + (given.Length == 0 ? "" : ", " + given);
                        var suffix = Text(person, "suffix");
                        if (suffix.Length > 0) value += ", " + suffix;
                    }
                    Add(tag, value);
                }
            }
            var type = Text(record, "type");
            var ris = type switch
            {
                "book" => "BOOK",
                "chapter" => "CHAP",
                "paper-conference" => "CONF",
                "thesis" => "THES",
                "webpage" => "ELEC",
                "report" => "RPRT",
                "dataset" => "DATA",
                "article-magazine" => "MGZN",
                "article-newspaper" => "NEWS",
                _ => "JOUR"
            };
            Add("TY", ris); Add("ID", Text(record, "id")); Add("TI", Text(record, "title"));
            Creators("author", "AU");
            // Editors of a whole book use A3; editors of other types use A2.
            Creators("editor", type == "book" ? "A3" : "A2");
            Creators("translator", "A4");
            // PY takes only the year before the first slash; DA keeps the full slash-separated
            // date.
            var issued = Date(record, "issued"); Add("PY", issued.Split('/')[0]); Add("DA", issued);
            Add("Y2", Date(record, "accessed")); Add("T2", Text(record, "container-title"));
            Add("J2", Text(record, "container-title-short"));
            foreach (var (tag, property) in new[] { ("DO", "DOI"), ("UR", "URL"), ("VL", "volume"), ("IS", "issue"),
                ("PB", "publisher"), ("CY", "publisher-place"), ("ET", "edition"), ("LA", "language"), ("AB", "abstract") })
            {
                Add(tag, Text(record, property));
            }
            var page = Text(record, "page");
            var pageDash = page.IndexOfAny(['–', '-']);
            // "123–145" with an en dash or hyphen gives SP 123 and EP 145; a leading dash or a
            // list such as "12, 15-18" is written whole to SP, and with no pages the article
            // number is used.
            if (pageDash > 0 && page.IndexOfAny([',', ';']) < 0) { Add("SP", page[..pageDash]); Add("EP", page[(pageDash + 1)..]); }
            else Add("SP", page.Length > 0 ? page : Text(record, "number"));
            // ISBN takes precedence; ISSN is written only when there is no ISBN.
            Add("SN", Text(record, "ISBN").Length > 0 ? Text(record, "ISBN") : Text(record, "ISSN"));
            output.Append("ER  -\r\n\r\n");
        }
        return output.ToString();
    }

    private static string Text(JsonElement record, string key)
    {
        // A missing or null property yields an empty string, which every writer treats as "skip
        // this field".
        if (!record.TryGetProperty(key, out var value) || value.ValueKind == JsonValueKind.Null) return "";
        // Arrays are joined with "; ", so a list of titles or languages becomes one field value.
        return value.ValueKind == JsonValueKind.Array
            ? string.Join("; ", value.EnumerateArray().Select(item => item.ToString()))
            : value.ToString();
    }

    private static string Date(JsonElement record, string key)
    {
        if (!record.TryGetProperty(key, out var date) || date.ValueKind != JsonValueKind.Object) return "";
        // Reads only the first date-parts array; the year is unpadded and later parts get two
        // digits, so [[1999, 7]] gives "1999/07". Non-integer parts are written as their text, and
        // without date-parts the literal is used.
        if (date.TryGetProperty("date-parts", out var parts) && parts.ValueKind == JsonValueKind.Array &&
            parts.GetArrayLength() > 0 && parts[0].ValueKind == JsonValueKind.Array)
            return string.Join("/", parts[0].EnumerateArray().Select((part, index) =>
                part.TryGetInt32(out var value) ? value.ToString(index == 0 ? "0" : "00", System.Globalization.CultureInfo.InvariantCulture) : part.ToString()));
        return Text(date, "literal");
    }
}
