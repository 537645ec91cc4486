/*
 * Computes a 1-based index for a new note by counting the footnotes and endnotes whose references
 * start before the target's effective position.
 */
namespace DorteTo.Word.Host
{
    internal sealed partial class DocumentController
    {
        private static int NewNoteIndex(dynamic document, dynamic target)
        {
            int position = EffectivePosition(document, target);
            // Two earlier footnotes and one earlier endnote give 4.
            int index = 1;

            foreach (dynamic existing in document.Footnotes)
            {
                // A reference starting exactly at the position is not counted.
                if (existing.Reference.Start < position)
                {
                    index++;
                }
            }

            // Endnotes add to the same count as footnotes.
            foreach (dynamic existing in document.Endnotes)
            {
                if (existing.Reference.Start < position)
                {
                    index++;
                }
            }

            return index;
        }
    }
}
