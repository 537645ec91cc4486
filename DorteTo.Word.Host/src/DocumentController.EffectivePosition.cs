/*
 * Maps a selected range to a character position, translating a range inside a footnote or endnote
 * into the start of that note's reference mark.
 */
using System;

namespace DorteTo.Word.Host
{
    internal sealed partial class DocumentController
    {
        private static int EffectivePosition(dynamic document, dynamic target)
        {
            if (target.StoryType == 1)
                return target.Start;
            dynamic notes;
            // Story type 2 searches footnotes; any other non-1 type searches endnotes.
            if (target.StoryType == 2)
                notes = document.Footnotes;
            else
                notes = document.Endnotes;
            // The first note whose range fully contains the target wins.
            foreach (dynamic note in notes)
                if (target.Start >= note.Range.Start && target.End <= note.Range.End) return note.Reference.Start;
            // Reached when no note contains the target, such as a selection that spans past a
            // note's end.
            throw new InvalidOperationException("The note insertion point could not be identified. Select it again.");
        }
    }
}
