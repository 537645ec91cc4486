/*
 * Turns document options and citations into Base64-encoded UTF-8 JSON payloads for Word field
 * codes, and reads them back with checks on markers, schema versions and size. Field codes are
 * recognised by their ADDIN marker prefix. IsOwned matches any citation or bibliography code,
 * IsBibliography accepts only bibliography versions 1 and 2, and Decode picks the version 1 or 2
 * citation marker before parsing. Every encoder and decoder builds its serializer through Json, so
 * both directions share the same length and nesting limits.
 */
using System;
using System.Text;
using System.Web.Script.Serialization;

namespace DorteTo.Word.Host
{
    internal static class FieldCodec
    {
        internal const string CitationMarker = "ADDIN DORTETO.CITE.v2 ";
        internal const string LegacyCitationMarker = "ADDIN DORTETO.CITE.v1 ";
        internal const string BibliographyMarker = "ADDIN DORTETO.BIB.v2";
        internal const string Namespace = "https://dorteto.app/word/document/v1";

        internal static string EncodeOptions(DocumentOptions options)
        {
            string json = Json().Serialize(options);
            byte[] bytes = Encoding.UTF8.GetBytes(json);
            // The 2,000,000-byte cap applies to the UTF-8 JSON before Base64 encoding, which grows
            // the text by a third.
            if (bytes.Length > 2000000) throw new InvalidOperationException("Document settings and bibliography-only metadata exceed 2 MB. Use a smaller reading list or CSL style.");
            return Convert.ToBase64String(bytes);
        }

        internal static DocumentOptions DecodeOptions(string payload)
        {
            try
            {
                // Base64 of 2,000,000 bytes is 666,667 groups of four characters, 2,666,668 in
                // all, so this cap admits anything EncodeOptions can write; the FormatException
                // surfaces as the damaged-settings error below.
                if (payload.Length > 2700000) throw new FormatException();
                var result = Json().Deserialize<DocumentOptions>(Encoding.UTF8.GetString(Convert.FromBase64String(payload)));
                if (result == null || (result.SchemaVersion != 1 && result.SchemaVersion != 2)) throw new FormatException();
                return result;
            }
            catch (Exception exc) { throw new InvalidOperationException("The saved document settings are damaged or need a newer DorteTo version. Restore the document before editing its citations.", exc); }
        }
        internal static bool IsBibliography(string code)
        {
            string item = (code ?? "").Trim();
            if (!item.StartsWith("ADDIN DORTETO.BIB.v", StringComparison.Ordinal)) return false;
            // Any other BIB version, such as v3, throws instead of returning false, so an unknown
            // bibliography is not mistaken for foreign text; v1 and v2 match alone or when
            // followed by a space.
            if (item != "ADDIN DORTETO.BIB.v1" && !item.StartsWith("ADDIN DORTETO.BIB.v1 ", StringComparison.Ordinal) && item != BibliographyMarker && !item.StartsWith("ADDIN DORTETO.BIB.v2 ", StringComparison.Ordinal)) throw new InvalidOperationException("This bibliography requires a newer version of DorteTo.");
            return true;
        }
        internal static bool IsOwned(string code) { string item = (code ?? "").Trim(); return item.StartsWith("ADDIN DORTETO.CITE.", StringComparison.Ordinal) || item.StartsWith("ADDIN DORTETO.BIB.", StringComparison.Ordinal); }
        internal static JavaScriptSerializer Json() { return new JavaScriptSerializer { MaxJsonLength = 24000000, RecursionLimit = 96 }; }
        internal static string Encode(Citation citation)
        {
            if ((citation.SchemaVersion != 1 && citation.SchemaVersion != 2) || citation.Items == null || citation.Items.Count < 1 || citation.Items.Count > 200 || (!String.IsNullOrEmpty(citation.DisplayMode) && citation.DisplayMode != "default" && citation.DisplayMode != "narrative")) throw new InvalidOperationException("The citation contains unsupported or missing reference data.");
            string json = Json().Serialize(citation);
            string payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(json));
            // Unlike EncodeOptions, this limit counts Base64 characters, which matches the check
            // in Decode.
            if (payload.Length > 250000) throw new InvalidOperationException("This citation group contains too much metadata. Split it into smaller groups.");
            return payload;
        }
        internal static Citation Decode(string code)
        {
            string item = code.Trim();
            // A code that starts with neither marker falls through to the version 2 marker and
            // then fails the check below.
            string marker = item.StartsWith(LegacyCitationMarker, StringComparison.Ordinal) ? LegacyCitationMarker : CitationMarker;
            if (!item.StartsWith(marker, StringComparison.Ordinal)) throw new InvalidOperationException("This document contains a citation from an unsupported DorteTo version.");
            try
            {
                string payload = item.Substring(marker.Length).Trim();
                if (payload.Length > 250000) throw new FormatException();
                var result = Json().Deserialize<Citation>(Encoding.UTF8.GetString(Convert.FromBase64String(payload)));
                // Reuses Encode's checks on schema, item count (1 to 200), display mode and
                // encoded size; any exception it throws is wrapped like the others.
                Encode(result);
                Guid id;
                // The Id must be 32 hex digits with no hyphens, the "N" Guid format.
                if (!Guid.TryParseExact(result.Id, "N", out id)) throw new FormatException();
                return result;
            }
            catch (Exception exc) { throw new InvalidOperationException("A DorteTo citation has damaged or incomplete metadata. Its text has been preserved. Restore the citation from a previous document version before refreshing.", exc); }
        }
    }
}
