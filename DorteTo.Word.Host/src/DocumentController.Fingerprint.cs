/*
 * Computes a SHA-256 fingerprint of a flat Office XML package that ignores editing noise such as
 * revision ids, proofing marks, view and zoom settings, rendered page breaks and the settings
 * docId. Each remaining part is hashed on its own, and those hashes are returned by name through
 * the out dictionary. The result hashes the sorted list of those part hashes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace DorteTo.Word.Host
{
    sealed partial class DocumentController
    {
        internal static string FingerprintXml(string serialized, out Dictionary<string, string> parts)
        {
            // A null XmlResolver keeps external entities and DTDs from being fetched while
            // parsing.
            var xml = new System.Xml.XmlDocument { XmlResolver = null };
            xml.LoadXml(serialized);
            // Matches are copied with ToList before removal, so deleting nodes does not disturb
            // the sequence being walked.
            foreach (System.Xml.XmlNode node in xml.SelectNodes(
                "//*[local-name()='rsids' or local-name()='proofErr' or local-name()='proofState' or " +
                "local-name()='lastRenderedPageBreak' or local-name()='zoom' or local-name()='view']").Cast<System.Xml.XmlNode>().ToList())
                node.ParentNode.RemoveChild(node);
            // Only docId children of the WordprocessingML settings element are removed.
            foreach (System.Xml.XmlNode node in xml.SelectNodes(
                "//*[local-name()='settings' and namespace-uri()='http://schemas.openxmlformats.org/wordprocessingml/2006/main']/*[local-name()='docId']").Cast<System.Xml.XmlNode>().ToList())
                node.ParentNode.RemoveChild(node);
            // Attributes are walked backwards so RemoveAt does not shift indexes still to be
            // checked; rsidR and rsidRPr on one element are both dropped.
            foreach (System.Xml.XmlElement element in xml.SelectNodes("//*"))
                for (int i = element.Attributes.Count - 1; i >= 0; i--)
                    if (element.Attributes[i].LocalName.StartsWith("rsid", StringComparison.Ordinal))
                        element.Attributes.RemoveAt(i);
            parts = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (System.Xml.XmlElement part in xml.GetElementsByTagName("part", "http://schemas.microsoft.com/office/2006/xmlPackage"))
            {
                string name = part.GetAttribute("name", "http://schemas.microsoft.com/office/2006/xmlPackage");
                // Core and app properties are skipped, so they affect neither hash.
                if (name == "/docProps/core.xml" || name == "/docProps/app.xml")
                    continue;
                System.Xml.XmlNode xmlData = part.SelectSingleNode("*[local-name()='xmlData']/*[1]");
                using (SHA256 digest = SHA256.Create())
                {
                    if (xmlData != null)
                    {
                        var partXml = new System.Xml.XmlDocument { XmlResolver = null };
                        partXml.LoadXml(xmlData.OuterXml);
                        // Canonicalizing the reparsed part makes attribute order and quoting
                        // irrelevant to its digest.
                        var canonical = new System.Security.Cryptography.Xml.XmlDsigC14NTransform();
                        canonical.LoadInput(partXml);
                        using (Stream stream = (Stream)canonical.GetOutput(typeof(Stream)))
                            parts[name] = Convert.ToBase64String(digest.ComputeHash(stream));
                    }
                    else
                    {
                        System.Xml.XmlNode binaryData = part.SelectSingleNode("*[local-name()='binaryData']");
                        // A part with neither xmlData nor binaryData hashes as empty input.
                        parts[name] = Convert.ToBase64String(digest.ComputeHash(binaryData == null ? new byte[0] : Convert.FromBase64String(binaryData.InnerText)));
                    }
                }
            }
            if (!parts.ContainsKey("/word/document.xml"))
                throw new InvalidOperationException("Word returned an incomplete document package. Reopen the citation window before editing.");
            // Ordinal sorting makes the final hash independent of part order in the package.
            string joined = string.Join("\n", parts.OrderBy(part => part.Key, StringComparer.Ordinal).Select(part => part.Key + ":" + part.Value));
            using (SHA256 digest = SHA256.Create())
                return Convert.ToBase64String(digest.ComputeHash(Encoding.UTF8.GetBytes(joined)));
        }
    }
}
