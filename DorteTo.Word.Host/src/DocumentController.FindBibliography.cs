/*
 * Scans the fields in the document's content and returns the one whose code text FieldCodec
 * identifies as a bibliography, or null if none does; a second match throws.
 */
using System;

namespace DorteTo.Word.Host {
    internal sealed partial class DocumentController {
        private static dynamic FindBibliography(dynamic document) {
            dynamic found = null;
            foreach (dynamic field in document.Content.Fields) {
                string code = (string)field.Code.Text;
                if (FieldCodec.IsBibliography(code)) {
                    // The throw comes at the second match, before the remaining fields are
                    // checked.
                    if (found != null) throw new InvalidOperationException("This document has multiple DorteTo bibliographies. Keep one managed bibliography before refreshing.");
                    found = field;
                }
            }
            return found;
        }
    }
}
