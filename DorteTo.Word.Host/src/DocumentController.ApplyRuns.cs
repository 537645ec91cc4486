/*
 * Writes text into a Word range over late-bound COM, sets five font flags from the baseline, then
 * applies each run's own flags to its slice of the range.
 */
using System.Collections.Generic;

namespace DorteTo.Word.Host {
internal sealed partial class DocumentController {
  private static void ApplyRuns(dynamic range, string text, List<RichRun> runs, BaseFormat baseline) {
    range.Text = text;
    // Word font properties take -1 for true and 0 for false.
    range.Font.Bold = baseline.Bold ? -1 : 0;
    range.Font.Italic = baseline.Italic ? -1 : 0;
    range.Font.SmallCaps = baseline.SmallCaps ? -1 : 0;
    range.Font.Superscript = baseline.Superscript ? -1 : 0;
    range.Font.Subscript = baseline.Subscript ? -1 : 0;
    int pos = 0;
    foreach (RichRun run in runs) {
      if (run.Format.Count > 0 && run.Text.Length > 0) {
        dynamic part = range.Duplicate;
        // For runs "ab" and "cde" with Start 10, the second run covers 12 to 15.
        part.SetRange(range.Start + pos, range.Start + pos + run.Text.Length);
        foreach (KeyValuePair<string, bool> pair in run.Format) {
          int val = pair.Value ? -1 : 0;
          switch (pair.Key) {
            case "Bold": part.Font.Bold = val; break;
            case "Italic": part.Font.Italic = val; break;
            case "SmallCaps": part.Font.SmallCaps = val; break;
            case "Superscript": part.Font.Superscript = val; break;
            case "Subscript": part.Font.Subscript = val; break;
          }
        }
      }
      // Offsets advance even for skipped runs, so slices line up only when the runs' texts, in
      // order, make up text.
      pos += run.Text.Length;
    }
  }
}
}
