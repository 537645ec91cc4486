/*
 * Checks a citation edit request against the open document's view before anything is written, and
 * stops the edit with an InvalidOperationException on the first mismatch. It covers cursor
 * position, schema version, placement, identifier sets and the rendered text and runs. Along the
 * way it upgrades the options to schema 2, clears every citation's options snapshot, keeps one
 * snapshot when no bibliography will exist, and encodes each planned citation. ReadBase turns a
 * Word range's font flags into a BaseFormat.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DorteTo.Word.Host {
    internal sealed partial class DocumentController {
        private static void ValidatePlan(EditSession session, HostRequest request) {
            // A request whose EditId is the view's new-citation id is an insertion, which the view
            // may forbid at the current cursor.
            if (request.EditId == session.View.NewCitationId && !session.View.InsertionAllowed) {
                throw new InvalidOperationException("Place the cursor outside the bibliography or other generated Word fields before adding a citation.");
            }
            if (request.Options == null ||
                ((request.Options.SchemaVersion != 1 && request.Options.SchemaVersion != 2) ||
                 request.Plan == null || request.Citations == null)) {
                throw new InvalidOperationException("The citation formatting plan is incomplete.");
            }
            ValidateExtendedOptions(request.Options);
            // Both accepted versions leave here as version 2, so later steps only see the newer
            // schema.
            request.Options.SchemaVersion = 2;
            if (request.Options.BibliographySources.Count > 0 && request.Plan.Bibliography.Count == 0) {
                throw new InvalidOperationException("This document has bibliography-only sources. Choose a style with bibliography rules to preserve its reading list.");
            }
            foreach (var citation in request.Citations) {
                citation.DocumentOptionsSnapshot = "";
            }
            // With deferred formatting the plan's bibliography is not used yet, so the document
            // itself is searched for an existing one.
            bool hasBibliography = request.DeferFormatting ? FindBibliography(session.Document) != null : request.Plan.Bibliography.Count > 0;
            if (request.Citations.Count > 0 && !hasBibliography) {
                // Without a bibliography to carry them, the options are kept on the first citation
                // alone; the other citations keep the empty snapshot set above.
                request.Citations[0].DocumentOptionsSnapshot = FieldCodec.EncodeOptions(request.Options);
            }
            if (request.Options.Placement != "body" && request.Options.Placement != "footnote" && request.Options.Placement != "endnote") {
                throw new InvalidOperationException("Unknown citation placement.");
            }
            var plannedIds = new HashSet<string>(request.Citations.Select(item => item.Id));
            // A set smaller than the list means two planned citations share an id.
            if (plannedIds.Count != request.Citations.Count || request.Citations.Count > 10000 ||
                request.Plan.Citations.Count != plannedIds.Count) {
                throw new InvalidOperationException("The citation plan has conflicting identifiers.");
            }
            var existingIds = new HashSet<string>(session.View.Citations.Select(item => item.Id));
            // Adding the new id lets a citation that is being inserted pass the check below.
            existingIds.Add(session.View.NewCitationId);
            foreach (var citation in request.Citations) {
                if (!existingIds.Contains(citation.Id)) throw new InvalidOperationException("The citation plan targets an unknown occurrence.");
                FieldCodec.Encode(citation);
            }
            foreach (var citation in session.View.Citations) {
                // Every citation already in the document must stay in the plan, except the one
                // being edited, which may be dropped.
                if (!plannedIds.Contains(citation.Id) && citation.Id != request.EditId) throw new InvalidOperationException("Only the citation being edited can be removed.");
            }
            foreach (var citation in request.Plan.Citations) {
                if (!plannedIds.Contains(citation.Id) || string.IsNullOrEmpty(citation.Text) ||
                    citation.Text.Contains("\r") || citation.Text.Contains("\n")) throw new InvalidOperationException("A citation rendered empty or unsupported content.");
                ValidateRuns(citation.Text, citation.Runs);
            }
            // Together with the count check and the containment test above, this makes the
            // rendered ids match the planned ids one to one.
            if (request.Plan.Citations.Select(item => item.Id).Distinct().Count() != plannedIds.Count) {
                throw new InvalidOperationException("The rendered citation identifiers are not unique.");
            }
            foreach (var entry in request.Plan.Bibliography) ValidateRuns(entry.Text, entry.Runs);
        }

        private static void ValidateRuns(string text, List<RichRun> runs) {
            // The runs must join to exactly the text, and control characters other than CR and tab
            // are refused, so a line feed fails here.
            if (text == null || text.Length > 500000 || runs == null || string.Concat(runs.Select(run => run.Text)) != text ||
                text.Any(character => character < ' ' && character != '\r' && character != '\t')) {
                throw new InvalidOperationException("The citation processor produced invalid rich text.");
            }
        }

        /// <summary>
        /// Word reports true as -1, so any other value, including mixed formatting, reads as false.
        /// </summary>
        private static BaseFormat ReadBase(dynamic range) {
            return new BaseFormat {
                Bold = range.Font.Bold == -1, Italic = range.Font.Italic == -1,
                Superscript = range.Font.Superscript == -1, Subscript = range.Font.Subscript == -1,
                SmallCaps = range.Font.SmallCaps == -1
            };
        }
    }
}
