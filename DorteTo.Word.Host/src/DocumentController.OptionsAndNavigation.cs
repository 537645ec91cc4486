/*
 * Validates bibliography layout and bibliography-only source options, lists citation occurrences
 * for display, and moves the document selection to a chosen citation. ValidateExtendedOptions
 * fills null parts before checking and calls FieldCodec.EncodeOptions only after every check
 * passes. Navigate drops the current session and returns a fresh response from Begin.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace DorteTo.Word.Host
{
    internal sealed partial class DocumentController
    {
        static void ValidateExtendedOptions(DocumentOptions options) {
            // Null layout and source list are replaced with new instances, so the checks and the
            // encoder below never meet null.
            if (options.Layout == null) options.Layout = new BibliographyLayout();
            if (options.BibliographySources == null) options.BibliographySources = new List<Dictionary<string, object>>();
            var layout = options.Layout;
            // FontSize and LineSpacing may be zero, but otherwise must be at least 6 and 1.
            // SpaceAfter and HangingIndent accept -1 or 0 to 144, so -0.5 fails.
            if (layout.Heading == null || layout.FontName == null || layout.Heading.Length > 200 || layout.FontName.Length > 100 || layout.Heading.Any(Char.IsControl) || layout.FontName.Any(Char.IsControl) || !Finite(layout.FontSize, 0, 144) || (layout.FontSize > 0 && layout.FontSize < 6) || !Finite(layout.LineSpacing, 0, 3) || (layout.LineSpacing > 0 && layout.LineSpacing < 1) || !Finite(layout.SpaceAfter, -1, 144) || (layout.SpaceAfter < 0 && layout.SpaceAfter != -1) || !Finite(layout.HangingIndent, -1, 144) || (layout.HangingIndent < 0 && layout.HangingIndent != -1))
                throw new InvalidOperationException("Check bibliography font, spacing and indentation. Use a single-line heading.");
            if (options.BibliographySources.Count > 10000) throw new InvalidOperationException("Use up to 10,000 bibliography-only references.");
            var ids = new HashSet<string>(); object id;
            // Each id must be 1 to 160 characters starting with a letter or digit and unique by
            // its string form. Each source's JSON must fit in 150,000 UTF-8 bytes.
            foreach (var source in options.BibliographySources) if (source == null || !source.TryGetValue("id", out id) || id == null || !Regex.IsMatch(id.ToString(), "^[A-Za-z0-9][A-Za-z0-9._-]{0,159}$") || !ids.Add(id.ToString()) || System.Text.Encoding.UTF8.GetByteCount(FieldCodec.Json().Serialize(source)) > 150000) throw new InvalidOperationException("The bibliography-only source list contains invalid or duplicate references.");
            FieldCodec.EncodeOptions(options);
        }
        static bool Finite(double value, double minimum, double maximum) { return !Double.IsNaN(value) && !Double.IsInfinity(value) && value >= minimum && value <= maximum; }
        static List<CitationOccurrence> Occurrences(List<ManagedField> fields) {
            var results = new List<CitationOccurrence>(); var body = 0;
            // Context is the first paragraph of the field result with line breaks flattened; 200
            // characters become 177 plus an ellipsis. Stories 2 and 3 are labelled by note index,
            // and other fields are counted, so the third reads "Citation 3".
            foreach (var field in fields) { string text = ((string)field.Field.Result.Paragraphs.First.Range.Text).Replace('\r', ' ').Replace('\n', ' ').Trim(); if (text.Length > 180) text = text.Substring(0, 177) + "…"; results.Add(new CitationOccurrence { Id = field.Citation.Id, Location = field.Story == 2 ? "Footnote · note " + field.Citation.NoteIndex : field.Story == 3 ? "Endnote · note " + field.Citation.NoteIndex : "Citation " + (++body), Context = text, SourceIds = field.Citation.Items.Select(item => item.Source["id"].ToString()).Distinct().ToList() }); }
            return results;
        }
        HostResponse Navigate(EditSession session, string id) {
            // SingleOrDefault throws if two fields share the id.
            ManagedField field = session.Fields.SingleOrDefault(candidate => candidate.Citation.Id == id);
            if (field == null) throw new InvalidOperationException("That citation is no longer available. Reopen Document references.");
            session.Document.Activate(); field.Field.Result.Select();
            // The session is removed before Begin, so the next response starts from a new session.
            sessions.Remove(session.View.SessionId);
            return Begin();
        }
    }
}
