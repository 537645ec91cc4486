/*
 * Decodes each citation field in a Word range and appends it, with its note index and position, to
 * a list the caller owns, while an id set the caller owns keeps citation ids unique across calls.
 */
using System;
using System.Collections.Generic;

namespace DorteTo.Word.Host {
    internal sealed partial class DocumentController {
        private static void ScanRange(object range, int noteIndex, int? notePosition, List<ManagedField> results, HashSet<string> ids) {
            foreach(dynamic field in ((dynamic)range).Fields) {
                string code=((string)field.Code.Text).Trim();
                if(!code.StartsWith("ADDIN DORTETO.CITE",StringComparison.Ordinal)) continue;
                Citation citation=FieldCodec.Decode(code);
                // Fields with no recorded rendering skip this edit check.
                if(!String.IsNullOrEmpty(citation.LastRenderedText) && ((string)field.Result.Text)!=citation.LastRenderedText) {
                    int actual=((string)field.Result.Text??"").Length;
                    throw new InvalidOperationException("A generated citation was edited directly in Word. Expected "+citation.LastRenderedText.Length+" characters, found "+actual+". Undo that edit or restore its field from a previous version, then change it through Add / Edit Citation.");
                }
                // A repeated id is replaced with a fresh 32-hex-digit Guid.
                if(!ids.Add(citation.Id)) {
                    citation.Id=Guid.NewGuid().ToString("N");
                    ids.Add(citation.Id);
                }
                citation.NoteIndex=noteIndex;
                // When notePosition is given, it replaces the field code's own start as the
                // position.
                results.Add(new ManagedField{Field=field,Citation=citation,Story=(int)((dynamic)range).StoryType,Position=notePosition??(int)field.Code.Start});
            }
            // Checked after the loop, so the limit counts every field added to the shared list,
            // not only this range's.
            if(results.Count>10000) throw new InvalidOperationException("This document exceeds the supported limit of 10,000 citation groups.");
        }

    }
}
