/*
 * Builds a colon-separated key from the active document's full name and the current selection's
 * story type, start and end.
 */
namespace DorteTo.Word.Host
{
    internal sealed partial class DocumentController
    {
        internal string SelectionKey()
        {
            if (application.Documents.Count == 0)
            {
                // With no documents open, an empty key is returned and the selection is never
                // read.
                return "";
            }
            var range = application.Selection.Range;
            return application.ActiveDocument.FullName + ":" + range.StoryType + ":" + range.Start + ":" + range.End;
        }
    }
}
