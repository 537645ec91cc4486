/*
 * Commits a citation edit session to a Word document as one custom undo record. It can insert a
 * new citation field, moving it into a footnote or endnote when asked. It deletes fields that are
 * no longer wanted, rewrites fields whose code or text differ, then refreshes the bibliography and
 * saves the options. The document is then rescanned and checked against the request for count,
 * ids, order, text and note indexes, and any mismatch throws. On failure it closes the undo
 * record, undoes it once if the fingerprint shows a change, restores the earlier options and
 * rethrows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DorteTo.Word.Host
{
    internal sealed partial class DocumentController
    {
        private HostResponse Commit(EditSession session, HostRequest request)
        {
            ValidatePlan(session, request);
            dynamic document = session.Document;
            var options = session.View.Options;
            // ToDictionary throws on a duplicate id here, before the try block, so a bad plan
            // fails before anything in the document is touched.
            var renders = request.Plan.Citations.ToDictionary(item => item.Id);
            var updatedCitations = request.Citations.ToDictionary(item => item.Id);
            bool started = false;
            bool changed = false;
            bool optionsChanged = false;
            // The user's screen-updating setting is kept so the finally block can put it back
            // whatever happens.
            bool screenUpdating = application.ScreenUpdating;

            try
            {
                document.Activate();
                // All edits go into one custom record, so a single Undo(1) in the catch block
                // reverts them together. The started flag tracks whether EndCustomRecord is still
                // owed.
                application.UndoRecord.StartCustomRecord("DorteTo citations");
                started = true;
                application.ScreenUpdating = false;
                // The new citation is added to this map further down, so the update loop finds its
                // field the same way as fields that already existed.
                var existing = session.Fields.ToDictionary(
                    (ManagedField entry) => entry.Citation.Id,
                    (ManagedField entry) => entry);

                // A field is inserted only when the edited id matches the view's placeholder id
                // for a new citation.
                if (!string.IsNullOrEmpty(request.EditId) && request.EditId == session.View.NewCitationId)
                {
                    var citation = request.Citations.Single(item => item.Id == request.EditId);
                    dynamic range = session.Target.Duplicate;
                    // StoryType 1 is the main text story. A note can only be anchored there, so
                    // for a non-body placement the field goes at the start of the new note's
                    // range, which is collapsed to its start.
                    if (range.StoryType == 1 && request.Options.Placement != "body")
                    {
                        changed = true;
                        dynamic anchor = request.Options.Placement == "footnote"
                            ? document.Footnotes.Add(range)
                            : document.Endnotes.Add(range);
                        range = anchor.Range.Duplicate;
                        range.Collapse(1);
                    }
                    // The format read at the insertion point becomes the base format that
                    // ApplyRuns layers the rendered runs onto.
                    citation.BaseFormat = ReadBase(range);
                    changed = true;
                    var insertion = CreateField(
                        range,
                        FieldCodec.CitationMarker + FieldCodec.Encode(citation));
                    existing.Add(citation.Id, new ManagedField { Field = insertion, Citation = citation, Story = range.StoryType });
                }

                var desired = new HashSet<string>(request.Citations.Select((citation) => citation.Id));
                // This loop walks session.Fields rather than existing, so the field just inserted
                // is never a candidate for deletion.
                foreach (var entry in session.Fields)
                {
                    if (!desired.Contains(entry.Citation.Id))
                    {
                        changed = true;
                        entry.Field.Delete();
                    }
                }

                foreach (var citation in request.Citations)
                {
                    citation.SchemaVersion = 2;
                    // A requested id with no field throws KeyNotFoundException, which the catch
                    // block undoes like any other failure.
                    var entry = existing[citation.Id];
                    citation.BaseFormat = entry.Citation.BaseFormat;
                    var rendered = renders[citation.Id];
                    citation.LastRenderedText = rendered.Text;
                    // The digest covers the serialized runs, so a change in formatting alone gives
                    // a different value even when the text stays the same.
                    using (var hash = System.Security.Cryptography.SHA256.Create())
                    {
                        citation.LastFormatDigest = Convert.ToBase64String(
                            hash.ComputeHash(Encoding.UTF8.GetBytes(
                                FieldCodec.Json().Serialize(rendered.Runs))));
                    }
                    var desiredCode = " " + FieldCodec.CitationMarker + FieldCodec.Encode(citation) + " ";
                    // Only the result text and the space-padded code are compared. A field whose
                    // two texts already match is left as it is.
                    bool fieldChanged = (string)entry.Field.Result.Text != rendered.Text ||
                        (string)entry.Field.Code.Text != desiredCode;
                    if (fieldChanged)
                    {
                        changed = true;
                        // The field is unlocked only for the rewrite and then locked again.
                        entry.Field.Locked = false;
                        entry.Field.Code.Text = desiredCode;
                        ApplyRuns(entry.Field.Result, rendered.Text, rendered.Runs, citation.BaseFormat);
                        entry.Field.Locked = true;
                    }
                }

                if (request.DeferFormatting)
                {
                    UpdateBibliographySnapshot(document, request.Options, ref changed);
                }
                else
                {
                    UpdateBibliography(document, request.Plan,
                        request.Options, ref changed);
                }
                // optionsChanged records whether SaveOptions reported a change, so the catch block
                // knows to write the earlier options back.
                optionsChanged = SaveOptions(document, request.Options,
                    request.Citations.Count > 0 || FindBibliography(document) != null);
                // The rescan reads back what Word now holds, so the checks below test the real
                // document and not the in-memory plan.
                List<ManagedField> resulting = Scan(document);
                if (resulting.Count != request.Citations.Count ||
                    !new HashSet<string>(resulting.Select((item) => item.Citation.Id)).SetEquals(desired))
                {
                    throw new InvalidOperationException(
                        "Word returned an inconsistent citation count. The operation will be undone.");
                }
                if (!resulting.Select((item) => item.Citation.Id).SequenceEqual(
                    request.Citations.Select((item) => item.Id)))
                {
                    throw new InvalidOperationException(
                        "Word returned a different citation order. The operation will be undone.");
                }
                foreach (var entry in resulting)
                {
                    string expected = renders[entry.Citation.Id].Text;
                    if ((string)entry.Field.Result.Text != expected)
                        throw new InvalidOperationException(
                            "Word did not retain the formatted citation text.");
                    // A citation whose note index differs from the one the request was built with
                    // means the plan no longer fits the document.
                    if (entry.Citation.NoteIndex != updatedCitations[entry.Citation.Id].NoteIndex)
                        throw new InvalidOperationException(
                            "The note order changed. Reopen the citation window before formatting.");
                }

                // started is cleared right away so the finally block does not end the record a
                // second time.
                application.UndoRecord.EndCustomRecord();
                started = false;
                if (!string.IsNullOrEmpty(request.EditId) &&
                    existing.ContainsKey(request.EditId) &&
                    desired.Contains(request.EditId))
                {
                    // Collapse(0) moves to the end of the field result, and Move(1, 1) steps one
                    // character past it, leaving the cursor after the edited citation.
                    dynamic cursor = existing[request.EditId].Field.Result.Duplicate;
                    cursor.Collapse(0);
                    cursor.Move(1, 1);
                    cursor.Select();
                }
                return new HostResponse
                {
                    Ok = true,
                    Message = request.Citations.Count + " citation groups updated."
                };
            }
            catch
            {
                if (started)
                {
                    application.UndoRecord.EndCustomRecord();
                    started = false;
                }
                // The undo runs only if an edit was attempted and the document's fingerprint
                // really differs from the one taken when the session opened.
                if (changed && Fingerprint(document) != session.Fingerprint)
                {
                    document.Activate();
                    if (!document.Undo(1))
                        throw new InvalidOperationException(
                            "Word could not undo a partial citation operation. " +
                            "Close without saving and restore the last saved version.");
                }
                if (optionsChanged)
                {
                    // The options captured from session.View before the edits are written back.
                    SaveOptions(document, options,
                        session.View.Citations.Count > 0 || FindBibliography(document) != null);
                }
                // The original exception is rethrown unchanged after the rollback.
                throw;
            }
            finally
            {
                // This guard keeps the undo record from being left open on any exit path.
                if (started) application.UndoRecord.EndCustomRecord();
                application.ScreenUpdating = screenUpdating;
            }
        }
    }
}
