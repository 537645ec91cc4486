/*
 * Moves the bibliography field, spanning one character before its code to one after its result, to
 * a session's captured insertion point as a single custom undo record. Targets outside the main
 * text, a missing bibliography or a cursor inside a citation are refused, and a target already
 * within the span changes nothing. A failed move is undone when the document fingerprint differs
 * from the session's.
 */
using System;

namespace DorteTo.Word.Host
{
    internal sealed partial class DocumentController
    {
        private HostResponse MoveBibliography(EditSession session)
        {
            if (session.Target.StoryType != 1) throw new InvalidOperationException("Place the bibliography in the main document text.");
            dynamic bibliography = FindBibliography(session.Document);
            if (bibliography == null) throw new InvalidOperationException("Insert and format a citation before moving its bibliography.");
            // With code starting at 100 and a result ending at 250, targets 99 through 251 count
            // as already here.
            if (session.Target.Start >= bibliography.Code.Start - 1 && session.Target.Start <= bibliography.Result.End + 1)
                return new HostResponse { Ok = true, Message = "The bibliography is already here." };
            if (!string.IsNullOrEmpty(session.View.EditingId)) throw new InvalidOperationException("Place the cursor outside a citation before moving the bibliography.");
            application.UndoRecord.StartCustomRecord("Move DorteTo bibliography");
            bool started = true;
            bool verified = false;
            try
            {
                dynamic original = bibliography.Result.Duplicate;
                original.SetRange(bibliography.Code.Start - 1, bibliography.Result.End + 1);
                dynamic insertion = session.Target.Duplicate;
                // Set just before writing, so a failure before this point only closes the record
                // and undoes nothing.
                verified = true;
                insertion.FormattedText = original.FormattedText;
                original.Delete();
            }
            catch
            {
                // Closing the record first lets Undo(1) revert the whole move, and clearing
                // started keeps finally from closing it a second time.
                application.UndoRecord.EndCustomRecord();
                started = false;
                if (verified && Fingerprint(session.Document) != session.Fingerprint && !(bool)session.Document.Undo(1))
                    throw new InvalidOperationException("Word could not undo the bibliography move. Restore the last saved copy before continuing.");
                throw;
            }
            finally { if (started) application.UndoRecord.EndCustomRecord(); }
            // The session is discarded only after a successful move.
            sessions.Remove(session.View.SessionId);
            return new HostResponse { Ok = true, Message = "Bibliography moved to the captured insertion point." };
        }
    }
}
