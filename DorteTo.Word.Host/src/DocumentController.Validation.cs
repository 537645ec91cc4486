/*
 * Blocks citation edits on a Word document that cannot be changed safely, by throwing
 * InvalidOperationException with a user-facing message. ValidateDocument checks the document's own
 * state. ValidateTarget checks an edit session: the document must still be open, must pass
 * ValidateDocument, and must have the same content fingerprint as the one stored on the session.
 * SameDocument and the Fingerprint overloads support these checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace DorteTo.Word.Host
{
    internal sealed partial class DocumentController
    {
        private static void ValidateDocument(dynamic document)
        {
            // Any ProtectionType other than -1 is treated as protected.
            if (document.ReadOnly || document.ProtectionType != -1)
                throw new InvalidOperationException("This document is read-only or protected. Save an editable .docx copy to add citations.");
            // Turning tracking on is rejected even when no revisions exist yet.
            if (document.TrackRevisions || document.Revisions.Count > 0)
                throw new InvalidOperationException("This version requires a document without pending tracked revisions. Use a copy with revisions resolved before changing citations.");

            int format = document.SaveFormat;
            const int docx = 12;
            const int docxMacroEnabled = 13;
            const int documentDefault = 16;
            const int strictDocx = 24;
            if (format != docx && format != docxMacroEnabled && format != documentDefault && format != strictDocx)
                throw new InvalidOperationException("Save this document in .docx or .docm format before using live citations.");
            // A count above one means the current user is not the only author on the file.
            if (document.Coauthoring.Authors.Count > 1)
                throw new InvalidOperationException("Another author is editing this file. Use a local copy for citation changes, then share the saved result.");
        }

        private void ValidateTarget(EditSession session)
        {
            // The session's document reference can outlive the document, so it is looked up in the
            // open collection by COM identity.
            bool exists = false;
            foreach (dynamic candidate in application.Documents)
                if (SameDocument(candidate, session.Document)) { exists = true; break; }
            if (!exists)
                throw new InvalidOperationException("The original document was closed. Reopen the citation window in the document you want to edit.");
            ValidateDocument(session.Document);
            Dictionary<string, string> currentParts;
            if (session.Fingerprint != Fingerprint(session.Document, out currentParts))
            {
                // Traces the part names that appear in only one map or whose values differ;
                // {a:1,b:2} against {a:1,c:3} yields b and c.
                AddIn.TraceFingerprintParts(
                    session.FingerprintParts.Keys.Union(currentParts.Keys)
                        .Where(name => !session.FingerprintParts.ContainsKey(name)
                            || !currentParts.ContainsKey(name)
                            || session.FingerprintParts[name] != currentParts[name]));
                throw new InvalidOperationException("The document changed while this window was open. Close this window and reopen it at the desired location. Your citation draft has been kept here.");
            }
        }

        private static bool SameDocument(dynamic left, dynamic right)
        {
            // Separate wrappers can point at the same COM object, so unequal references fall
            // through to the IUnknown comparison.
            if (ReferenceEquals(left, right)) return true;
            IntPtr leftIdentity = IntPtr.Zero;
            IntPtr rightIdentity = IntPtr.Zero;
            try
            {
                leftIdentity = Marshal.GetIUnknownForObject(left);
                rightIdentity = Marshal.GetIUnknownForObject(right);
                return leftIdentity == rightIdentity;
            }
            finally
            {
                // Each GetIUnknownForObject call adds a reference; releasing here runs even if the
                // second call throws.
                if (leftIdentity != IntPtr.Zero) Marshal.Release(leftIdentity);
                if (rightIdentity != IntPtr.Zero) Marshal.Release(rightIdentity);
            }
        }

        /// <summary>
        /// Overload for callers that need only the fingerprint string.
        /// </summary>
        private static string Fingerprint(dynamic document)
        {
            Dictionary<string, string> parts;
            return Fingerprint(document, out parts);
        }

        private static string Fingerprint(dynamic document, out Dictionary<string, string> parts)
        {
            // The fingerprint covers the main content's Open XML as a whole.
            string xml = (string)document.Content.WordOpenXML;
            return FingerprintXml(xml, out parts);
        }
    }
}
