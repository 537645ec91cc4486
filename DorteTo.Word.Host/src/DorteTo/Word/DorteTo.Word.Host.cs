/*
 * Defines plain data carriers for a host that works on citations and a bibliography in a
 * word-processing document, with no logic beyond defaults and one string format. A HostRequest
 * bundles a command, session and edit identifiers, an output path, document options, citations and
 * a render plan. A HostResponse answers with a success flag, error and message text, and a
 * DocumentView of the document's citations, occurrences and insertion state. Citations hold
 * CitationItems that each point at a loosely typed source dictionary, and a RenderPlan pairs
 * rendered citation runs with bibliography entries. Constructors fill every reference member, so a
 * fresh object of any of these types has no null members.
 */
using System;
using System.Collections.Generic;

namespace DorteTo.Word
{
    public sealed class DocumentOptions
    {
        public int SchemaVersion { get; set; }
        public string StyleId { get; set; }
        public string StyleXml { get; set; }
        public string Locale { get; set; }
        public string Placement { get; set; }
        public bool Automatic { get; set; }
        public BibliographyLayout Layout { get; set; }
        /// <summary>
        /// Each source is a string-keyed dictionary of untyped values, the same shape as
        /// CitationItem.Source, so nothing here checks which keys are present.
        /// </summary>
        public List<Dictionary<string, object>> BibliographySources { get; set; }

        public DocumentOptions()
        {
            // Strings and collections start non-null, so code reading a new instance need not
            // check for null.
            SchemaVersion = 2; StyleId = "apa"; StyleXml = ""; Locale = "en-US";
            Placement = "body"; Automatic = true; Layout = new BibliographyLayout();
            BibliographySources = new List<Dictionary<string, object>>();
        }
    }

    public sealed class BibliographyLayout
    {
        public string Heading { get; set; }
        public string FontName { get; set; }
        public double FontSize { get; set; }
        public double LineSpacing { get; set; }
        public double SpaceAfter { get; set; }
        public double HangingIndent { get; set; }

        public BibliographyLayout()
        {
            // SpaceAfter and HangingIndent start at -1, while FontSize and LineSpacing start at 0.
            Heading = ""; FontName = ""; SpaceAfter = -1; HangingIndent = -1;
        }
    }

    public sealed class CitationItem
    {
        /// <summary>
        /// Like the bibliography sources, this is an untyped map, and it starts empty rather than
        /// null.
        /// </summary>
        public Dictionary<string, object> Source { get; set; }
        public string Locator { get; set; }
        public string Label { get; set; }
        public string Prefix { get; set; }
        public string Suffix { get; set; }
        public bool SuppressAuthor { get; set; }

        public CitationItem()
        {
            Source = new Dictionary<string, object>();
            // Label starts as "page" while Locator starts empty, so an item built here has a label
            // but no locator text.
            Locator = ""; Label = "page"; Prefix = ""; Suffix = "";
        }
    }

    /// <summary>
    /// This class has no constructor, so all five flags start false.
    /// </summary>
    public sealed class BaseFormat
    {
        public bool Bold { get; set; }
        public bool Italic { get; set; }
        public bool Superscript { get; set; }
        public bool Subscript { get; set; }
        public bool SmallCaps { get; set; }
    }

    public sealed class Citation
    {
        public int SchemaVersion { get; set; }
        public string Id { get; set; }
        public int NoteIndex { get; set; }
        public List<CitationItem> Items { get; set; }
        public BaseFormat BaseFormat { get; set; }
        public string LastRenderedText { get; set; }
        /// <summary>
        /// Both the last rendered text and the last format digest start empty for a new citation.
        /// </summary>
        public string LastFormatDigest { get; set; }
        public string DisplayMode { get; set; }
        public string DocumentOptionsSnapshot { get; set; }

        public Citation()
        {
            // The "N" format gives 32 hex digits with no hyphens or braces.
            SchemaVersion = 2; Id = Guid.NewGuid().ToString("N"); Items = new List<CitationItem>();
            BaseFormat = new BaseFormat(); LastRenderedText = ""; LastFormatDigest = "";
            DisplayMode = "default"; DocumentOptionsSnapshot = "";
        }
    }

    public sealed class DocumentView
    {
        public string SessionId { get; set; }
        public string Title { get; set; }
        public string EditingId { get; set; }
        public string NewCitationId { get; set; }
        /// <summary>
        /// These three integers have no explicit default, so they start at 0.
        /// </summary>
        public int InsertionIndex { get; set; }
        public int NewNoteIndex { get; set; }
        public int TargetStory { get; set; }
        /// <summary>
        /// InsertionAllowed is the only flag set true by the constructor; HasStoredOptions stays
        /// false.
        /// </summary>
        public bool InsertionAllowed { get; set; }
        public string WordVersion { get; set; }
        public DocumentOptions Options { get; set; }
        public List<Citation> Citations { get; set; }
        public bool HasStoredOptions { get; set; }
        public List<CitationOccurrence> Occurrences { get; set; }

        public DocumentView()
        {
            // Options is a new DocumentOptions, so it carries that class's defaults, such as
            // schema version 2, style "apa" and locale "en-US".
            Citations = new List<Citation>(); Options = new DocumentOptions(); SessionId = "";
            Title = ""; EditingId = ""; NewCitationId = ""; WordVersion = ""; InsertionAllowed = true;
            Occurrences = new List<CitationOccurrence>();
        }
    }

    public sealed class CitationOccurrence
    {
        public string Id { get; set; }
        public string Location { get; set; }
        public string Context { get; set; }
        public List<string> SourceIds { get; set; }

        public CitationOccurrence() { Id = ""; Location = ""; Context = ""; SourceIds = new List<string>(); }
        /// <summary>
        /// Location and context are joined by a middle dot, e.g. "Page 3 · as noted".
        /// </summary>
        public override string ToString() { return Location + " · " + Context; }
    }

    public sealed class RichRun
    {
        public string Text { get; set; }
        /// <summary>
        /// Keys name a format and values switch it on or off for this run; a new run has no
        /// entries.
        /// </summary>
        public Dictionary<string, bool> Format { get; set; }

        public RichRun() { Text = ""; Format = new Dictionary<string, bool>(); }
    }

    public sealed class RichText
    {
        public string Text { get; set; }
        public List<RichRun> Runs { get; set; }

        public RichText() { Text = ""; Runs = new List<RichRun>(); }
    }

    public sealed class RenderedCitation
    {
        public string Id { get; set; }
        public string Text { get; set; }
        public List<RichRun> Runs { get; set; }

        public RenderedCitation() { Id = ""; Text = ""; Runs = new List<RichRun>(); }
    }

    public sealed class RenderPlan
    {
        public List<RenderedCitation> Citations { get; set; }
        public List<RichText> Bibliography { get; set; }
        /// <summary>
        /// Unlike BibliographyLayout, where HangingIndent is a double, here it is a bool, and both
        /// spacing values are integers; all three start at false or 0.
        /// </summary>
        public bool HangingIndent { get; set; }
        public int EntrySpacing { get; set; }
        public int LineSpacing { get; set; }
        public string EngineVersion { get; set; }
        public string StyleDigest { get; set; }
        /// <summary>
        /// SupportsNarrative is not set in the constructor, so it starts false.
        /// </summary>
        public bool SupportsNarrative { get; set; }

        public RenderPlan()
        {
            Citations = new List<RenderedCitation>(); Bibliography = new List<RichText>();
            EngineVersion = ""; StyleDigest = "";
        }
    }

    public sealed class HostRequest
    {
        public string Command { get; set; }
        public string SessionId { get; set; }
        public string EditId { get; set; }
        public string OutputPath { get; set; }
        public DocumentOptions Options { get; set; }
        public List<Citation> Citations { get; set; }
        public RenderPlan Plan { get; set; }
        /// <summary>
        /// DeferFormatting is not set in the constructor, so it starts false.
        /// </summary>
        public bool DeferFormatting { get; set; }

        public HostRequest()
        {
            Command = ""; SessionId = ""; EditId = ""; OutputPath = "";
            // Each nested object comes from its own constructor, so a bare request already holds
            // default options, an empty citation list and an empty plan.
            Options = new DocumentOptions(); Citations = new List<Citation>(); Plan = new RenderPlan();
        }
    }

    public sealed class HostResponse
    {
        public bool Ok { get; set; }
        public string Error { get; set; }
        public DocumentView Document { get; set; }
        public string Message { get; set; }

        /// <summary>
        /// Ok is not set, so a response that is built but never updated reports false, with empty
        /// error and message text.
        /// </summary>
        public HostResponse() { Error = ""; Message = ""; Document = new DocumentView(); }
    }
}
