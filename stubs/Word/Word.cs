// Stand-in of the part of Microsoft Word's object model that the DorteTo add-in calls, written from
// the add-in's calls and Microsoft's documented behaviour. It is not Word and there is no COM here:
// the add-in binds to these public members through `dynamic`. Members take only the arguments the
// add-in and the example pass.
//
// Model: each story (main text 1, footnotes 2, endnotes 3) is a list of characters with their
// formatting. A field is the characters 0x13 code 0x14 result 0x15; a note's reference mark is 0x02
// in the main text, and the note's text in its story starts with the same mark and ends with a
// paragraph mark, notes in the order of their marks. Positions are character offsets in a story.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace WordStandIn
{
    public sealed class Application
    {
        internal readonly List<Document> documents = new List<Document>();
        internal Document active;
        public Application() { Documents = new Documents(this); }
        public Documents Documents { get; }
        public Document ActiveDocument => active;
        public Selection Selection => new Selection(ActiveDocument);
        public string Build => "16.0";
        public bool ScreenUpdating { get; set; } = true;
        public UndoRecord UndoRecord { get; } = new UndoRecord();
    }

    /// <summary>Office's COMAddIn: the add-in sets Object to itself for automation clients.</summary>
    public sealed class COMAddIn
    {
        public object Object { get; set; }
    }

    public sealed class UndoRecord
    {
        internal bool recording;
        internal int epoch;
        public void StartCustomRecord(string Name) { recording = true; epoch++; }
        public void EndCustomRecord() { recording = false; }
    }

    public sealed class Selection
    {
        readonly Document document;
        internal Selection(Document document) { this.document = document; }
        public Range Range => document.selection.Duplicate;
    }

    public sealed class Documents : IEnumerable
    {
        readonly Application application;
        int created;
        internal Documents(Application application) { this.application = application; }
        public int Count => application.documents.Count;
        public IEnumerator GetEnumerator() => application.documents.ToList().GetEnumerator();

        public Document Add()
        {
            var document = new Document(application, "Document" + ++created, null);
            document.main.Chars.Add(new Ch('\r', new Fmt()));
            return Show(document);
        }

        public Document Open(string FileName, bool ConfirmConversions = false, bool ReadOnly = false, bool AddToRecentFiles = false)
        {
            string path = Path.GetFullPath(FileName);
            var document = new Document(application, Path.GetFileName(path), path);
            Package.Load(document, path);
            return Show(document);
        }

        Document Show(Document document)
        {
            document.selection = new Range(document.main, 0, 0);
            application.documents.Add(document);
            application.active = document;
            return document;
        }
    }

    public sealed class Document
    {
        internal readonly Application application;
        internal readonly Story main, footnotes, endnotes;
        internal readonly Story[] stories;
        internal readonly List<CustomXMLPart> parts = new List<CustomXMLPart>();
        internal Range selection;
        readonly Stack<Tuple<List<Ch>[], Dictionary<FieldTag, bool>>> undo = new Stack<Tuple<List<Ch>[], Dictionary<FieldTag, bool>>>();
        int editDepth, recordEpoch = -1;

        internal Document(Application application, string name, string path)
        {
            this.application = application;
            Name = name;
            FullName = path ?? name;
            stories = new[] { main = new Story(this, 1), footnotes = new Story(this, 2), endnotes = new Story(this, 3) };
        }

        public string Name { get; private set; }
        public string FullName { get; private set; }
        public bool ReadOnly => false;
        public int ProtectionType => -1;
        public bool TrackRevisions => false;
        public Counted Revisions => new Counted(0);
        public int SaveFormat => 12;
        public Coauthoring Coauthoring => new Coauthoring();
        public Range Content => new Range(main, 0, main.Length);
        public Notes Footnotes => new Notes(this, 2);
        public Notes Endnotes => new Notes(this, 3);
        public IEnumerable StoryRanges => stories.Where(story => story.Type == 1 || story.Length > 0).Select(story => new Range(story, 0, story.Length)).ToList();
        public CustomXMLParts CustomXMLParts => new CustomXMLParts(this, parts);
        public Paragraphs Paragraphs => new Paragraphs(main, 0, main.Length);
        public Range Range(int Start, int End) => new Range(main, Start, End);
        public void Activate() { application.active = this; }

        /// <summary>The add-in undoes one step (Times 1), after a change of its own.</summary>
        public bool Undo(int Times)
        {
            var snapshot = undo.Pop();
            for (int s = 0; s < stories.Length; s++) stories[s].Restore(snapshot.Item1[s]);
            foreach (var lockState in snapshot.Item2) lockState.Key.Locked = lockState.Value;
            return true;
        }

        /// <summary>Closes the active document without saving: the add-in passes wdDoNotSaveChanges (0).</summary>
        public void Close(int SaveChanges)
        {
            application.documents.Remove(this);
            application.active = application.documents.LastOrDefault();
        }

        /// <summary>Saves as wdFormatXMLDocument: the add-in and the example pass 12.</summary>
        public void SaveAs2(string FileName, int FileFormat)
        {
            string path = Path.GetFullPath(FileName);
            Package.Save(this, path);
            FullName = path;
            Name = Path.GetFileName(path);
        }

        /// <summary>
        /// Every change goes through here: the document is snapshotted before the first change, or
        /// once per custom undo record, so one Undo takes back the whole record.
        /// </summary>
        internal void Edit(Action change)
        {
            if (editDepth == 0 && !(application.UndoRecord.recording && recordEpoch == application.UndoRecord.epoch))
            {
                undo.Push(Tuple.Create(stories.Select(story => new List<Ch>(story.Chars)).ToArray(),
                    stories.SelectMany(story => story.Chars).Select(c => c.Tag).OfType<FieldTag>().Distinct().ToDictionary(tag => tag, tag => tag.Locked)));
                if (application.UndoRecord.recording) recordEpoch = application.UndoRecord.epoch;
            }
            editDepth++;
            try { change(); } finally { editDepth--; }
        }

        /// <summary>The document's text for the example: fields as {code|result}, notes as [fnN]/[enN].</summary>
        internal string Describe()
        {
            var text = new System.Text.StringBuilder();
            var numbers = NoteNumbers();
            foreach (Story story in stories)
            {
                if (story.Length == 0) continue;
                text.Append(story.Type == 1 ? "main text:\n" : story.Type == 2 ? "footnotes:\n" : "endnotes:\n");
                foreach (Ch c in story.Chars)
                {
                    if (c.Tag is NoteTag note) text.Append(note.Story == 2 ? "[fn" : "[en").Append(numbers[note]).Append(story.Type == 1 ? "]" : "] ");
                    else text.Append(c.C == '\u0013' ? "{" : c.C == '\u0014' ? "|" : c.C == '\u0015' ? "}" : c.C == '\r' ? "\n" : c.C.ToString());
                }
            }
            return text.ToString();
        }

        /// <summary>Footnotes and endnotes are each numbered 1, 2, … in the order of their marks.</summary>
        internal Dictionary<NoteTag, int> NoteNumbers()
        {
            var numbers = new Dictionary<NoteTag, int>();
            foreach (NoteTag tag in main.Chars.Select(c => c.Tag).OfType<NoteTag>())
                numbers[tag] = numbers.Keys.Count(other => other.Story == tag.Story) + 1;
            return numbers;
        }
    }

    public sealed class Counted
    {
        internal Counted(int count) { Count = count; }
        public int Count { get; }
    }

    public sealed class Coauthoring
    {
        /// <summary>A document opened here has one author, the local user.</summary>
        public Counted Authors => new Counted(1);
    }

    internal sealed class Fmt
    {
        internal int Bold, Italic, SmallCaps, Superscript, Subscript;
        internal string Name = "Calibri";
        internal double Size = 11;
        // Paragraph formatting, read from a paragraph mark's character.
        internal double SpaceAfter, LeftIndent, FirstLineIndent, LineSpacing = 12;
        internal int LineSpacingRule;
        internal Fmt With(Action<Fmt> change) { var copy = (Fmt)MemberwiseClone(); change(copy); return copy; }
        internal string RunKey => Bold + "," + Italic + "," + SmallCaps + "," + Superscript + "," + Subscript + "," + Name + "," + Size;
    }

    internal struct Ch
    {
        internal readonly char C;
        internal readonly Fmt F;
        internal readonly object Tag;
        internal Ch(char c, Fmt f, object tag = null) { C = c; F = f; Tag = tag; }
    }

    /// <summary>Carried by a field's begin character; identifies the field while text moves.</summary>
    internal sealed class FieldTag { internal bool Locked; }

    /// <summary>Carried by a note's reference mark and by the same mark at the start of its text.</summary>
    internal sealed class NoteTag { internal int Story; }

    internal sealed class Story
    {
        internal readonly Document Document;
        internal readonly int Type;
        internal List<Ch> Chars = new List<Ch>();
        readonly List<WeakReference<Range>> ranges = new List<WeakReference<Range>>();
        internal Story(Document document, int type) { Document = document; Type = type; }
        internal int Length => Chars.Count;
        internal void Track(Range range) { ranges.Add(new WeakReference<Range>(range)); }
        internal int IndexOf(object tag) => Chars.FindIndex(c => c.Tag == tag);

        IEnumerable<Range> Live()
        {
            ranges.RemoveAll(reference => !reference.TryGetTarget(out _));
            return ranges.Select(reference => { reference.TryGetTarget(out Range range); return range; }).Where(range => range != null).ToList();
        }

        /// <summary>
        /// Replaces [start, end) with chars. Other ranges keep pointing at the same text: text
        /// inserted at a range's start goes before it, at its end stays outside it.
        /// </summary>
        internal void Replace(int start, int end, List<Ch> chars)
        {
            Document.Edit(() =>
            {
                var removedNotes = Chars.Skip(start).Take(end - start).Select(c => c.Tag).OfType<NoteTag>().Where(tag => Type == 1).ToList();
                Chars.RemoveRange(start, end - start);
                Chars.InsertRange(start, chars);
                int delta = chars.Count - (end - start);
                foreach (Range range in Live())
                {
                    range.start = range.start < start ? range.start : range.start >= end ? range.start + delta : start;
                    range.end = range.end <= start ? range.end : range.end > end ? range.end + delta : start + chars.Count;
                    if (range.end < range.start) range.end = range.start;
                }
                // A deleted reference mark takes its note with it.
                foreach (NoteTag tag in removedNotes)
                {
                    Story notes = Document.stories[tag.Story - 1];
                    int mark = notes.IndexOf(tag);
                    int next = notes.Chars.FindIndex(mark + 1, c => c.Tag is NoteTag);
                    notes.Replace(mark, next < 0 ? notes.Length : next, new List<Ch>());
                }
            });
        }

        internal void Restyle(int start, int end, Action<Fmt> change)
        {
            Document.Edit(() =>
            {
                var changed = new Dictionary<Fmt, Fmt>();
                for (int i = start; i < end; i++)
                {
                    if (!changed.TryGetValue(Chars[i].F, out Fmt format)) changed[Chars[i].F] = format = Chars[i].F.With(change);
                    Chars[i] = new Ch(Chars[i].C, format, Chars[i].Tag);
                }
            });
        }

        internal void Restore(List<Ch> chars)
        {
            Chars = chars;
            foreach (Range range in Live()) { range.start = Math.Min(range.start, Length); range.end = Math.Min(range.end, Length); }
        }

        /// <summary>The formatting new text takes: the first replaced character's, else the one before (never a note mark's superscript).</summary>
        internal Fmt FormatAt(int start, int end)
        {
            if (Length == 0) return new Fmt();
            Ch c = Chars[end > start ? start : Math.Max(0, Math.Min(start - 1, Length - 1))];
            return c.Tag is NoteTag ? c.F.With(f => f.Superscript = 0) : c.F;
        }

        /// <summary>Characters for text inserted over [start, end); a new paragraph mark copies the paragraph's format.</summary>
        internal List<Ch> Make(string text, int start, int end)
        {
            Fmt format = FormatAt(start, end);
            int mark = Chars.FindIndex(Math.Min(end, Length), c => c.C == '\r');
            Fmt paragraph = mark < 0 ? format : Chars[mark].F;
            return text.Select(c => new Ch(c, c == '\r' ? paragraph : format)).ToList();
        }

        /// <summary>Fields wholly inside [start, end), in the order of their begin characters.</summary>
        internal List<Field> FieldsIn(int start, int end)
        {
            var found = new List<Tuple<int, Field>>();
            var open = new Stack<int>();
            for (int i = 0; i < Length; i++)
            {
                if (Chars[i].C == '\u0013' && Chars[i].Tag is FieldTag) open.Push(i);
                else if (Chars[i].C == '\u0015' && open.Count > 0)
                {
                    int begin = open.Pop();
                    if (begin >= start && i < end) found.Add(Tuple.Create(begin, new Field(this, (FieldTag)Chars[begin].Tag)));
                }
            }
            return found.OrderBy(item => item.Item1).Select(item => item.Item2).ToList();
        }

        /// <summary>The text as Word's Range.Text gives it: field results without their codes or markers.</summary>
        internal string TextOf(int start, int end)
        {
            var text = new System.Text.StringBuilder();
            var inCode = new Stack<bool>();
            for (int i = start; i < end; i++)
            {
                char c = Chars[i].C;
                if (c == '\u0013' && Chars[i].Tag is FieldTag) inCode.Push(true);
                else if (c == '\u0014') { if (inCode.Count > 0) { inCode.Pop(); inCode.Push(false); } }
                else if (c == '\u0015') { if (inCode.Count > 0) inCode.Pop(); }
                else if (!inCode.Contains(true)) text.Append(c);
            }
            return text.ToString();
        }
    }

    public sealed class Range
    {
        internal readonly Story story;
        internal int start, end;

        internal Range(Story story, int start, int end)
        {
            this.story = story;
            SetRange(start, end);
            story.Track(this);
        }

        public int Start => start;
        public int End => end;
        public int StoryType => story.Type;
        public Range Duplicate => new Range(story, start, end);
        public Fields Fields => new Fields(this);
        public Font Font => new Font(this);
        public Paragraphs Paragraphs => new Paragraphs(story, start, end);
        public Range NextStoryRange => null;

        public string Text
        {
            get => story.TextOf(start, end);
            set { int from = start; var chars = story.Make(value, start, end); story.Replace(start, end, chars); start = from; end = from + chars.Count; }
        }

        /// <summary>Reading gives this range's text with its formatting; setting puts a copy of another range's here.</summary>
        public Range FormattedText
        {
            get => Duplicate;
            set
            {
                var chars = value.story.Chars.GetRange(value.start, value.end - value.start).Where(c => !(c.Tag is NoteTag))
                    .Select(c => c.Tag is FieldTag tag ? new Ch(c.C, c.F, new FieldTag { Locked = tag.Locked }) : c).ToList();
                int from = start;
                story.Replace(start, end, chars);
                start = from; end = from + chars.Count;
            }
        }

        public void WholeStory() { start = 0; end = story.Length; }
        public void SetRange(int Start, int End) { start = Math.Max(0, Math.Min(Start, story.Length)); end = Math.Max(start, Math.Min(End, story.Length)); }

        /// <summary>wdCollapseStart is 1, wdCollapseEnd 0.</summary>
        public void Collapse(int Direction) { if (Direction == 0) start = end; else end = start; }

        /// <summary>Collapses to the end and moves forward Count characters: the add-in passes wdCharacter (1) and 1.</summary>
        public void Move(int Unit, int Count) { start = end = Math.Min(story.Length, end + Count); }

        public void Select() { story.Document.selection = Duplicate; }

        public void Delete() { story.Replace(start, end, new List<Ch>()); }

        /// <summary>Adds a paragraph mark after the range, which then includes it.</summary>
        public void InsertParagraphAfter()
        {
            int from = start, at = end;
            story.Replace(at, at, story.Make("\r", at, at));
            start = from; end = at + 1;
        }

        /// <summary>The add-in reads it from Document.Content, the whole main text: the whole document.</summary>
        public string WordOpenXML => Package.Flat(story.Document);
    }

    public sealed class Fields : IEnumerable
    {
        readonly Range range;
        internal Fields(Range range) { this.range = range; }
        List<Field> List => range.story.FieldsIn(range.start, range.end);
        public int Count => List.Count;
        public Field Item(int Index) => List[Index - 1];
        public IEnumerator GetEnumerator() => List.GetEnumerator();

        /// <summary>
        /// Inserts a field in place of Range. The add-in adds wdFieldQuote (35) with a quoted Text
        /// and PreserveFormatting false: the code is " QUOTE text " and the result Text without its quotes.
        /// </summary>
        public Field Add(object Range, int Type, string Text, bool PreserveFormatting)
        {
            var at = (WordStandIn.Range)Range;
            Story story = at.story;
            string code = " QUOTE " + Text + " ";
            string quoted = Text.Substring(1, Text.Length - 2);
            Fmt format = story.FormatAt(at.start, at.end);
            var tag = new FieldTag();
            var chars = new List<Ch> { new Ch('\u0013', format, tag) };
            chars.AddRange(code.Select(c => new Ch(c, format)));
            chars.Add(new Ch('\u0014', format));
            chars.AddRange(quoted.Select(c => new Ch(c, format)));
            chars.Add(new Ch('\u0015', format));
            story.Replace(at.start, at.end, chars);
            return new Field(story, tag);
        }
    }

    public sealed class Field
    {
        readonly Story story;
        readonly FieldTag tag;
        internal Field(Story story, FieldTag tag) { this.story = story; this.tag = tag; }

        /// <summary>Where the field's begin, separator and end characters are now.</summary>
        (int begin, int separator, int end) Locate()
        {
            int begin = story.IndexOf(tag);
            int depth = 0, separator = -1;
            for (int i = begin + 1; i < story.Length; i++)
            {
                char c = story.Chars[i].C;
                if (c == '\u0013' && story.Chars[i].Tag is FieldTag) depth++;
                else if (c == '\u0014' && depth == 0) separator = i;
                else if (c == '\u0015' && depth-- == 0) return (begin, separator < 0 ? i : separator, i);
            }
            throw new InvalidOperationException("Object has been deleted.");
        }

        public Range Code { get { var at = Locate(); return new Range(story, at.begin + 1, at.separator); } }
        public Range Result { get { var at = Locate(); return new Range(story, Math.Min(at.separator + 1, at.end), at.end); } }

        /// <summary>A locked field keeps its result when fields are updated.</summary>
        public bool Locked
        {
            get { Locate(); return tag.Locked; }
            set { Locate(); story.Document.Edit(() => tag.Locked = value); }
        }

        public void Delete() { var at = Locate(); story.Replace(at.begin, at.end + 1, new List<Ch>()); }

        /// <summary>Replaces the field with its result as plain text.</summary>
        public void Unlink()
        {
            var at = Locate();
            story.Replace(at.begin, at.end + 1, story.Chars.GetRange(at.separator + 1, Math.Max(0, at.end - at.separator - 1)));
        }
    }

    /// <summary>Character formatting of a range; flags are -1 (true) or 0, and 9999999 (wdUndefined) when mixed.</summary>
    public sealed class Font
    {
        const int Undefined = 9999999;
        readonly Range range;
        internal Font(Range range) { this.range = range; }

        T Get<T>(Func<Fmt, T> read, T mixed)
        {
            Story story = range.story;
            if (range.start == range.end) return read(story.FormatAt(range.start, range.end));
            var values = story.Chars.GetRange(range.start, range.end - range.start).Select(c => read(c.F)).Distinct().ToList();
            return values.Count == 1 ? values[0] : mixed;
        }

        void Set(Action<Fmt> change) { range.story.Restyle(range.start, range.end, change); }

        public int Bold { get => Get(f => f.Bold, Undefined); set => Set(f => f.Bold = value); }
        public int Italic { get => Get(f => f.Italic, Undefined); set => Set(f => f.Italic = value); }
        public int SmallCaps { get => Get(f => f.SmallCaps, Undefined); set => Set(f => f.SmallCaps = value); }
        public int Superscript { get => Get(f => f.Superscript, Undefined); set => Set(f => { f.Superscript = value; if (value != 0) f.Subscript = 0; }); }
        public int Subscript { get => Get(f => f.Subscript, Undefined); set => Set(f => { f.Subscript = value; if (value != 0) f.Superscript = 0; }); }
        public string Name { get => Get(f => f.Name, ""); set => Set(f => f.Name = value); }
        public double Size { get => Get(f => f.Size, Undefined); set => Set(f => f.Size = value); }
    }

    public sealed class Paragraphs : IEnumerable
    {
        readonly List<Paragraph> list = new List<Paragraph>();

        /// <summary>The paragraphs overlapping [start, end), or the one holding a collapsed range.</summary>
        internal Paragraphs(Story story, int start, int end)
        {
            int from = 0;
            for (int i = 0; i < story.Length; i++)
            {
                if (story.Chars[i].C != '\r') continue;
                if (start == end ? from <= start && start <= i : from < end && i >= start) list.Add(new Paragraph(new Range(story, from, i + 1)));
                from = i + 1;
            }
        }

        public int Count => list.Count;
        public Paragraph First => list.First();
        public Paragraph Last => list.Last();
        public IEnumerator GetEnumerator() => list.GetEnumerator();
    }

    public sealed class Paragraph
    {
        internal Paragraph(Range range) { Range = range; }
        public Range Range { get; }
        public ParagraphFormat Format => new ParagraphFormat(Range);
    }

    /// <summary>Paragraph formatting, kept on the paragraph mark; sizes in points.</summary>
    public sealed class ParagraphFormat
    {
        readonly Range paragraph;
        internal ParagraphFormat(Range paragraph) { this.paragraph = paragraph; }
        Fmt Mark => paragraph.story.Chars[paragraph.end - 1].F;
        void Set(Action<Fmt> change) { paragraph.story.Restyle(paragraph.end - 1, paragraph.end, change); }

        public double SpaceAfter { get => Mark.SpaceAfter; set => Set(f => f.SpaceAfter = value); }
        public double LeftIndent { get => Mark.LeftIndent; set => Set(f => f.LeftIndent = value); }
        public double FirstLineIndent { get => Mark.FirstLineIndent; set => Set(f => f.FirstLineIndent = value); }
        /// <summary>wdLineSpaceSingle 0, wdLineSpaceAtLeast 3, wdLineSpaceExactly 4, wdLineSpaceMultiple 5 (12 points a line).</summary>
        public int LineSpacingRule { get => Mark.LineSpacingRule; set => Set(f => f.LineSpacingRule = value); }
        public double LineSpacing { get => Mark.LineSpacing; set => Set(f => f.LineSpacing = value); }
    }

    /// <summary>Footnotes (story 2) or endnotes (story 3), in the order of their reference marks.</summary>
    public sealed class Notes : IEnumerable
    {
        readonly Document document;
        readonly int story;
        internal Notes(Document document, int story) { this.document = document; this.story = story; }
        List<Note> List => document.main.Chars.Select(c => c.Tag).OfType<NoteTag>().Where(tag => tag.Story == story).Select(tag => new Note(document, tag)).ToList();
        public IEnumerator GetEnumerator() => List.GetEnumerator();

        /// <summary>Puts a reference mark after Range in the main text and an empty note at its place in the notes' story.</summary>
        public Note Add(Range Range)
        {
            var tag = new NoteTag { Story = story };
            Story notes = document.stories[story - 1];
            document.Edit(() =>
            {
                int at = Range.end;
                document.main.Replace(at, at, new List<Ch> { new Ch('\u0002', document.main.FormatAt(at, at).With(f => f.Superscript = -1), tag) });
                var next = document.main.Chars.Skip(at + 1).Select(c => c.Tag).OfType<NoteTag>().FirstOrDefault(other => other.Story == story);
                int place = next == null ? notes.Length : notes.IndexOf(next);
                notes.Replace(place, place, new List<Ch> { new Ch('\u0002', new Fmt { Superscript = -1 }, tag), new Ch('\r', new Fmt()) });
            });
            return new Note(document, tag);
        }
    }

    public sealed class Note
    {
        readonly Document document;
        readonly NoteTag tag;
        internal Note(Document document, NoteTag tag) { this.document = document; this.tag = tag; }

        /// <summary>The note's text: after its mark, up to the paragraph mark that ends the note.</summary>
        public Range Range
        {
            get
            {
                Story notes = document.stories[tag.Story - 1];
                int mark = notes.IndexOf(tag);
                int next = notes.Chars.FindIndex(mark + 1, c => c.Tag is NoteTag);
                return new Range(notes, mark + 1, (next < 0 ? notes.Length : next) - 1);
            }
        }

        public Range Reference { get { int at = document.main.IndexOf(tag); return new Range(document.main, at, at + 1); } }
    }

    public sealed class CustomXMLParts
    {
        readonly Document document;
        readonly List<CustomXMLPart> list;
        internal CustomXMLParts(Document document, List<CustomXMLPart> list) { this.document = document; this.list = list; }
        public int Count => list.Count;
        public CustomXMLPart Item(int Index) => list[Index - 1];

        public CustomXMLPart Add(string XML)
        {
            var part = new CustomXMLPart(document, XML);
            document.parts.Add(part);
            return part;
        }

        /// <summary>The parts whose root element is in that namespace, as they are now.</summary>
        public CustomXMLParts SelectByNamespace(string NamespaceURI) =>
            new CustomXMLParts(document, document.parts.Where(part => XDocument.Parse(part.XML).Root.Name.NamespaceName == NamespaceURI).ToList());
    }

    public sealed class CustomXMLPart
    {
        readonly Document document;
        internal CustomXMLPart(Document document, string xml) { this.document = document; XML = xml; }
        public string XML { get; }
        public void Delete() { document.parts.Remove(this); }
    }
}
