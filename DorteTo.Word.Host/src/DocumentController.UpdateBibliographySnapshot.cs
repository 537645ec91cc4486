/*
 * Replaces the OPTIONS section of the document's bibliography field code with freshly encoded
 * options, and flags dirty only when the code text actually changes.
 */
using System;

namespace DorteTo.Word.Host
{
    internal sealed partial class DocumentController
    {
        private static void UpdateBibliographySnapshot(dynamic document, DocumentOptions options, ref bool dirty)
        {
            dynamic field = FindBibliography(document);
            if (field == null)
            {
                return;
            }

            string existingCode = field.Code.Text;
            int optionsIndex = existingCode.IndexOf(" OPTIONS ", StringComparison.Ordinal);
            // Everything after " OPTIONS " is dropped; without it, trailing whitespace is trimmed,
            // so "BIBLIOGRAPHY " becomes "BIBLIOGRAPHY OPTIONS x ".
            string baseCode = optionsIndex >= 0
                ? existingCode.Substring(0, optionsIndex)
                : existingCode.TrimEnd();
            string newCode = baseCode + " OPTIONS " + FieldCodec.EncodeOptions(options) + " ";
            // The trailing space is part of the comparison, so a code this method wrote earlier
            // matches exactly.
            if (newCode == existingCode)
            {
                return;
            }

            dirty = true;
            // The field ends up locked whatever its prior state.
            field.Locked = false;
            field.Code.Text = newCode;
            field.Locked = true;
        }
    }
}
