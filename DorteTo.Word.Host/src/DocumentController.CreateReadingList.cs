/*
 * Builds a reading list as a new Word document that holds only a bibliography. It first checks
 * that the request carries no in-text citations and at least one bibliography entry. It then
 * writes the bibliography into a fresh document, stores the options with it at schema version 2
 * and removes the current edit session. On failure the new document is closed unsaved and the
 * original document is activated again.
 */
using System;

namespace DorteTo.Word.Host
{
    internal sealed partial class DocumentController
    {
        private HostResponse CreateReadingList(EditSession session, HostRequest request)
        {
            // A request with any citations is refused, because a reading list holds bibliography
            // entries alone. Schema versions other than 1 or 2 are refused too.
            if (request.Options == null ||
                request.Plan == null ||
                request.Citations == null ||
                request.Citations.Count != 0 ||
                request.Plan.Citations.Count != 0 ||
                request.Plan.Bibliography.Count == 0 ||
                (request.Options.SchemaVersion != 1 && request.Options.SchemaVersion != 2))
            {
                throw new InvalidOperationException("Choose references and a style with a bibliography to create a reading list.");
            }

            ValidateExtendedOptions(request.Options);
            if (request.Options.BibliographySources.Count == 0)
            {
                throw new InvalidOperationException("Select references for the reading list.");
            }

            foreach (RichText entry in request.Plan.Bibliography)
            {
                ValidateRuns(entry.Text, entry.Runs);
            }

            // Version 1 options are raised to 2 only after all checks pass.
            request.Options.SchemaVersion = 2;
            dynamic document = null;

            try
            {
                document = application.Documents.Add();
                bool bibliographyChanged = false;
                UpdateBibliography(document, request.Plan, request.Options, ref bibliographyChanged);
                // Drops the empty first paragraph of the new document, but only when other
                // paragraphs follow it.
                if (document.Paragraphs.Count > 1 && (string)document.Paragraphs.First.Range.Text == "\r")
                {
                    document.Paragraphs.First.Range.Delete();
                }

                SaveOptions(document, request.Options, true);
                sessions.Remove(session.View.SessionId);
                document.Activate();
                document.Range(0, 0).Select();

                return new HostResponse
                {
                    Ok = true,
                    Message = "A new editable bibliography document is open. Its sources are stored with it."
                };
            }
            catch
            {
                if (document != null)
                {
                    // Passing 0 closes the new document without saving it.
                    document.Close(0);
                }
                session.Document.Activate();
                throw;
            }
        }
    }
}
