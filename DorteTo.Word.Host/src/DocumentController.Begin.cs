/*
 * Starts an edit session for the Word cursor. It checks that a document is open and the cursor is
 * in the main text, a footnote or an endnote, then scans the managed fields to see whether the
 * cursor sits on an existing citation. It builds a DocumentView that holds the citations, the
 * options and where a new citation would go. It stores the view with the document, target range,
 * fields and a fingerprint under a new session id, and returns a copy of the view.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DorteTo.Word.Host
{
    /// <summary>
    /// State captured by Begin and stored in sessions under the view's SessionId.
    /// </summary>
    internal sealed class EditSession
    {
        public dynamic Document;
        public dynamic Target;
        public string Fingerprint = "";
        public Dictionary<string, string> FingerprintParts =
            new Dictionary<string, string>();
        public DocumentView View;
        public List<ManagedField> Fields = new List<ManagedField>();
    }

    internal sealed partial class DocumentController
    {
        private HostResponse Begin()
        {
            const int mainTextStory = 1;
            const int footnotesStory = 2;
            const int endnotesStory = 3;

            if (application.Documents.Count == 0)
                throw new InvalidOperationException("Open an editable Word document to use DorteTo.");
            dynamic document = application.ActiveDocument;
            ValidateDocument(document);
            // Duplicate gives a range that stays put when the user's selection later moves.
            dynamic target = application.Selection.Range.Duplicate;
            int storyType = target.StoryType;
            if (storyType != mainTextStory &&
                storyType != footnotesStory &&
                storyType != endnotesStory)
                throw new InvalidOperationException(
                    "Choose an insertion point in the main text, a table, a footnote, or an endnote.");

            List<ManagedField> fields = Scan(document);
            string editingId = "";
            int cursor = target.Start;
            int position = EffectivePosition(document, target);
            foreach (ManagedField field in fields)
            {
                // The window reaches one character past the field's code start and result end, so
                // a cursor right beside a citation still edits it. If several fields match, the
                // last one in the list wins.
                if (field.Story == storyType && cursor >= field.Field.Code.Start - 1 &&
                    cursor <= field.Field.Result.End + 1)
                    editingId = field.Citation.Id;
            }

            // A non-empty selection is accepted only when it lies on an existing citation.
            if (editingId.Length == 0 && target.Start != target.End)
                throw new InvalidOperationException(
                    "Place the cursor where the citation should go, or inside an existing DorteTo citation.");

            bool insertionAllowed = true;
            if (editingId.Length == 0)
            {
                // This checks every Word field in the story, not only managed ones. A cursor
                // inside or next to one blocks insertion without throwing.
                dynamic probe = target.Duplicate;
                probe.WholeStory();
                foreach (dynamic item in probe.Fields)
                {
                    if (cursor >= item.Code.Start - 1 && cursor <= item.Result.End + 1)
                        insertionAllowed = false;
                }
            }

            DocumentOptions options = LoadOptions(document, fields, out bool hasStoredOptions);
            DocumentView view = new DocumentView();
            view.SessionId = Guid.NewGuid().ToString("N");
            view.Title = document.Name;
            view.EditingId = editingId;
            view.NewCitationId = Guid.NewGuid().ToString("N");
            view.Options = options;
            view.WordVersion = application.Build;
            view.Citations =
                fields.Select(field => field.Citation).ToList();
            // Counts the citations that come before the cursor. In a note, citations at the same
            // Position in that story also count if their code starts before the cursor. For
            // example, 3 earlier-position fields plus 2 earlier in the same note give 5.
            view.InsertionIndex = fields.Count(field => field.Position < position ||
                (storyType != mainTextStory &&
                field.Position == position && field.Story == storyType &&
                field.Field.Code.Start < cursor));
            view.NewNoteIndex = NewNoteIndex(document, target);
            view.TargetStory = storyType;
            view.InsertionAllowed = insertionAllowed;
            view.HasStoredOptions = hasStoredOptions;
            view.Occurrences = Occurrences(fields);

            // Once 12 sessions are held, all of them are dropped before the new one is added.
            if (sessions.Count >= 12) sessions.Clear();
            Dictionary<string, string> fingerprint;
            string signature = Fingerprint(document, out fingerprint);
            sessions[view.SessionId] =
                new EditSession
                {
                    Document = document,
                    Target = target,
                    Fingerprint = signature,
                    FingerprintParts = fingerprint,
                    View = view,
                    Fields = fields
                };
            // The JSON round trip returns a separate copy, so changes to the response leave the
            // stored session's view unchanged.
            return new HostResponse
            {
                Ok = true,
                Document = FieldCodec.Json().Deserialize<DocumentView>(
                    FieldCodec.Json().Serialize(view))
            };
        }
    }
}
