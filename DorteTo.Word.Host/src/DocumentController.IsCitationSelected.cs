/*
 * Reports whether the cursor in an editable Word document sits within or touching a field whose
 * code marks it as a DorteTo citation, searching every field in the selection's story.
 */
using System;

namespace DorteTo.Word.Host {
    internal sealed partial class DocumentController {
        internal bool IsCitationSelected() {
            if (application.Documents.Count == 0 || application.ActiveDocument.ReadOnly) {
                return false;
            }
            // Duplicate lets WholeStory widen a copy instead of moving the user's selection.
            dynamic range = application.Selection.Range.Duplicate;
            int storyType = range.StoryType;
            int start = range.Start;
            // Only main text, footnote and endnote stories are searched.
            if (storyType != 1 && storyType != 2 && storyType != 3) {
                return false;
            }
            range.WholeStory();
            foreach (dynamic field in range.Fields) {
                // The first field spanning the cursor, with one character of slack either side,
                // decides the result.
                if (start >= field.Code.Start - 1 && start <= field.Result.End + 1) {
                    return ((string)field.Code.Text).Trim().StartsWith("ADDIN DORTETO.CITE.v", StringComparison.Ordinal);
                }
            }
            return false;
        }
    }
}
