/*
 * Collects owned fields from a Word document's main text, footnotes and endnotes, and rejects any
 * owned field found in another story. Each scanned story gets its own index and, for notes, its
 * reference start; both go to ScanRange along with the shared entry list and identity set.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DorteTo.Word.Host {
  internal sealed partial class DocumentController {
    internal static List<ManagedField> Scan(dynamic document) {
      var entries = new List<ManagedField>();
      var identities = new HashSet<string>();
      var storyIndex = 0;
      // Holds each note's reference start with its range so that notes are scanned in document
      // order: a footnote referenced at 40 comes before an endnote at 120.
      var storyRanges = new List<Tuple<int, object>>();
      foreach (var note in document.Footnotes) {
        storyRanges.Add(Tuple.Create((int)note.Reference.Start, (object)note.Range));
      }
      foreach (var note in document.Endnotes) {
        storyRanges.Add(Tuple.Create((int)note.Reference.Start, (object)note.Range));
      }
      ScanRange(document.Content, storyIndex++, null, entries, identities);
      foreach (var story in storyRanges.OrderBy(item => item.Item1)) {
        ScanRange(story.Item2, storyIndex++, story.Item1, entries, identities);
      }
      // Main text, footnotes and endnotes are scanned above;
      // skip them here to avoid double-processing.
      foreach (dynamic story in document.StoryRanges) {
        // StoryRanges yields only the first range of each story type, so linked ranges are reached
        // through NextStoryRange.
        for (dynamic range = story; range != null; range = range.NextStoryRange) {
          if (range.StoryType != 1 && range.StoryType != 2 && range.StoryType != 3) {
            foreach (dynamic field in range.Fields) {
              if (FieldCodec.IsOwned((string)field.Code.Text)) {
                throw new InvalidOperationException("A DorteTo field is in a header, text box, or another unsupported story. Move it into the main text before refreshing.");
              }
            }
          }
        }
      }
      // Where Position ties, entries are ordered by where each field code starts.
      return entries.OrderBy(entry => entry.Position)
        .ThenBy(entry => (int)entry.Field.Code.Start)
        .ToList();
    }
  }
}
