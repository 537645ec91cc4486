// Stand-in of Word's Open XML input and output, for the Word object-model stand-in: the document as
// a Flat OPC package (Range.WordOpenXML), saved as a .docx (SaveAs2) and read back from one
// (Documents.Open). Paragraphs, runs with their formatting, complex fields, footnotes, endnotes and
// custom XML parts; nothing else of a .docx is read or written.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace WordStandIn
{
    internal static class Package
    {
        static readonly XNamespace w = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        static readonly XNamespace pkg = "http://schemas.microsoft.com/office/2006/xmlPackage";
        static readonly XNamespace relationships = "http://schemas.openxmlformats.org/package/2006/relationships";
        static readonly XNamespace contentTypes = "http://schemas.openxmlformats.org/package/2006/content-types";
        const string RelationshipType = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/";
        const string RelationshipsPart = "application/vnd.openxmlformats-package.relationships+xml";
        const string Wordprocessing = "application/vnd.openxmlformats-officedocument.wordprocessingml.";

        /// <summary>
        /// The result is a bare pkg:package root; Word's WordOpenXML also begins with an XML
        /// declaration and an mso-application processing instruction.
        /// </summary>
        internal static string Flat(Document document) =>
            new XElement(pkg + "package", new XAttribute(XNamespace.Xmlns + "pkg", pkg),
                Parts(document).Select(part => new XElement(pkg + "part", new XAttribute(pkg + "name", part.Name),
                    new XAttribute(pkg + "contentType", part.Type), new XElement(pkg + "xmlData", part.Xml)))).ToString(SaveOptions.DisableFormatting);

        internal static void Save(Document document, string path)
        {
            var parts = Parts(document);
            parts.Insert(0, ("/[Content_Types].xml", "", new XElement(contentTypes + "Types", parts.Select(part =>
                new XElement(contentTypes + "Override", new XAttribute("PartName", part.Name), new XAttribute("ContentType", part.Type))))));
            using (var file = new FileStream(path, FileMode.Create))
            using (var zip = new ZipArchive(file, ZipArchiveMode.Create))
                foreach (var part in parts)
                    using (Stream stream = zip.CreateEntry(part.Name.Substring(1)).Open()) part.Xml.Save(stream, SaveOptions.DisableFormatting);
        }

        static List<(string Name, string Type, XElement Xml)> Parts(Document document)
        {
            var numbers = document.NoteNumbers();
            var links = new List<(string Type, string Target)>();
            var parts = new List<(string Name, string Type, XElement Xml)>
            {
                ("/_rels/.rels", RelationshipsPart, Relationships(new[] { ("officeDocument", "word/document.xml") })),
                ("/word/document.xml", Wordprocessing + "document.main+xml", new XElement(w + "document", new XAttribute(XNamespace.Xmlns + "w", w),
                    new XElement(w + "body", Paragraphs(document.main, 0, document.main.Length, numbers))))
            };
            foreach (Story notes in new[] { document.footnotes, document.endnotes })
            {
                if (notes.Length == 0) continue;
                string kind = notes.Type == 2 ? "footnote" : "endnote";
                var root = new XElement(w + (kind + "s"), new XAttribute(XNamespace.Xmlns + "w", w),
                    new XElement(w + kind, new XAttribute(w + "type", "separator"), new XAttribute(w + "id", -1), new XElement(w + "p", new XElement(w + "r", new XElement(w + "separator")))),
                    new XElement(w + kind, new XAttribute(w + "type", "continuationSeparator"), new XAttribute(w + "id", 0), new XElement(w + "p", new XElement(w + "r", new XElement(w + "continuationSeparator")))));
                for (int mark = 0; mark < notes.Length;)
                {
                    int next = notes.Chars.FindIndex(mark + 1, c => c.Tag is NoteTag);
                    if (next < 0) next = notes.Length;
                    root.Add(new XElement(w + kind, new XAttribute(w + "id", numbers[(NoteTag)notes.Chars[mark].Tag]), Paragraphs(notes, mark, next, numbers)));
                    mark = next;
                }
                parts.Add(("/word/" + kind + "s.xml", Wordprocessing + kind + "s+xml", root));
                links.Add((kind + "s", kind + "s.xml"));
            }
            for (int i = 1; i <= document.parts.Count; i++)
            {
                parts.Add(("/customXml/item" + i + ".xml", "application/xml", XElement.Parse(document.parts[i - 1].XML)));
                links.Add(("customXml", "../customXml/item" + i + ".xml"));
            }
            parts.Add(("/word/_rels/document.xml.rels", RelationshipsPart, Relationships(links)));
            return parts;
        }

        static XElement Relationships(IEnumerable<(string Type, string Target)> links) =>
            new XElement(relationships + "Relationships", links.Select((link, i) => new XElement(relationships + "Relationship",
                new XAttribute("Id", "rId" + (i + 1)), new XAttribute("Type", RelationshipType + link.Type), new XAttribute("Target", link.Target))));

        /// <summary>The w:p elements for the characters [from, to) of a story.</summary>
        static List<XElement> Paragraphs(Story story, int from, int to, Dictionary<NoteTag, int> numbers)
        {
            var result = new List<XElement>();
            var paragraph = new XElement(w + "p");
            var text = new StringBuilder();
            Fmt format = null;
            bool code = false;
            var inCode = new Stack<bool>();
            void Flush()
            {
                if (text.Length > 0) paragraph.Add(Run(format, new XElement(w + (code ? "instrText" : "t"), new XAttribute(XNamespace.Xml + "space", "preserve"), text.ToString())));
                text.Clear();
            }
            void Add(Fmt f, XElement content) { Flush(); paragraph.Add(Run(f, content)); }
            for (int i = from; i < to; i++)
            {
                Ch c = story.Chars[i];
                if (c.C == '\r')
                {
                    Flush();
                    paragraph.AddFirst(ParagraphProperties(c.F));
                    result.Add(paragraph);
                    paragraph = new XElement(w + "p");
                }
                else if (c.C == '\u0013' && c.Tag is FieldTag field)
                {
                    Add(c.F, new XElement(w + "fldChar", new XAttribute(w + "fldCharType", "begin"), field.Locked ? new XAttribute(w + "fldLock", "1") : null));
                    inCode.Push(true);
                }
                else if (c.C == '\u0014' && inCode.Count > 0) { Add(c.F, new XElement(w + "fldChar", new XAttribute(w + "fldCharType", "separate"))); inCode.Pop(); inCode.Push(false); }
                else if (c.C == '\u0015' && inCode.Count > 0) { Add(c.F, new XElement(w + "fldChar", new XAttribute(w + "fldCharType", "end"))); inCode.Pop(); }
                else if (c.Tag is NoteTag note)
                {
                    string kind = note.Story == 2 ? "footnote" : "endnote";
                    Add(c.F, story.Type == 1 ? new XElement(w + (kind + "Reference"), new XAttribute(w + "id", numbers[note])) : new XElement(w + (kind + "Ref")));
                }
                else if (c.C == '\t') Add(c.F, new XElement(w + "tab"));
                else if (c.C == '\v') Add(c.F, new XElement(w + "br"));
                else
                {
                    bool codeNow = inCode.Count > 0 && inCode.Peek();
                    if (format == null || format.RunKey != c.F.RunKey || code != codeNow) Flush();
                    format = c.F;
                    code = codeNow;
                    text.Append(c.C);
                }
            }
            Flush();
            if (paragraph.HasElements) result.Add(paragraph);
            return result;
        }

        static XElement Run(Fmt f, XElement content)
        {
            var plain = new Fmt();
            var properties = new XElement(w + "rPr",
                f.Name != plain.Name ? new XElement(w + "rFonts", new XAttribute(w + "ascii", f.Name), new XAttribute(w + "hAnsi", f.Name)) : null,
                f.Bold != 0 ? new XElement(w + "b") : null,
                f.Italic != 0 ? new XElement(w + "i") : null,
                f.SmallCaps != 0 ? new XElement(w + "smallCaps") : null,
                f.Size != plain.Size ? new XElement(w + "sz", new XAttribute(w + "val", Math.Round(f.Size * 2))) : null,
                f.Superscript != 0 || f.Subscript != 0 ? new XElement(w + "vertAlign", new XAttribute(w + "val", f.Superscript != 0 ? "superscript" : "subscript")) : null);
            return new XElement(w + "r", properties.HasElements ? properties : null, content);
        }

        /// <summary>Spacing and indents in twentieths of a point; "auto" line spacing counts 240 a line.</summary>
        static XElement ParagraphProperties(Fmt f)
        {
            var properties = new XElement(w + "pPr",
                f.SpaceAfter != 0 || f.LineSpacingRule != 0 || f.LineSpacing != 12 ? new XElement(w + "spacing", new XAttribute(w + "after", Twips(f.SpaceAfter)),
                    new XAttribute(w + "line", Twips(f.LineSpacing)), new XAttribute(w + "lineRule", f.LineSpacingRule == 3 ? "atLeast" : f.LineSpacingRule == 4 ? "exact" : "auto")) : null,
                f.LeftIndent != 0 || f.FirstLineIndent != 0 ? new XElement(w + "ind", new XAttribute(w + "left", Twips(f.LeftIndent)),
                    new XAttribute(w + (f.FirstLineIndent < 0 ? "hanging" : "firstLine"), Twips(Math.Abs(f.FirstLineIndent)))) : null);
            return properties.HasElements ? properties : null;
        }

        static int Twips(double points) => (int)Math.Round(points * 20);

        internal static void Load(Document document, string path)
        {
            using (var zip = new ZipArchive(File.OpenRead(path), ZipArchiveMode.Read))
            {
                XElement Part(string name)
                {
                    ZipArchiveEntry entry = zip.GetEntry(name);
                    if (entry == null) return null;
                    using (Stream stream = entry.Open()) return XElement.Load(stream);
                }
                var references = new List<(NoteTag Tag, string Id)>();
                // This stub reads the main part only at the fixed path word/document.xml and
                // throws otherwise, whereas Word finds it through the officeDocument relationship
                // in _rels/.rels wherever it lies.
                XElement body = Part("word/document.xml")?.Element(w + "body") ?? throw new InvalidDataException("This file is not a Word document.");
                document.main.Chars = Read(body, null, references);
                if (document.main.Length == 0 || document.main.Chars.Last().C != '\r') document.main.Chars.Add(new Ch('\r', new Fmt()));
                foreach (Story notes in new[] { document.footnotes, document.endnotes })
                {
                    string kind = notes.Type == 2 ? "footnote" : "endnote";
                    var texts = Part("word/" + kind + "s.xml")?.Elements(w + kind).ToList() ?? new List<XElement>();
                    foreach (var reference in references.Where(item => item.Tag.Story == notes.Type))
                    {
                        XElement note = texts.FirstOrDefault(item => (string)item.Attribute(w + "id") == reference.Id);
                        List<Ch> chars = note == null ? new List<Ch>() : Read(note, reference.Tag, references);
                        if (chars.Count == 0 || chars[0].Tag != reference.Tag) chars.Insert(0, new Ch('\u0002', new Fmt { Superscript = -1 }, reference.Tag));
                        if (chars.Last().C != '\r') chars.Add(new Ch('\r', new Fmt()));
                        notes.Chars.AddRange(chars);
                    }
                }
                var items = zip.Entries.Select(entry => (Entry: entry, Number: Regex.Match(entry.FullName, @"^customXml/item(\d+)\.xml$").Groups[1].Value));
                foreach (var item in items.Where(item => item.Number.Length > 0).OrderBy(item => int.Parse(item.Number)))
                    using (var reader = new StreamReader(item.Entry.Open())) document.parts.Add(new CustomXMLPart(document, reader.ReadToEnd()));
            }
        }

        /// <summary>The characters of the paragraphs inside container; a note's own mark (footnoteRef) carries note.</summary>
        static List<Ch> Read(XElement container, NoteTag note, List<(NoteTag Tag, string Id)> references)
        {
            var chars = new List<Ch>();
            var separated = new Stack<bool>();
            void Walk(XElement element)
            {
                // A w:fldSimple is walked like any container here, so only its result text comes
                // through and no field is made; Word opens it as a field with the code from its
                // w:instr.
                foreach (XElement child in element.Elements())
                {
                    string name = child.Name.LocalName;
                    if (name == "p") { Walk(child); chars.Add(new Ch('\r', ParagraphFormat(child.Element(w + "pPr")))); }
                    else if (name == "r") Run(child);
                    else if (name != "pPr" && name != "rPr" && name != "sectPr" && name != "del" && name != "moveFrom") Walk(child);
                }
            }
            void Run(XElement run)
            {
                // Only direct run formatting is read: a w:rStyle, the paragraph's style and the
                // document defaults are not applied, whereas Word's Font reports the formatting
                // they give.
                Fmt f = RunFormat(run.Element(w + "rPr"));
                foreach (XElement item in run.Elements())
                {
                    string name = item.Name.LocalName, type = (string)item.Attribute(w + "fldCharType");
                    // Every w:br becomes character 11 in this stub, page and column breaks
                    // included, which Word reads as characters 12 and 14; w:cr, w:noBreakHyphen,
                    // w:softHyphen and w:sym are dropped, while Word turns each into a character.
                    if (name == "t" || name == "instrText") chars.AddRange(item.Value.Select(c => new Ch(c, f)));
                    else if (name == "tab") chars.Add(new Ch('\t', f));
                    else if (name == "br") chars.Add(new Ch('\v', f));
                    else if (name == "fldChar" && type == "begin")
                    {
                        chars.Add(new Ch('\u0013', f, new FieldTag { Locked = new[] { "1", "true", "on" }.Contains((string)item.Attribute(w + "fldLock")) }));
                        separated.Push(false);
                    }
                    else if (name == "fldChar" && type == "separate" && separated.Count > 0) { separated.Pop(); separated.Push(true); chars.Add(new Ch('\u0014', f)); }
                    else if (name == "fldChar" && type == "end" && separated.Count > 0)
                    {
                        if (!separated.Pop()) chars.Add(new Ch('\u0014', f));
                        chars.Add(new Ch('\u0015', f));
                    }
                    else if (name == "footnoteReference" || name == "endnoteReference")
                    {
                        var tag = new NoteTag { Story = name == "footnoteReference" ? 2 : 3 };
                        references.Add((tag, (string)item.Attribute(w + "id")));
                        chars.Add(new Ch('\u0002', f, tag));
                    }
                    else if ((name == "footnoteRef" || name == "endnoteRef") && note != null) chars.Add(new Ch('\u0002', f, note));
                }
            }
            Walk(container);
            return chars;
        }

        static Fmt RunFormat(XElement properties)
        {
            var f = new Fmt();
            if (properties == null) return f;
            int Flag(string name)
            {
                XElement flag = properties.Element(w + name);
                return flag == null || new[] { "0", "false", "off" }.Contains((string)flag.Attribute(w + "val")) ? 0 : -1;
            }
            f.Bold = Flag("b");
            f.Italic = Flag("i");
            f.SmallCaps = Flag("smallCaps");
            string align = (string)properties.Element(w + "vertAlign")?.Attribute(w + "val");
            f.Superscript = align == "superscript" ? -1 : 0;
            f.Subscript = align == "subscript" ? -1 : 0;
            f.Name = (string)properties.Element(w + "rFonts")?.Attribute(w + "ascii") ?? f.Name;
            f.Size = (double?)properties.Element(w + "sz")?.Attribute(w + "val") / 2 ?? f.Size;
            return f;
        }

        static Fmt ParagraphFormat(XElement properties)
        {
            var f = new Fmt();
            XElement spacing = properties?.Element(w + "spacing"), indent = properties?.Element(w + "ind");
            double Points(XElement element, string name) => (double?)element.Attribute(w + name) / 20 ?? 0;
            if (spacing != null)
            {
                f.SpaceAfter = Points(spacing, "after");
                if (spacing.Attribute(w + "line") != null)
                {
                    f.LineSpacing = Points(spacing, "line");
                    string rule = (string)spacing.Attribute(w + "lineRule");
                    f.LineSpacingRule = rule == "atLeast" ? 3 : rule == "exact" ? 4 : f.LineSpacing == 12 ? 0 : 5;
                }
            }
            if (indent != null)
            {
                f.LeftIndent = Points(indent, "left");
                f.FirstLineIndent = Points(indent, "firstLine") - Points(indent, "hanging");
            }
            return f;
        }
    }
}
