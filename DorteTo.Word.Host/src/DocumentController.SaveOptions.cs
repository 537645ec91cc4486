using System;
using System.Text;
using System.Xml;

namespace DorteTo.Word.Host {
    internal sealed partial class DocumentController {
        private static bool SaveOptions(
            dynamic document,
            DocumentOptions options,
            bool requiresFields
        ) {
            var encoded = Convert.ToBase64String(
                Encoding.UTF8.GetBytes(
                    FieldCodec.Json().Serialize(options)
                )
            );
            dynamic parts = document.CustomXMLParts.SelectByNamespace(
                FieldCodec.Namespace
            );
            if (parts.Count == 1) {
                XmlDocument current = new XmlDocument {
                    XmlResolver = null
                };
                current.LoadXml(parts.Item(1).XML);
                if (current.DocumentElement.InnerText == encoded &&
                    current.DocumentElement.GetAttribute(
                        "requiresFields"
                    ) == (requiresFields ? "1" : "0")
                ) {
                    return false;
                }
            }
            int count = (int)parts.Count;
            document.CustomXMLParts.Add(
                "<document xmlns=\"" + FieldCodec.Namespace + "\" " +
                    "requiresFields=\"" + (requiresFields ? "1" : "0") +
                    "\">" +
                    encoded + "</document>"
            );
            for (int i = count; i >= 1; i--) {
                parts.Item(i).Delete();
            }
            return true;
        }
    }
}
