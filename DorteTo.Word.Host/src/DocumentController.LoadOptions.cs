/*
 * Reads the document's options from the first source that has any: the text after " OPTIONS " in
 * the bibliography field code, then the first non-empty citation snapshot, then one custom XML
 * part holding base64 JSON. Both the inline and the XML paths set the schema version to 2 and run
 * extended validation. The out flag is false only when defaults are returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;

namespace DorteTo.Word.Host
{
    internal sealed partial class DocumentController
    {
        private static DocumentOptions LoadOptions(dynamic document, List<ManagedField> fields, out bool hasStoredOptions)
        {
            hasStoredOptions = true;
            dynamic bibliography = FindBibliography(document);
            string raw = "";
            if (bibliography != null)
            {
                string text = bibliography.Code.Text;
                int headerIndex = text.IndexOf(" OPTIONS ", StringComparison.Ordinal);
                // The marker is 9 characters long; for "X OPTIONS abc" the index is 1, so the
                // substring starts at 10 and yields "abc".
                if (headerIndex >= 0) raw = text.Substring(headerIndex + 9).Trim();
            }
            if (raw.Length == 0)
            {
                // Takes the first non-empty snapshot in field order; ?? "" keeps raw non-null when
                // none exists.
                raw = fields.Select(field => field.Citation.DocumentOptionsSnapshot).FirstOrDefault(value => !string.IsNullOrEmpty(value)) ?? "";
            }
            if (raw.Length > 0)
            {
                DocumentOptions inlineOptions = FieldCodec.DecodeOptions(raw);
                inlineOptions.SchemaVersion = 2;
                ValidateExtendedOptions(inlineOptions);
                return inlineOptions;
            }
            dynamic parts = document.CustomXMLParts;
            dynamic selected = parts.SelectByNamespace(FieldCodec.Namespace);
            if (selected.Count == 0)
            {
                hasStoredOptions = false;
                return new DocumentOptions();
            }
            // Two or more parts throw instead of one being picked.
            if (selected.Count != 1) throw new InvalidOperationException("This document has conflicting DorteTo settings. Restore a previous version before writing.");
            var xml = new XmlDocument { XmlResolver = null };
            // Item(1) because the COM collection is 1-based.
            xml.LoadXml(selected.Item(1).XML);
            // A part marked requiresFields="1" is ignored when the document has no fields and no
            // bibliography.
            if (fields.Count == 0 && bibliography == null && xml.DocumentElement.GetAttribute("requiresFields") == "1")
            {
                hasStoredOptions = false;
                return new DocumentOptions();
            }
            var serializer = FieldCodec.Json();
            var options = serializer.Deserialize<DocumentOptions>(Encoding.UTF8.GetString(Convert.FromBase64String(xml.DocumentElement.InnerText)));
            // Only versions 1 and 2 are accepted, and version 1 is raised to 2 in memory.
            if (options.SchemaVersion != 1 && options.SchemaVersion != 2) throw new InvalidOperationException("This file uses a newer DorteTo document format. Update the add-in to edit it.");
            options.SchemaVersion = 2;
            ValidateExtendedOptions(options);
            return options;
        }
    }
}
