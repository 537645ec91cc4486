/*
 * Exports the session document's current content to a new .docx, strips its owned citation fields
 * and custom XML parts, and saves it. On failure, the copy is closed and its file deleted; on
 * success, the session is dropped.
 */
using System;
using System.IO;

namespace DorteTo.Word.Host
{
    internal sealed partial class DocumentController
    {
        private HostResponse ExportCopy(EditSession session, string outputPath)
        {
            string path = Path.GetFullPath(outputPath ?? "");
            if (!path.EndsWith(".docx", StringComparison.OrdinalIgnoreCase) || File.Exists(path)) throw new InvalidOperationException("Choose a new .docx filename for the clean copy.");
            FlatOpc.WritePackage((string)session.Document.Content.WordOpenXML, path);
            dynamic copy = null;
            try
            {
                copy = application.Documents.Open(path, false, false, false);
                // Walks every story and its linked story ranges, going backwards through fields
                // because Unlink removes a field and shifts later indices.
                foreach (dynamic story in copy.StoryRanges)
                    for (dynamic range = story; range != null; range = range.NextStoryRange)
                        for (int i = range.Fields.Count; i >= 1; i--)
                        {
                            dynamic field = range.Fields.Item(i);
                            if (FieldCodec.IsOwned((string)field.Code.Text)) field.Unlink();
                        }
                dynamic parts = copy.CustomXMLParts.SelectByNamespace(FieldCodec.Namespace);
                // Deleting from the highest index keeps the lower indices valid.
                for(int i=parts.Count;i>=1;i--)parts.Item(i).Delete();
                // Format 12 is the Word .docx format.
                copy.SaveAs2(path, 12);
            }
            catch { if (copy != null) { copy.Close(0); copy = null; } File.Delete(path); throw; }
            finally
            {
                if (copy != null) copy.Close(0);
                // Opening the copy moves focus to it, so the original is re-activated.
                session.Document.Activate();
            }
            // Reached only after a successful save, since failures rethrow.
            sessions.Remove(session.View.SessionId);
            return new HostResponse { Ok = true, Message = "Clean Word copy saved. The original keeps its live citations." };
        }
    }
}
