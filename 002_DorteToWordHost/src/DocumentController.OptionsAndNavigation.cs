using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace DorteTo.Word.Host
{
    internal sealed partial class DocumentController
    {
        static void ValidateExtendedOptions(DocumentOptions options) {
            // Null parts are replaced in the caller's options object before validation, so the
            // caller sees the defaults afterwards.
            if (options.Layout == null) options.Layout = new BibliographyLayout();
            if (options.BibliographySources == null) options.BibliographySources = new List<Dictionary<string, object>>();
            var l = options.Layout;
            // Zero is accepted for FontSize and LineSpacing; any other value must be at least 6
            // and 1 respectively. For SpaceAfter and HangingIndent, -1 is the only negative value
            // allowed. Control characters are rejected, so the heading stays on one line.
            if (l.Heading == null || l.FontName == null || l.Heading.Length > 200 || l.FontName.Length > 100 || l.Heading.Any(Char.IsControl) || l.FontName.Any(Char.IsControl) || !Finite(l.FontSize, 0, 144) || (l.FontSize > 0 && l.FontSize < 6) || !Finite(l.LineSpacing, 0, 3) || (l.LineSpacing > 0 && l.LineSpacing < 1) || !Finite(l.SpaceAfter, -1, 144) || (l.SpaceAfter < 0 && l.SpaceAfter != -1) || !Finite(l.HangingIndent, -1, 144) || (l.HangingIndent < 0 && l.HangingIndent != -1))
                throw new InvalidOperationException("Check bibliography font, spacing and indentation. Use a single-line heading.");
            if (options.BibliographySources.Count > 10000) throw new InvalidOperationException("Use up to 10,000 bibliography-only references.");
            var ids = new HashSet<string>(); object id;
            // Each id must match the pattern and be unique. Each source, serialized to JSON, must
            // fit in 150,000 UTF-8 bytes.
            foreach (var source in options.BibliographySources) if (source == null || !source.TryGetValue("id", out id) || id == null || !Regex.IsMatch(id.ToString(), "^[A-Za-z0-9][A-Za-z0-9._-]{0,159}$") || !ids.Add(id.ToString()) || System.Text.Encoding.UTF8.GetByteCount(FieldCodec.Json().Serialize(source)) > 150000) throw new InvalidOperationException("The bibliography-only source list contains invalid or duplicate references.");
            FieldCodec.EncodeOptions(options);
        }
        static bool Finite(double value, double minimum, double maximum) { return !Double.IsNaN(value) && !Double.IsInfinity(value) && value >= minimum && value <= maximum; }
        static List<CitationOccurrence> Occurrences(List<ManagedField> fields) {
            var results = new List<CitationOccurrence>(); var body = 0;
            // Only body citations take a running number; notes show their NoteIndex instead. The
            // context is the first paragraph flattened to one line and capped at 180 characters:
            // 177 characters plus an ellipsis.
            foreach (var field in fields) { string text = ((string)((dynamic)field.Field).Result.Paragraphs.First.Range.Text).Replace('\r', ' ').Replace('\n', ' ').Trim(); if (text.Length > 180) text = text.Substring(0, 177) + "…"; results.Add(new CitationOccurrence { Id = field.Citation.Id, Location = field.Story == 2 ? "Footnote · note " + field.Citation.NoteIndex : field.Story == 3 ? "Endnote · note " + field.Citation.NoteIndex : "Citation " + (++body), Context = text, SourceIds = field.Citation.Items.Select(item => item.Source["id"].ToString()).Distinct().ToList() }); }
            return results;
        }
        HostResponse Navigate(EditSession session, string id) {
            // SingleOrDefault throws if two fields share the id.
            ManagedField field = session.Fields.SingleOrDefault(candidate => candidate.Citation.Id == id);
            if (field == null) throw new InvalidOperationException("That citation is no longer available. Reopen Document references.");
            ((dynamic)session.Document).Activate(); ((dynamic)field.Field).Result.Select();
            // The old session is dropped before Begin, so Begin builds a fresh one after the
            // selection.
            sessions.Remove(session.View.SessionId);
            return Begin();
        }
    }
}
