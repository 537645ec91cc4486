/*
 * Runs the citation companion window. It receives a document's citations, options and stored
 * sources from a host over a session, or builds a sample document in preview mode. The user can
 * build a citation draft from local, document or Crossref search results, choose and preview a CSL
 * style, and manage the document's references; the result is formatted by the engine and sent back
 * to the host. Most actions go through RunAsync, which sets the shared busy flag, disables the
 * tabs and turns exceptions into status messages. LoadView swaps in a new document snapshot and
 * rebuilds every panel, and generation counters let only the newest search or preview show its
 * results. Commands that end the session set committed before they close, so OnClosing does not
 * also send a cancel.
 */
using System.Diagnostics;
using System.IO;
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using Microsoft.Win32;

namespace DorteTo.Word.Companion;

public partial class MainWindow
{
    /// <summary>
    /// Search results bound to the results list. SearchAsync clears and refills it, and local
    /// searches keep at most 100 entries, which is why ShowTabStatus shows "100+" at exactly 100.
    /// </summary>
    public ObservableCollection<ReferenceRecord> Results { get; } = new();
    /// <summary>
    /// The citation draft. Each entry wraps a CitationItem that BuildCitations copies into the
    /// edited citation. AddRecordToDraft ignores duplicate ids and stops at 200 entries.
    /// </summary>
    public ObservableCollection<SelectedReference> SelectedReferences { get; } = new();
    /// <summary>
    /// Null when the constructor gets an empty pipe name. In that case the window runs in preview
    /// mode, and commands that need Word either return early or report preview mode.
    /// </summary>
    private readonly HostClient? host;
    private readonly EngineClient engine = new();
    private readonly LibraryService library;
    private readonly WordPreferenceStore preferenceStore = new();
    /// <summary>
    /// Replaced with whatever the preference store returns after each update, so Favorites and
    /// Recent always reflect what was last stored.
    /// </summary>
    private WordPreferences preferences = new();
    /// <summary>
    /// Launch mode. "preview" allows running without a host, "settings" and "references" choose the
    /// opening tab, and "refresh", "move" and "export" start that action once initialisation ends.
    /// </summary>
    private readonly string mode;
    /// <summary>
    /// Current snapshot of the Word document. It stays null until InitializeAsync gets one, and
    /// LoadView replaces it whenever the host returns a new one.
    /// </summary>
    private DocumentView? document;
    /// <summary>
    /// Token source for the running search. Each new search cancels and replaces it, and the Closed
    /// handler cancels it.
    /// </summary>
    private CancellationTokenSource? searchCancellation;
    /// <summary>
    /// Incremented for every search. An async search compares its captured value after each await
    /// and drops its results if a newer search has started.
    /// </summary>
    private int queryGeneration;
    /// <summary>
    /// Same scheme for previews. The Closed handler also increments it, so a preview still waiting
    /// does nothing after the window closes.
    /// </summary>
    private int previewGeneration;
    /// <summary>
    /// The one custom CSL style known in this session, either loaded from the document or uploaded.
    /// ReadOptions sends this XML only when the selected style id equals customId.
    /// </summary>
    private string customXml = "";
    private string customId = "";
    private List<StyleChoice> styleChoices = new();
    /// <summary>
    /// Set while Selected_Changed fills the modifier fields, so Modifier_Changed does not write
    /// those values back into the item as an edit.
    /// </summary>
    private bool loadingModifiers;
    /// <summary>
    /// Set by RunAsync for the length of an operation. It blocks re-entry, Escape, Cancel and
    /// closing the window. Commands that close the window clear it first, because OnClosing cancels
    /// the close while it is set.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Becomes true once the host has received a final command such as commit, cancel, move or
    /// readingList. OnClosing then skips its own cancel request.
    /// </summary>
    private bool committed;
    private bool closing;
    /// <summary>
    /// True while LoadView assigns controls. It suppresses the document search refresh, previews
    /// and draft-change marking that those assignments would otherwise trigger.
    /// </summary>
    private bool loadingView;
    private bool loadingPreferred;
    /// <summary>
    /// Marks the draft as edited by the user. LoadView clears it, and HasCitationDraft reads it.
    /// </summary>
    private bool citationDraftChanged;
    /// <summary>
    /// Height last set by ResizeForTab. If the user resizes the window, Height no longer matches,
    /// and automatic resizing stops.
    /// </summary>
    private double assignedHeight = 500;
    /// <summary>
    /// When non-empty, InitializeAsync sends "resume" with this session id instead of "begin".
    /// </summary>
    private readonly string launchSession;
    /// <summary>
    /// Rebuilds the References tab list from the document's stored records. It labels each record
    /// by how many citations use it, applies the filter text, restores the previous selection by id
    /// because the list holds new objects, and updates the review button count.
    /// </summary>
    private void RefreshDocumentReferences()
    {
        if (document is null) return;
        var selectedId = (DocumentReferences.SelectedItem as ReferenceRecord)?.Id ?? "";
        var query = DocumentSearch.Text.Trim();
        var records = DocumentRecords();
        foreach (var record in records)
        {
            // Counts citations, not items. A citation that cites the same source twice counts
            // once. Example: 0 gives "Bibliography only", 1 gives "1 citation" and 3 gives "3
            // citations".
            var cited = document.Citations.Count(cite => cite.Items.Any(item => item.Source["id"].ToString() == record.Id));
            record.Origin = cited == 1 ? "1 citation" : cited == 0 ? "Bibliography only" : $"{cited} citations";
        }
        DocumentReferences.ItemsSource = records.Where(record => query.Length == 0 || record.SearchText.Contains(query, StringComparison.CurrentCultureIgnoreCase)).ToList();
        DocumentReferences.SelectedItem = DocumentReferences.Items.OfType<ReferenceRecord>().FirstOrDefault(record => record.Id == selectedId);
        // A reference with several review issues counts once, because the issue ids are made
        // distinct. The button is hidden when the count is zero.
        var unresolved = ReferenceTools.Review(records).Select(issue => issue.Id).Distinct().Count();
        ReviewReferences.Content = $"Review references · {unresolved}";
        ReviewReferences.Visibility = unresolved > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Skipped during LoadView, which calls RefreshDocumentReferences itself once all controls are
    /// set.
    /// </summary>
    private void DocumentSearch_Changed(object sender, TextChangedEventArgs e)
    {
        if (!loadingView) RefreshDocumentReferences();
    }

    /// <summary>
    /// Shows the in-text locations of every selected reference. An occurrence matches if any of its
    /// source ids is selected. The null checks let it run before those controls exist.
    /// </summary>
    private void DocumentReferences_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (document is null || OccurrencesList is null) return;
        var ids = DocumentReferences.SelectedItems.OfType<ReferenceRecord>().Select(record => record.Id).ToHashSet();
        var usages = document.Occurrences.Where(item => item.SourceIds.Any(ids.Contains)).ToList();
        OccurrencesList.ItemsSource = usages;
        OccurrencesList.SelectedIndex = usages.Count > 0 ? 0 : -1;
        // Example: two selected references with 3 usages give "3 citation locations". One selected
        // reference with 1 usage gives "1 citation location · " followed by its chip label.
        OccurrencePanel.Header = ids.Count == 0 ? "Select a reference to see its citations"
            : usages.Count == 0 ? "Bibliography-only reference · no in-text citations"
            : usages.Count + (usages.Count == 1 ? " citation location" : " citation locations")
              + (ids.Count == 1 ? " · " + DocumentReferences.SelectedItems.OfType<ReferenceRecord>().First().ChipLabel : "");
        OccurrencePanel.IsEnabled = usages.Count > 0;
        if (usages.Count == 0) OccurrencePanel.IsExpanded = false;
        // Called directly because replacing ItemsSource and SelectedIndex must also refresh the Go
        // to and Edit buttons.
        Occurrence_Changed(this, e);
    }

    private void Locations_Toggled(object sender, RoutedEventArgs e)
    {
        // The source check ignores the same routed event when it is raised by controls other than
        // the occurrence panel.
        if (CitationLocationsPanel is null || e.Source != OccurrencePanel) return;
        // The locations panel and the reference list share space, so expanding one hides the
        // other.
        CitationLocationsPanel.Visibility = OccurrencePanel.IsExpanded ? Visibility.Visible : Visibility.Collapsed;
        DocumentReferences.Visibility = OccurrencePanel.IsExpanded ? Visibility.Collapsed : Visibility.Visible;
    }
    private void Occurrence_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (GoToCitation is null) return;
        GoToCitation.IsEnabled = EditOccurrence.IsEnabled = OccurrencesList.SelectedItem is CitationOccurrence;
    }
    /// <summary>
    /// Gate for document-level commands that reload the view or close the window, since those would
    /// drop an unapplied draft. It returns true when there is no pending draft; otherwise it shows
    /// a message and returns false.
    /// </summary>
    private bool RequireSavedDraft()
    {
        if (!HasCitationDraft) return true;
        ShowStatus("Apply your citation draft first. It is kept in Cite so your selected sources and options are not lost.", true);
        return false;
    }

    private async void Navigate_Click(object sender, RoutedEventArgs e) => await NavigateAsync(false);
    private async void EditOccurrence_Click(object sender, RoutedEventArgs e) => await NavigateAsync(true);
    /// <summary>
    /// Asks the host to select the occurrence in Word, then loads the returned document, in which
    /// the draft becomes that citation's items. When edit is false, the session ends with a cancel,
    /// committed is set and the window closes. busy is cleared first because OnClosing refuses to
    /// close while it is set.
    /// </summary>
    private async Task NavigateAsync(bool edit)
    {
        if (host is null || document is null || OccurrencesList.SelectedItem is not CitationOccurrence occurrence || !RequireSavedDraft()) return;
        await RunAsync(async () =>
        {
            var response = await host.SendAsync(new HostRequest
            {
                Command = "navigate",
                SessionId = document.SessionId,
                EditId = occurrence.Id,
            });
            LoadView(response.Document!);
            if (edit)
            {
                // Tab 0 is the Cite tab. Focusing the search box lets the user add sources to the
                // citation just loaded.
                Tabs.SelectedIndex = 0;
                Search.Focus();
                ShowStatus("Editing the selected citation. Its document location is selected in Word.");
            }
            else
            {
                await host.SendAsync(new HostRequest { Command = "cancel", SessionId = document.SessionId });
                committed = true;
                busy = false;
                Close();
            }
        });
    }

    /// <summary>
    /// Builds the reference picker from the document's records, the currently selected references
    /// and the whole local library. readingList switches the dialog to bibliography-document use.
    /// </summary>
    private ReferenceSelectionDialog ReferenceChooser(bool readingList = false) => new(
        DocumentRecords(), DocumentReferences.SelectedItems.OfType<ReferenceRecord>().ToList(),
        library.All, readingList) { Owner = this };

    private async void ExportReferences_Click(object sender, RoutedEventArgs e)
    {
        var chooser = ReferenceChooser();
        if (chooser.ShowDialog() != true) return;
        // Format is "bib" or "json", and any other value is treated as RIS in the filter, the
        // serializer and the status text.
        var extension = chooser.Format;
        var picker = new SaveFileDialog
        {
            Title = "Export reference metadata",
            Filter = extension == "bib" ? "BibTeX references|*.bib" : extension == "json" ? "CSL-JSON references|*.json" : "RIS references|*.ris",
            FileName = "References." + extension, OverwritePrompt = true
        };
        if (picker.ShowDialog(this) != true) return;
        await RunAsync(async () =>
        {
            var output = extension == "bib" ? ReferenceExport.ToBibTeX(chooser.Result)
                : extension == "json" ? ReferenceExport.ToCslJson(chooser.Result)
                : ReferenceExport.ToRis(chooser.Result);
            // The text goes to a uniquely named file next to the target, which is then moved over
            // the target with overwrite. The target is replaced only after the full text is
            // written. The finally block removes the temporary file if the write or the move
            // failed.
            var temporary = picker.FileName + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                // UTF8Encoding(false) writes no byte-order mark.
                await File.WriteAllTextAsync(temporary, output, new System.Text.UTF8Encoding(false));
                File.Move(temporary, picker.FileName, true);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
            ShowStatus(chooser.Result.Count + " references exported as " + (extension == "json" ? "CSL-JSON" : extension == "bib" ? "BibTeX" : "RIS") + ". Document and library are unchanged.");
        });
    }

    /// <summary>
    /// Validates a replacement source through the engine and swaps it into the document and the
    /// draft under the same id. Requires a loaded document. Any import result other than exactly
    /// one record throws, with the engine's warnings as the message.
    /// </summary>
    private async Task ReplaceSourceAsync(string id, ReferenceRecord replacement)
    {
        replacement.Data["id"] = id;
        var imported = await engine.ImportAsync(JsonSerializer.Serialize(new[] { replacement.Data }), ".json");
        if (imported.Records.Count != 1)
            throw new InvalidOperationException("The reference could not be validated. " + string.Join(" ", imported.Warnings));
        var validated = imported.Records[0];
        // Set again after import because the engine may return the record with a different id, and
        // the document and citations look it up by the original one.
        validated["id"] = id;
        ReferenceTools.Replace(document!, id, validated);
        for (var index = 0; index < SelectedReferences.Count; index++)
            if (SelectedReferences[index].Reference.Id == id)
            {
                // Draft entries citing this id get a cloned copy of the validated source. The
                // element is replaced with a new SelectedReference so the observable collection
                // raises a change for the bound chips.
                var item = SelectedReferences[index].Item;
                item.Source = ReferenceTools.Clone(validated);
                SelectedReferences[index] = new(item);
            }
        RefreshDocumentReferences();
        RequestPreview();
    }

    /// <summary>
    /// Opens the review dialog on the document's records and, after a successful replacement,
    /// commits with formatting forced so every citation is re-rendered with the new metadata. The
    /// ready flag exists because RunAsync swallows exceptions.
    /// </summary>
    private async void Review_Click(object sender, RoutedEventArgs e)
    {
        if (document is null || !RequireSavedDraft()) return;
        var records = DocumentRecords();
        if (records.Count == 0) { ShowStatus("This document has no stored references to review."); return; }
        var review = new ReferenceReviewDialog(records, library, (DocumentReferences.SelectedItem as ReferenceRecord)?.Id ?? "") { Owner = this };
        if (review.ShowDialog() != true || review.Result is null) return;
        var ready = false;
        await RunAsync(async () => { await ReplaceSourceAsync(review.Result.Id, review.Result); ready = true; });
        // editSelection false keeps the document's citations as stored and does not apply the
        // draft.
        if (ready) await CommitAsync(editSelection: false, forceFormat: true);
    }
    /// <summary>
    /// Formats a bibliography of the chosen sources with no citations and hands it to the host as a
    /// separate reading-list document, which ends the session.
    /// </summary>
    private async void CreateBibliography_Click(object sender, RoutedEventArgs e)
    {
        if (document is null || !RequireSavedDraft()) return;
        var chooser = ReferenceChooser(readingList: true);
        if (chooser.ShowDialog() != true) return;
        await RunAsync(async () =>
        {
            var options = ReadOptions();
            options.BibliographySources = chooser.Result;
            var plan = await engine.FormatAsync(Array.Empty<Citation>(), options);
            // An empty bibliography from a citation-free format run means the selected style
            // produced none for these sources.
            if (plan.Bibliography.Count == 0) throw new InvalidOperationException("This style has no bibliography. Choose a style with bibliography rules in Style.");
            if (host is null) { ShowStatus("Preview mode. The installed Word plugin creates the bibliography document."); return; }
            await host.SendAsync(new HostRequest { Command = "readingList", SessionId = document.SessionId, Options = options, Plan = plan });
            committed = true; busy = false; Close();
        });
    }

    /// <summary>
    /// Removes selected references that no citation uses from the document's bibliography source
    /// list, then commits with formatting forced so the bibliography is rebuilt.
    /// </summary>
    private async void RemoveBibliographyOnly_Click(object sender, RoutedEventArgs e)
    {
        if (document is null || !RequireSavedDraft()) return;
        var cited = document.Citations.SelectMany(cite => cite.Items).Select(item => item.Source["id"].ToString()).ToHashSet();
        var selected = DocumentReferences.SelectedItems.OfType<ReferenceRecord>().Select(record => record.Id)
            .Where(id => !cited.Contains(id)).ToHashSet();
        if (!document.Options.BibliographySources.Any(source => selected.Contains(source["id"].ToString()!)))
        {
            ShowStatus("Select bibliography-only references to remove. Cited references follow their citations."); return;
        }
        document.Options.BibliographySources.RemoveAll(source => selected.Contains(source["id"].ToString()!));
        RefreshDocumentReferences();
        await CommitAsync(editSelection: false, forceFormat: true);
    }

    private async void Move_Click(object sender, RoutedEventArgs e)
    {
        if (RequireSavedDraft()) await MoveAsync();
    }
    /// <summary>
    /// Fills the quick-style box with favorites first, then recent styles. Distinct drops a recent
    /// entry that is also a favorite, and ids with no matching style are dropped by OfType.
    /// loadingPreferred keeps Preferred_Changed from reacting while the box is reset to its
    /// placeholder.
    /// </summary>
    private void RefreshPreferredStyles()
    {
        loadingPreferred = true;
        PreferredStyles.ItemsSource = preferences.Favorites.Concat(preferences.Recent).Distinct()
            .Select(id => styleChoices.FirstOrDefault(style => style.Id == id))
            .OfType<StyleChoice>()
            .Select(style => new PreferredStyle(style, (preferences.Favorites.Contains(style.Id) ? "★ " : "Recent · ") + style.Title))
            .ToList();
        PreferredStyles.SelectedIndex = -1;
        PreferredStyles.Text = "Recent / favorite styles";
        PreferredPanel.Visibility = PreferredStyles.Items.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        loadingPreferred = false;
        UpdateFavoriteButton();
    }
    private void UpdateFavoriteButton()
    {
        if (FavoriteStyle is null) return;
        // Custom styles cannot be favorites because their XML is stored with one document, not in
        // the preferences.
        FavoriteStyle.IsEnabled = Styles.SelectedItem is StyleChoice style && !style.Id.StartsWith("custom_", StringComparison.Ordinal);
        FavoriteStyle.Content = Styles.SelectedItem is StyleChoice current && preferences.Favorites.Contains(current.Id) ? "★ Favorite" : "☆ Favorite";
        FavoriteStyle.ToolTip = Styles.SelectedItem is StyleChoice selected && selected.Id.StartsWith("custom_", StringComparison.Ordinal)
            ? "Custom CSL stays with this document. Use for new documents to reuse it as your default."
            : "Keep this bundled style in your quick list";
    }
    private void Preferred_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Clearing the style filter first restores the full list, so the chosen style is present
        // when it is selected.
        if (loadingPreferred || PreferredStyles.SelectedItem is not PreferredStyle selected) return;
        StyleSearch.Text = "";
        Styles.SelectedItem = selected.Style;
    }
    /// <summary>
    /// Toggles the selected style as a favorite in the preference store. Remove returns false when
    /// it was not a favorite, and only then is it added, subject to the 30-entry limit. RunAsync
    /// shows the limit error as a status message.
    /// </summary>
    private async void Favorite_Click(object sender, RoutedEventArgs e)
    {
        if (Styles.SelectedItem is not StyleChoice style) return;
        await RunAsync(async () => {
            preferences = await preferenceStore.UpdateAsync(state => {
                if (!state.Favorites.Remove(style.Id))
                {
                    if (state.Favorites.Count >= 30)
                        throw new InvalidOperationException("Keep up to 30 favorite styles. Remove one before adding another.");
                    state.Favorites.Add(style.Id);
                }
            });
            RefreshPreferredStyles();
            ShowStatus("Favorite styles are saved on this computer.");
        });
    }

    /// <summary>
    /// Moves the style id to the front of Recent. Removing it first keeps each id in the list once.
    /// </summary>
    private async Task RememberStyleAsync(string id) => preferences = await preferenceStore.UpdateAsync(state => {
        state.Recent.Remove(id);
        state.Recent.Insert(0, id);
    });
    /// <summary>
    /// Stores the current style, language, placement and layout as defaults for new documents. The
    /// empty format run makes the engine validate the options before they are saved.
    /// InitializeAsync applies these defaults only to a document with nothing stored.
    /// </summary>
    private async void Default_Click(object sender, RoutedEventArgs e)
    {
        await RunAsync(async () => {
            var options = WordPreferenceStore.CopyDefaults(ReadOptions());
            await engine.FormatAsync(Array.Empty<Citation>(), options);
            preferences = await preferenceStore.UpdateAsync(state => { state.Defaults = options; });
            ShowStatus("Saved for new documents: style, language, placement and bibliography formatting. Existing documents keep their settings.");
        });
    }
    private void PreviewSetting_Changed(object sender, SelectionChangedEventArgs e) => RequestPreview();
    private void Preview_Expanded(object sender, RoutedEventArgs e) => RequestPreview();
    /// <summary>
    /// Starts a debounced preview. It returns without work when the window is not loaded, a view is
    /// loading, the window is closing, no document exists, or the preview panel is collapsed. The
    /// task is not awaited; UpdatePreviewAsync catches its own errors.
    /// </summary>
    private void RequestPreview()
    {
        if (!IsLoaded || loadingView || closing || document is null || StylePreview?.IsExpanded != true) return;
        var generation = ++previewGeneration;
        _ = UpdatePreviewAsync(generation);
    }

    private async Task UpdatePreviewAsync(int generation)
    {
        try
        {
            // 200 ms debounce. Any newer request increments previewGeneration, so only the last of
            // a quick series of changes reaches the engine.
            await Task.Delay(200);
            if (generation != previewGeneration || closing) return;
            PreviewMessage.Text = "Formatting preview locally…";
            var options = ReadOptions();
            // Includes the draft only when HasCitationDraft is true, so an untouched draft does
            // not change the preview.
            var citations = BuildCitations(HasCitationDraft, options);
            var example = citations.Count == 0 && options.BibliographySources.Count == 0;
            // When the document has no citations and no bibliography sources, one fixed sample
            // book citation is formatted instead, so the style can still be seen.
            if (example)
            {
                citations = new() { new Citation { Id = "preview", Items = new() { new CitationItem { Source = new Dictionary<string, object?>
                {
                    ["id"] = "preview_source", ["type"] = "book", ["title"] = "An example research handbook",
                    ["author"] = new[] { new { family = "Rivera", given = "Alex" } },
                    ["issued"] = new Dictionary<string, object?> { ["date-parts"] = new int[][] { new[] { 2024 } } },
                    ["publisher"] = "Example Press"
                } } } } };
            }
            var plan = await engine.FormatAsync(citations, options);
            // Checked again after the engine call because a newer request or closing may have
            // happened while it ran.
            if (generation != previewGeneration || closing) return;
            var preview = new System.Windows.Documents.FlowDocument
            {
                FontFamily = new System.Windows.Media.FontFamily(options.Layout.FontName.Length > 0 ? options.Layout.FontName : "Segoe UI"),
                FontSize = options.Layout.FontSize > 0 ? options.Layout.FontSize * 4 / 3.0 : 14,
                FontWeight = System.Windows.FontWeights.Normal,
                PagePadding = new Thickness(8)
            };
            // The preview shows the citation being edited or inserted, and falls back to the first
            // formatted citation when neither is in the plan.
            var focusId = document!.EditingId.Length > 0 ? document.EditingId : document.NewCitationId;
            var rendered = plan.Citations.FirstOrDefault(item => item.Id == focusId) ?? plan.Citations.FirstOrDefault();
            if (rendered is not null) preview.Blocks.Add(PreviewParagraph(rendered.Runs, 10));
            if (options.Layout.Heading.Length > 0)
                preview.Blocks.Add(new System.Windows.Documents.Paragraph(
                    new System.Windows.Documents.Bold(new System.Windows.Documents.Run(options.Layout.Heading)))
                    { Margin = new Thickness(0, 8, 0, 7) });
            foreach (var entry in plan.Bibliography.Take(3))
            {
                // A negative SpaceAfter defers to the style, in which case EntrySpacing lines
                // count as 12 pt each. Example: EntrySpacing 1 gives 12 pt, which is 16 px.
                var paragraph = PreviewParagraph(entry.Runs, (options.Layout.SpaceAfter >= 0 ? options.Layout.SpaceAfter : plan.EntrySpacing * 12) * 4 / 3.0);
                // A negative HangingIndent defers to the style, which gives 36 pt when it asks for
                // a hanging indent, that is 48 px. The left margin with the matching negative
                // first-line indent keeps the first line flush and indents the rest.
                var indent = (options.Layout.HangingIndent >= 0 ? options.Layout.HangingIndent : plan.HangingIndent ? 36 : 0) * 4 / 3.0;
                paragraph.Margin = new Thickness(indent, 0, 0, paragraph.Margin.Bottom);
                paragraph.TextIndent = -indent;
                var spacing = options.Layout.LineSpacing > 0 ? options.Layout.LineSpacing : Math.Max(1, plan.LineSpacing);
                // Example: a 16 px font at double spacing gives 16 × 2 × 1.2 = 38.4 px line
                // height. Style spacing below 1 is raised to 1.
                paragraph.LineHeight = preview.FontSize * spacing * 1.2;
                preview.Blocks.Add(paragraph);
            }
            PreviewContent.Document = preview;
            PreviewMessage.Text = (example ? "Example source" : HasCitationDraft ? "Your document and citation draft" : "Your document") +
                                  " · preview only" + (plan.Bibliography.Count > 3 ? $" · first 3 of {plan.Bibliography.Count} references" : "") +
                                  ". Word is unchanged.";
            StylePreview.BringIntoView();
        }
        catch (Exception error)
        {
            // A failed preview that has been superseded or that finishes after closing shows
            // nothing.
            if (generation != previewGeneration || closing) return;
            PreviewContent.Document = new System.Windows.Documents.FlowDocument();
            PreviewMessage.Text = "Preview unavailable. " + error.Message;
            ShowNarrativeHelp(error.Message);
        }
    }

    /// <summary>
    /// Converts engine rich runs into WPF inlines. A format flag missing from the dictionary counts
    /// as false. Subscript is applied after superscript, so it wins when both are set.
    /// </summary>
    private static System.Windows.Documents.Paragraph PreviewParagraph(IEnumerable<RichRun> runs, double after)
    {
        var paragraph = new System.Windows.Documents.Paragraph { Margin = new Thickness(0, 0, 0, after) };
        foreach (var item in runs)
        {
            var run = new System.Windows.Documents.Run(item.Text)
            {
                FontWeight = item.Format.GetValueOrDefault("Bold") ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal,
                FontStyle = item.Format.GetValueOrDefault("Italic") ? System.Windows.FontStyles.Italic : System.Windows.FontStyles.Normal
            };
            if (item.Format.GetValueOrDefault("Superscript")) run.BaselineAlignment = System.Windows.BaselineAlignment.Superscript;
            if (item.Format.GetValueOrDefault("Subscript")) run.BaselineAlignment = System.Windows.BaselineAlignment.Subscript;
            if (item.Format.GetValueOrDefault("SmallCaps")) System.Windows.Documents.Typography.SetCapitals(run, System.Windows.FontCapitals.SmallCaps);
            paragraph.Inlines.Add(run);
        }
        return paragraph;
    }
    /// <summary>
    /// Summarises the layout stored in the document, not the unsaved control values. Empty names
    /// and non-positive sizes show the wording that means the document or style decides.
    /// </summary>
    private void RefreshLayoutSummary()
    {
        if (document is null) return;
        var layout = document.Options.Layout;
        LayoutSummary.Text = string.Join(" · ", new[]
        {
            layout.Heading.Length > 0 ? layout.Heading : "No heading",
            layout.FontName.Length > 0 ? layout.FontName : "Document font",
            layout.FontSize > 0 ? layout.FontSize + " pt" : "Document size",
            layout.LineSpacing > 0 ? layout.LineSpacing + "× line spacing" : "Citation-style spacing"
        });
    }
    private void Layout_Click(object sender, RoutedEventArgs e)
    {
        if (document is null) return;
        var dialog = new BibliographyLayoutDialog(document.Options.Layout) { Owner = this };
        if (dialog.ShowDialog() != true || dialog.Result is null) return;
        // Written straight into the document snapshot. ReadOptions copies document.Options, so the
        // next preview or commit uses the new layout; Word changes only when a commit is sent.
        document.Options.Layout = dialog.Result;
        RefreshLayoutSummary();
        RequestPreview();
        ShowStatus("Bibliography formatting is ready to apply. Apply style to save it in this document.");
    }
    /// <summary>
    /// Reacts only to engine errors with this fixed prefix, and then opens the Style tab where the
    /// help that switches citations back to default display is shown.
    /// </summary>
    private void ShowNarrativeHelp(string message)
    {
        if (!message.StartsWith("Narrative citations require", StringComparison.Ordinal)) return;
        NarrativeHelp.Visibility = Visibility.Visible;
        Tabs.SelectedIndex = 1;
        NarrativeHelp.BringIntoView();
    }
    private void DefaultDisplay_Click(object sender, RoutedEventArgs e)
    {
        if (document is null) return;
        // Changes only the local snapshot. The next forced commit carries the default display to
        // Word.
        foreach (var citation in document.Citations) citation.DisplayMode = "default";
        CitationDisplay.SelectedIndex = 0;
        NarrativeHelp.Visibility = Visibility.Collapsed;
        ShowStatus("Default display is ready for this document. Apply style to save the change; Word is unchanged until you apply.");
        RequestPreview();
    }
    /// <summary>
    /// Wires the window to a host pipe, or to none for preview mode, and defers all loading to
    /// InitializeAsync on Loaded.
    /// </summary>
    public MainWindow(string pipeName, string mode, string launchSession = "")
    {
        InitializeComponent();
        CaptionBranding.HideSmallIcon(this);
        // Keeps the window 24 px shorter than the work area, but never below MinHeight.
        MaxHeight = Math.Max(MinHeight, SystemParameters.WorkArea.Height - 24);
        ResultsList.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled);
        DocumentReferences.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled);
        OccurrencesList.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled);
        DataContext = this;
        this.mode = mode;
        this.launchSession = launchSession;
        host = pipeName.Length > 0 ? new HostClient(pipeName) : null;
        library = new LibraryService(engine);
        Loaded += async (_, _) => await InitializeAsync();
        Closing += OnClosing;
        Closed += (_, _) =>
        {
            // closing and the generation bump stop pending previews. The library is disposed
            // before the engine it was built with.
            closing = true; previewGeneration++;
            searchCancellation?.Cancel(); library.Dispose(); engine.Dispose();
        };
    }

    /// <summary>
    /// Loads styles and preferences, gets the document from the host, or builds a sample in preview
    /// mode, then fills the view and the library. When a document exists, it runs the first search
    /// and the action named by the launch mode. A window without a host outside preview mode fails
    /// here and shows the error as status.
    /// </summary>
    private async Task InitializeAsync()
    {
        await RunAsync(async () =>
        {
            styleChoices = await engine.StylesAsync();
            preferences = preferenceStore.Load();
            Styles.ItemsSource = styleChoices;
            if (host is null)
            {
                if (mode != "preview") throw new InvalidOperationException("Open Word and choose the DorteTo tab, then Add / Edit Citation. This window is launched by the installed Word add-in.");
                document = new DocumentView { SessionId = "preview", Title = "Sample manuscript · interface preview", TargetStory = 1, NewCitationId = Guid.NewGuid().ToString("N") };
            }
            else
            {
                var response = await host.SendAsync(new HostRequest { Command = launchSession.Length > 0 ? "resume" : "begin", SessionId = launchSession });
                document = response.Document;
            }
            // Saved defaults replace the options only for a document with no stored options, no
            // citations and no bibliography sources, so existing documents keep their own
            // settings.
            if (document is not null && !document.HasStoredOptions && document.Citations.Count == 0
                && document.Options.BibliographySources.Count == 0 && preferences.Defaults is not null)
                document.Options = WordPreferenceStore.CopyDefaults(preferences.Defaults);
            Languages.ItemsSource = Directory.EnumerateFiles(Path.Combine(AppContext.BaseDirectory, "engine/locales"), "locales-*.xml")
                .Select(path => Path.GetFileNameWithoutExtension(path)[8..])
                .Select(code => new LanguageChoice(code))
                .OrderBy(item => item.Label).ToList();
            LoadView(document!);
            await library.LoadAsync();
            if (mode == "settings") Tabs.SelectedIndex = 1;
            if (mode == "references") Tabs.SelectedIndex = 2;
            ShowStatus($"{library.All.Count} local references · citations stored in this document remain available offline.");
            if (document is not null && !document.InsertionAllowed)
                ShowStatus("The cursor is inside another generated field. Style, refresh and export remain available; reopen outside the field to insert a citation.");
        });
        // RunAsync swallows initialisation errors, so a null document here means loading failed
        // and nothing else runs.
        if (document is null) return;
        await SearchAsync();
        if (Tabs.SelectedIndex == 1) StyleSearch.Focus();
        else if (Tabs.SelectedIndex == 0) Search.Focus();
        // "refresh" reformats the whole document without the draft and closes on success.
        if (mode == "refresh") await CommitAsync(false, true);
        if (mode == "move") await MoveAsync();
        if (mode == "export") await ExportWordAsync();
    }
    private List<ReferenceRecord> DocumentRecords()
        => document is null ? [] : ReferenceTools.DocumentRecords(document);
    /// <summary>
    /// Installs a document snapshot and resets every view to it. loadingView stays set while
    /// controls are assigned, so their change handlers neither mark a draft nor start previews, and
    /// the refresh calls run once at the end.
    /// </summary>
    private void LoadView(DocumentView view)
    {
        loadingView = true;
        document = view;
        DocumentTitle.Text = view.Title;
        // A style embedded in the document is added as a choice, replacing any earlier choice with
        // the same id, so it stays selectable in this session.
        if (view.Options.StyleXml.Length > 0)
        {
            customXml = view.Options.StyleXml; customId = view.Options.StyleId;
            styleChoices.RemoveAll(style => style.Id == customId);
            styleChoices.Add(new StyleChoice { Id = customId, Title = "Document custom style" });
        }
        StyleSearch.Text = "";
        Styles.ItemsSource = styleChoices;
        // Leaves nothing selected when the stored style id is not in the list.
        Styles.SelectedItem = styleChoices.FirstOrDefault(style => style.Id == view.Options.StyleId);
        Languages.SelectedValue = view.Options.Locale;
        Placement.SelectedIndex = view.Options.Placement switch { "footnote" => 1, "endnote" => 2, _ => 0 };
        AutoFormat.IsChecked = view.Options.Automatic;
        SelectedReferences.Clear();
        // The draft starts as the items of the citation being edited, or empty when a new citation
        // is being inserted.
        var citation = view.Citations.FirstOrDefault(item => item.Id == view.EditingId);
        if (citation is not null) foreach (var item in citation.Items) SelectedReferences.Add(new SelectedReference(item));
        CitationDisplay.SelectedIndex = citation?.DisplayMode == "narrative" ? 1 : 0;
        Selected.SelectedIndex = SelectedReferences.Count > 0 ? 0 : -1;
        CloseOptions();
        citationDraftChanged = false;
        loadingView = false;
        RefreshPreferredStyles();
        RefreshLayoutSummary();
        RefreshDocumentReferences();
        UpdateInsertState();
        RequestPreview();
    }
    private async void Search_Changed(object sender, TextChangedEventArgs e) => await SearchAsync();
    private async void SourceScope_Changed(object sender, SelectionChangedEventArgs e) { if (IsLoaded) await SearchAsync(); }
    /// <summary>
    /// Runs a search over the scope chosen in SourceScope: index 2 is Crossref, index 1 the
    /// document's records, and anything else the local library. A 150 ms delay, cancelled by the
    /// next call, debounces typing. The generation check keeps older searches from overwriting
    /// newer results.
    /// </summary>
    private async Task SearchAsync()
    {
        if (SourceScope is null || Search is null || !IsLoaded || document is null) return;
        searchCancellation?.Cancel();
        searchCancellation?.Dispose();
        searchCancellation = new();
        var token = searchCancellation.Token;
        var generation = ++queryGeneration;
        var query = Search.Text.Trim();
        ResultsList.IsEnabled = false;
        try
        {
            await Task.Delay(150, token);
            IReadOnlyList<ReferenceRecord> found;
            if (SourceScope.SelectedIndex == 2)
            {
                ShowStatus("Searching Crossref. Your selected references are kept while results arrive.");
                found = await library.SearchOnlineAsync(query, token);
            }
            else
            {
                var candidates = (SourceScope.SelectedIndex == 1 ? DocumentRecords() : library.All).ToArray();
                // Every whitespace-separated term must occur in a record's SearchText, compared
                // ordinally after DOI normalisation, lower-casing and Unicode normalisation. An
                // empty query matches every record.
                var terms = ReferenceTools.NormalizeDoi(query).ToLowerInvariant().Normalize().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                found = await Task.Run(() => candidates
                    .Where(record => terms.All(term => record.SearchText.Contains(term, StringComparison.Ordinal)))
                    .OrderByDescending(record => query.Length > 0 && record.Value("DOI").Equals(query, StringComparison.OrdinalIgnoreCase))
                    .ThenBy(record => record.Title, StringComparer.CurrentCultureIgnoreCase)
                    .Take(100)
                    .ToList(), token);
            }
            if (generation != queryGeneration || token.IsCancellationRequested) return;
            Results.Clear();
            foreach (var record in found) Results.Add(record);
            EmptyState.Visibility = Results.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            EmptyHeading.Text = query.Length == 0 ? "Your references, ready to cite" : "No matching references";
            EmptyMessage.Text = SourceScope.SelectedIndex == 2
                ? "Enter a title or DOI to search Crossref. Online search needs a connection."
                : "Import a RIS, BibTeX or JSON library, create a reference, or try Crossref online.";
            if (Results.Count > 0) ResultsList.SelectedIndex = 0;
            if (!busy) ShowTabStatus();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            return;
        }
        catch (Exception error)
        {
            // Only the newest search may report its failure, so an error from a superseded search
            // is ignored.
            if (generation == queryGeneration)
            {
                Results.Clear();
                EmptyState.Visibility = Visibility.Visible;
                EmptyHeading.Text = "Search could not complete";
                EmptyMessage.Text = "Your selected citation sources are kept. Check the connection or try another search source.";
                ShowStatus("Search could not complete. " + error.Message, true);
            }
        }
        finally { if (generation == queryGeneration) ResultsList.IsEnabled = true; }
    }
    private void AddSelectedResult() { if (ResultsList.IsEnabled && ResultsList.SelectedItem is ReferenceRecord record) AddRecordToDraft(record); }
    /// <summary>
    /// Adds a search result to the draft as a cloned CitationItem, so later modifier edits do not
    /// change the result record. ForCitation maps the record to its form for this document, and its
    /// id decides whether the source is already in the draft.
    /// </summary>
    private void AddRecordToDraft(ReferenceRecord record)
    {
        var canonical = ReferenceTools.ForCitation(record, document!);
        if (SelectedReferences.Any(item => item.Reference.Id == canonical.Id)) return;
        if (SelectedReferences.Count == 200) { ShowStatus("Use up to 200 references in one citation group.", true); return; }
        var selection = new SelectedReference(new CitationItem { Source = ReferenceTools.Clone(canonical.Data) });
        SelectedReferences.Add(selection);
        Selected.SelectedItem = selection;
        citationDraftChanged = true;
        CloseOptions();
        Search.SelectAll(); Search.Focus();
        UpdateInsertState();
        RequestPreview();
    }
    private void Results_DoubleClick(object sender, MouseButtonEventArgs e) => AddSelectedResult();
    /// <summary>
    /// Enter adds the highlighted result. Down moves keyboard focus into the results list.
    /// </summary>
    private void Search_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.None)
        {
            AddSelectedResult();
            e.Handled = true;
        }
        else if (e.Key == Key.Down && ResultsList.Items.Count > 0)
        {
            ResultsList.Focus();
            e.Handled = true;
        }
    }
    /// <summary>
    /// Escape closes unless an operation is running. Ctrl+Enter runs the current tab's primary
    /// command. A plain Enter inside the results list adds the highlighted result.
    /// </summary>
    private async void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape && !busy) { Close(); e.Handled = true; }
        else if (e.Key == Key.Enter && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        { e.Handled = true; await ActivatePrimaryAsync(); }
        else if (e.Key == Key.Enter && ResultsList.IsKeyboardFocusWithin && Keyboard.Modifiers == ModifierKeys.None)
        {
            e.Handled = true;
            AddSelectedResult();
        }
    }
    /// <summary>
    /// Fills the modifier fields from the chosen draft item. A label that matches no list entry
    /// falls back to the first entry.
    /// </summary>
    private void Selected_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (Selected.SelectedItem is not SelectedReference selection) { CloseOptions(); return; }
        loadingModifiers = true;
        OptionsHeading.Text = selection.Reference.Title;
        OptionsHeading.ToolTip = selection.Reference.Title + "\n" + selection.Reference.Subtitle;
        Locator.Text = selection.Item.Locator;
        Prefix.Text = selection.Item.Prefix;
        Suffix.Text = selection.Item.Suffix;
        LocatorLabel.SelectedItem = LocatorLabel.Items.OfType<ComboBoxItem>().FirstOrDefault(item => item.Content!.ToString() == selection.Item.Label) ?? LocatorLabel.Items[0];
        SuppressAuthor.IsChecked = selection.Item.SuppressAuthor;
        loadingModifiers = false;
    }
    /// <summary>
    /// Writes every modifier field back into the selected item. It ignores changes raised while
    /// Selected_Changed loads values or before the controls exist. A missing label becomes "page".
    /// </summary>
    private void Modifier_Changed(object sender, RoutedEventArgs e)
    {
        if (loadingModifiers || Selected?.SelectedItem is not SelectedReference selected || Locator is null) return;
        selected.Item.Locator = Locator.Text;
        selected.Item.Label = (LocatorLabel.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "page";
        selected.Item.Prefix = Prefix.Text;
        selected.Item.Suffix = Suffix.Text;
        selected.Item.SuppressAuthor = SuppressAuthor.IsChecked == true;
        citationDraftChanged = true;
        RequestPreview();
    }
    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        if (Selected.SelectedItem is SelectedReference selection) SelectedReferences.Remove(selection);
        citationDraftChanged = true;
        UpdateInsertState();
        RequestPreview();
    }
    private void Earlier_Click(object sender, RoutedEventArgs e) => MoveSelection(-1);
    private void Later_Click(object sender, RoutedEventArgs e) => MoveSelection(1);
    /// <summary>
    /// Example: moving the first item earlier gives target -1, which is out of range, so nothing
    /// changes.
    /// </summary>
    private void MoveSelection(int offset)
    {
        var index = Selected.SelectedIndex; var target = index + offset;
        if (index >= 0 && target >= 0 && target < SelectedReferences.Count)
        {
            SelectedReferences.Move(index, target);
            Selected.SelectedIndex = target; citationDraftChanged = true;
            RequestPreview();
        }
    }
    private void Tabs_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (ReferenceEquals(e.Source, Tabs))
        {
            ResizeForTab();
            UpdateInsertState();
            if (!busy && document is not null) ShowTabStatus();
        }
    }
    /// <summary>
    /// Sets the window height for the chosen tab: 500 px for Cite and 620 px otherwise, capped at
    /// MaxHeight. It changes nothing when maximised, minimised or resized by the user. If the
    /// window would then reach below the work area, it moves up to keep an 8 px margin.
    /// </summary>
    private void ResizeForTab()
    {
        if (!IsLoaded || WindowState != WindowState.Normal || Math.Abs(Height - assignedHeight) > 1) return;
        assignedHeight = Math.Min(MaxHeight, Tabs.SelectedIndex == 0 ? 500 : 620);
        Height = assignedHeight;
        var area = SystemParameters.WorkArea;
        if (Top + Height > area.Bottom - 8)
            Top = Math.Max(area.Top + 8, area.Bottom - Height - 8);
    }
    private void ShowTabStatus() => ShowStatus(Tabs.SelectedIndex switch
    {
        1 => $"{Styles.Items.Count:N0} styles · Applies to this document.",
        2 => $"{DocumentRecords().Count} sources in this document.",
        _ => $"{Results.Count}{(Results.Count == 100 ? "+" : "")} {(Results.Count == 1 ? "result" : "results")} · Enter selects · Ctrl+Enter applies."
    });
    private void Styles_Changed(object sender, SelectionChangedEventArgs e)
    {
        UpdateInsertState();
        UpdateFavoriteButton();
        RequestPreview();
        if (NarrativeHelp is not null) NarrativeHelp.Visibility = Visibility.Collapsed;
    }
    /// <summary>
    /// A draft exists only after a user edit, and only when it holds references or edits an
    /// existing citation. Removing every source from an existing citation therefore still counts as
    /// a draft, and BuildCitations deletes that citation.
    /// </summary>
    private bool HasCitationDraft => citationDraftChanged && (SelectedReferences.Count > 0 || document?.EditingId.Length > 0 == true);
    /// <summary>
    /// Sets the primary button's caption and enabled state for the current tab. It is hidden on the
    /// References tab. On the Style tab it only needs a selected style. On the Cite tab it needs
    /// insertion to be allowed or an existing citation being edited, and it needs references or an
    /// existing citation.
    /// </summary>
    private void UpdateInsertState()
    {
        if (Insert is null || Tabs is null) return;
        var style = Tabs.SelectedIndex == 1;
        // The toolbar offers one primary command per tab. "Manage" would not add
        // a citation, so never present it as the insertion action.
        Insert.Visibility = Tabs.SelectedIndex == 2 ? Visibility.Collapsed : Visibility.Visible;
        Insert.Content = style
            ? HasCitationDraft ? document?.EditingId.Length > 0 ? "Update with this style" : "Insert with this style" : "Apply style"
            : document?.EditingId.Length > 0 ? "Update citation" : "Insert citation";
        Insert.IsEnabled = !busy && document is not null && (style
            ? Styles.SelectedItem is not null
            : (document.InsertionAllowed || document.EditingId.Length > 0)
              && (SelectedReferences.Count > 0 || document.EditingId.Length > 0));
    }
    /// <summary>
    /// Imports a reference file into the local library. Whatever the result, it then returns to
    /// library scope and searches again so new records appear.
    /// </summary>
    private async void Import_Click(object sender, RoutedEventArgs e)
    {
        var picker = new OpenFileDialog { Title = "Import a reference library", Filter = "References|*.ris;*.bib;*.json|RIS|*.ris|BibTeX|*.bib|CSL or DorteTo JSON|*.json" };
        if (picker.ShowDialog(this) != true) return;
        await RunAsync(async () =>
        {
            var result = await library.ImportAsync(picker.FileName);
            ShowStatus($"{result.Records.Count} valid references read. " +
                       (result.Warnings.Count == 0 ? "Duplicates are kept once." : string.Join(" ", result.Warnings.Take(3))), result.Warnings.Count > 0);
        });
        SourceScope.SelectedIndex = 0;
        await SearchAsync();
    }
    /// <summary>
    /// Creates a library reference and adds it to the draft only if saving succeeded. Clearing the
    /// results selection keeps Enter from adding a result as well.
    /// </summary>
    private async void NewReference_Click(object sender, RoutedEventArgs e)
    {
        var editor = new ReferenceEditor(null) { Owner = this };
        if (editor.ShowDialog() != true || editor.Result is null) return;
        var saved = false;
        await RunAsync(async () => { await library.SaveReferenceAsync(editor.Result); saved = true; });
        if (!saved) return;
        ResultsList.SelectedItem = null;
        AddRecordToDraft(editor.Result);
    }

    /// <summary>
    /// Replaces the selected draft item's source with the edited metadata across the document and
    /// draft. This counts as a draft change, so it is saved only when a citation is applied.
    /// </summary>
    private async void EditReference_Click(object sender, RoutedEventArgs e)
    {
        if (Selected.SelectedItem is not SelectedReference selected) return;
        var editor = new ReferenceEditor(selected.Reference) { Owner = this };
        if (editor.ShowDialog() != true || editor.Result is null) return;
        await RunAsync(async () =>
        {
            await ReplaceSourceAsync(selected.Reference.Id, editor.Result);
            citationDraftChanged = true;
            ShowStatus("Source metadata updated in this document draft. Apply the citation to save the changes.");
        });
    }

    /// <summary>
    /// Builds options for formatting from the document's stored options and the style-tab controls.
    /// It throws when no style is selected. The JSON round trip makes a deep copy, so changes here
    /// never alter document.Options.
    /// </summary>
    private DocumentOptions ReadOptions()
    {
        if (Styles.SelectedItem is not StyleChoice style) throw new InvalidOperationException("Select a style from the list, or upload a complete CSL file.");
        var options = document is null ? new() : JsonSerializer.Deserialize<DocumentOptions>(JsonSerializer.Serialize(document.Options))!;
        options.SchemaVersion = 2;
        options.StyleId = style.Id;
        // Custom XML is sent only for the custom style. Bundled styles are sent by id with empty
        // XML.
        options.StyleXml = style.Id == customId ? customXml : "";
        options.Locale = Languages.SelectedValue?.ToString() ?? "en-US";
        options.Placement = (Placement.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "body";
        options.Automatic = AutoFormat.IsChecked == true;
        return options;
    }
    /// <summary>
    /// Filters styles by title or id and ranks them: 0 for an exact id or title match, 1 for a
    /// title that starts with the query, 2 for everything else, then by title. Example: with the
    /// query "apa", a style whose id is "apa" ranks before one titled "APA with notes".
    /// </summary>
    private void StyleSearch_Changed(object sender, TextChangedEventArgs e)
    {
        if (Styles is null) return;
        var selectedStyle = Styles.SelectedItem as StyleChoice;
        var query = StyleSearch.Text.Trim();
        var ranked = styleChoices.Where(style => style.Title.Contains(query, StringComparison.CurrentCultureIgnoreCase)
                                                  || style.Id.Contains(query, StringComparison.OrdinalIgnoreCase))
            .OrderBy(style => style.Id.Equals(query, StringComparison.OrdinalIgnoreCase)
                           || style.Title.Equals(query, StringComparison.CurrentCultureIgnoreCase) ? 0
                              : style.Title.StartsWith(query, StringComparison.CurrentCultureIgnoreCase) ? 1 : 2)
            .ThenBy(style => style.Title, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        Styles.ItemsSource = ranked;
        var exact = query.Length == 0 ? null : ranked.FirstOrDefault(style =>
            style.Id.Equals(query, StringComparison.OrdinalIgnoreCase)
            || style.Title.Equals(query, StringComparison.CurrentCultureIgnoreCase));
        // Selection order: an exact match, then the previous selection if it is still listed, then
        // the only result, otherwise nothing.
        Styles.SelectedItem = exact ?? (selectedStyle is not null && ranked.Contains(selectedStyle) ? selectedStyle : ranked.Count == 1 ? ranked[0] : null);
        UpdateInsertState();
        if (!busy && document is not null && Tabs.SelectedIndex == 1) ShowTabStatus();
    }
    /// <summary>
    /// Loads a CSL file as the session's custom style. Files above 2,000,000 bytes are refused. DTD
    /// processing and external resolution are turned off while parsing. The style must contain a
    /// citation element, and the engine must accept it in an empty format run before it is stored.
    /// </summary>
    private async void CustomStyle_Click(object sender, RoutedEventArgs e)
    {
        var picker = new OpenFileDialog { Filter = "Citation Style Language|*.csl" };
        if (picker.ShowDialog(this) != true) return;
        await RunAsync(async () =>
        {
            if (new FileInfo(picker.FileName).Length > 2_000_000) throw new InvalidOperationException("Use a CSL style smaller than 2 MB.");
            var xml = await File.ReadAllTextAsync(picker.FileName);
            using var reader = System.Xml.XmlReader.Create(new StringReader(xml), new()
            {
                DtdProcessing = System.Xml.DtdProcessing.Prohibit, XmlResolver = null
            });
            var style = new System.Xml.XmlDocument { XmlResolver = null };
            style.Load(reader);
            var title = style.GetElementsByTagName("title")[0]?.InnerText;
            if (style.GetElementsByTagName("citation").Count == 0)
                throw new InvalidOperationException("Choose an independent CSL style with complete citation rules.");
            // The id is "custom_" followed by the first 20 characters of the lower-case
            // hexadecimal SHA-256 hash of the XML, so the same file always gives the same id.
            var id = "custom_" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(xml)))[..20].ToLowerInvariant();
            await engine.FormatAsync(Array.Empty<Citation>(), new DocumentOptions { StyleId = id, StyleXml = xml });
            customXml = xml; customId = id;
            var choice = new StyleChoice { Id = id, Title = title ?? Path.GetFileNameWithoutExtension(picker.FileName) };
            // Only one custom style is kept. Earlier uploads are removed from the list before the
            // new choice is added.
            styleChoices.RemoveAll(item => item.Id.StartsWith("custom_", StringComparison.Ordinal));
            styleChoices.Add(choice);
            // Setting ItemsSource to null first makes the list redraw, because the plain List
            // raises no change notifications.
            Styles.ItemsSource = null; Styles.ItemsSource = styleChoices; Styles.SelectedItem = choice;
            ShowStatus("Custom CSL style validated. Apply it to store the style with this document.");
        });
    }
    private async void Insert_Click(object sender, RoutedEventArgs e) => await ActivatePrimaryAsync();
    /// <summary>
    /// Cite tab: commits the draft with normal formatting. Style tab: forces formatting and
    /// includes the draft only when one exists. References tab: no primary action.
    /// </summary>
    private Task ActivatePrimaryAsync() => Tabs.SelectedIndex switch
    {
        0 => CommitAsync(editSelection: true, forceFormat: false),
        1 => CommitAsync(editSelection: HasCitationDraft, forceFormat: true),
        _ => Task.CompletedTask
    };
    /// <summary>
    /// Formats the document's citations, with or without the draft, and sends the plan to the host.
    /// On success it closes the window. It refuses a draft commit with no references unless an
    /// existing citation is being edited.
    /// </summary>
    private async Task CommitAsync(bool editSelection, bool forceFormat)
    {
        if (busy || document is null) return;
        if (editSelection && SelectedReferences.Count == 0 && document.EditingId.Length == 0)
        { ShowStatus("Select a reference to cite.", false); return; }
        await RunAsync(async () =>
        {
            ShowStatus("Formatting citations locally…");
            var options = ReadOptions();
            var citations = BuildCitations(editSelection, options);
            // The edited citation is the one being edited or the new one. An empty id means no
            // citation is being edited.
            var editId = editSelection ? document.EditingId.Length > 0 ? document.EditingId : document.NewCitationId : "";
            // With automatic formatting off and no forced format, the engine still runs, but each
            // citation's text is replaced below.
            var defer = !options.Automatic && !forceFormat;
            var plan = await engine.FormatAsync(citations, options);
            if (defer)
            {
                foreach (var rendered in plan.Citations)
                {
                    var citation = citations.Single(item => item.Id == rendered.Id);
                    // The edited citation shows its sources' chip labels in braces, joined by ";
                    // ", and every other citation keeps its last rendered text. Single throws if
                    // the plan holds an id not found among the citations.
                    rendered.Text = rendered.Id == editId ? "{" + string.Join("; ", citation.Items.Select(
                        item => new ReferenceRecord { Data = item.Source }.ChipLabel)) + "}" : citation.LastRenderedText;
                    rendered.Runs = new() { new RichRun { Text = rendered.Text } };
                }
            }
            if (host is null)
            {
                ShowStatus("Preview mode. The installed Word ribbon runs this operation in your document.");
                return;
            }
            await host.SendAsync(new HostRequest
            {
                Command = "commit", SessionId = document.SessionId, EditId = editId,
                Options = options, Citations = citations, Plan = plan, DeferFormatting = defer
            });
            committed = true;
            // The commit has already reached Word at this point, so a failure to save the recent
            // style list is ignored.
            try { await RememberStyleAsync(options.StyleId); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
            ShowStatus("Citations and bibliography updated.");
            // Cleared before Close because OnClosing cancels the close while busy is set.
            busy = false;
            Close();
        });
    }
    /// <summary>
    /// Returns a deep copy of the document's citations. When editSelection is true, the draft is
    /// applied to the edited citation, or to the new one at InsertionIndex. An existing citation
    /// whose draft is empty is removed, and a new citation with no items is never added.
    /// </summary>
    private List<Citation> BuildCitations(bool editSelection, DocumentOptions options)
    {
        var citations = JsonSerializer.Deserialize<List<Citation>>(JsonSerializer.Serialize(document!.Citations))!;
        if (!editSelection) return citations;
        var citationId = document.EditingId.Length > 0 ? document.EditingId : document.NewCitationId;
        var index = citations.FindIndex(citation => citation.Id == citationId);
        var updated = index >= 0 ? citations[index] : new Citation { Id = citationId };
        updated.SchemaVersion = 2;
        updated.DisplayMode = CitationDisplay.SelectedIndex == 1 ? "narrative" : "default";
        updated.Items = JsonSerializer.Deserialize<List<CitationItem>>(JsonSerializer.Serialize(SelectedReferences.Select(selection => selection.Item)))!;
        if (index >= 0) { if (updated.Items.Count == 0) citations.RemoveAt(index); }
        else if (updated.Items.Count > 0)
        {
            // Imported Word documents have no DorteTo XML block. Preserve the
            // manuscript body's explicit note story instead of treating an empty
            // stored options object as a choice to move that citation into a note.
            if (!(document.TargetStory == 1 && options.Placement == "body"))
            {
                // The new citation takes the host's note index. In the main story, every citation
                // at or after that index moves up by one. Example: inserting at note 3 turns
                // existing notes 3 and 4 into 4 and 5.
                updated.NoteIndex = document.NewNoteIndex;
                if (document.TargetStory == 1)
                    foreach (var later in citations.Where(citation => citation.NoteIndex >= updated.NoteIndex))
                        later.NoteIndex++;
            }
            citations.Insert(document.InsertionIndex, updated);
        }
        return citations;
    }
    /// <summary>
    /// Opens the button's context menu below the button when it is clicked with the left mouse
    /// button.
    /// </summary>
    private void OpenMenu_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button button && button.ContextMenu is { } menu)
        {
            menu.PlacementTarget = button;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            menu.IsOpen = true;
        }
    }

    /// <summary>
    /// Toggles the options panel for a draft chip. Clicking the chip whose options are already open
    /// closes them; otherwise the search area is hidden and the locator field gets focus.
    /// </summary>
    private void Chip_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: SelectedReference selection }) return;
        var isOpen = OptionsPanel.Visibility == Visibility.Visible && ReferenceEquals(Selected.SelectedItem, selection);
        Selected.SelectedItem = selection;
        if (isOpen) CloseOptions();
        else
        {
            CiteSearchHeader.Visibility = CiteSearchRow.Visibility = ResultsPanel.Visibility = Visibility.Collapsed;
            OptionsPanel.Visibility = Visibility.Visible;
            Locator.Focus();
        }
    }

    /// <summary>
    /// Removes a chip from the draft and closes the options panel once the draft is empty. Handled
    /// stops the routed click here.
    /// </summary>
    private void ChipRemove_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: SelectedReference selection })
        {
            SelectedReferences.Remove(selection);
            citationDraftChanged = true;
            if (SelectedReferences.Count == 0) CloseOptions();
            UpdateInsertState();
            RequestPreview();
            e.Handled = true;
        }
    }

    private void CloseOptions_Click(object sender, RoutedEventArgs e) => CloseOptions();
    /// <summary>
    /// Restores the search area and hides the options panel. The null check lets it run before the
    /// panel exists.
    /// </summary>
    private void CloseOptions()
    {
        if (OptionsPanel is null) return;
        OptionsPanel.Visibility = Visibility.Collapsed;
        CiteSearchHeader.Visibility = CiteSearchRow.Visibility = ResultsPanel.Visibility = Visibility.Visible;
    }
    /// <summary>
    /// Narrative display disables suppress-author. The change counts as a draft edit only when it
    /// does not come from LoadView or startup.
    /// </summary>
    private void Display_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (SuppressAuthor is null) return;
        SuppressAuthor.IsEnabled = CitationDisplay.SelectedIndex != 1;
        if (loadingView || !IsLoaded || document is null) return;
        citationDraftChanged = true;
        UpdateInsertState(); RequestPreview();
    }

    /// <summary>
    /// Asks the host to move the session's citation and closes the window, which ends the session.
    /// </summary>
    private async Task MoveAsync()
    {
        await RunAsync(async () =>
        {
            if (host is null || document is null) return;
            await host.SendAsync(new HostRequest { Command = "move", SessionId = document.SessionId });
            committed = true;
            busy = false;
            Close();
        });
    }

    /// <summary>
    /// Asks the host to export a Word document to a new path. An existing file is refused even
    /// though the dialog allows choosing one. The host's reply message is shown as status.
    /// </summary>
    private async Task ExportWordAsync()
    {
        var picker = new SaveFileDialog { Filter = "Word document|*.docx", FileName = "Manuscript-clean.docx", OverwritePrompt = true };
        if (picker.ShowDialog(this) != true) return;
        await RunAsync(async () =>
        {
            if (host is null || document is null) return;
            if (File.Exists(picker.FileName)) throw new InvalidOperationException("Choose a new filename to preserve existing documents.");
            var response = await host.SendAsync(new HostRequest
            {
                Command = "export", SessionId = document.SessionId, OutputPath = picker.FileName
            });
            ShowStatus(response.Message, false);
        });
    }
    private async void ExportWord_Click(object sender, RoutedEventArgs e) => await ExportWordAsync();
    /// <summary>
    /// Saves the document's records to the local library one after another. A failure stops the
    /// loop, and records saved before it stay saved.
    /// </summary>
    private async void SaveSources_Click(object sender, RoutedEventArgs e)
    {
        await RunAsync(async () =>
        {
            foreach (var record in DocumentRecords())
                await library.SaveReferenceAsync(record);
            ShowStatus("Document references saved to your local Word library.", false);
        });
    }
    /// <summary>
    /// Writes the document's sources directly to the chosen file as RIS without a byte-order mark.
    /// </summary>
    private async void ExportRis_Click(object sender, RoutedEventArgs e)
    {
        var picker = new SaveFileDialog { Filter = "RIS references|*.ris", FileName = "Manuscript-references.ris" };
        if (picker.ShowDialog(this) != true) return;
        await RunAsync(async () =>
        {
            await File.WriteAllTextAsync(picker.FileName, ReferenceExport.ToRis(DocumentRecords().Select(record => record.Data)), new System.Text.UTF8Encoding(false));
            ShowStatus("RIS references exported.", false);
        });
    }
    /// <summary>
    /// Same as the RIS export, but in CSL-JSON.
    /// </summary>
    private async void ExportCslJson_Click(object sender, RoutedEventArgs e)
    {
        var picker = new SaveFileDialog { Filter = "CSL-JSON references|*.json", FileName = "Manuscript-references.json" };
        if (picker.ShowDialog(this) != true) return;
        await RunAsync(async () =>
        {
            await File.WriteAllTextAsync(picker.FileName, ReferenceExport.ToCslJson(DocumentRecords().Select(record => record.Data)), new System.Text.UTF8Encoding(false));
            ShowStatus("CSL-JSON references exported with complete source metadata.", false);
        });
    }
    private void Cancel_Click(object sender, RoutedEventArgs e) { if (!busy) Close(); }
    private void Attribution_Navigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        Process.Start(new ProcessStartInfo("https://citationstyles.org/") { UseShellExecute = true });
        e.Handled = true;
    }
    /// <summary>
    /// Refuses to close while busy. Otherwise, if no final command was sent, it sends cancel.
    /// committed is set before the await so the request goes out once. The window keeps closing
    /// while the request runs, and any failure is ignored.
    /// </summary>
    private async void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (busy) { e.Cancel = true; return; }
        if (committed || host is null || document is null) return;
        // Closing the window must behave like Cancel even when the user did not
        // press Escape.
        committed = true;
        try { await host.SendAsync(new HostRequest { Command = "cancel", SessionId = document.SessionId }); }
        catch (Exception) { }
    }
    /// <summary>
    /// Runs one user operation at a time. A call that arrives while busy is dropped without
    /// running. Tabs and the primary button are disabled during the operation, and any exception
    /// becomes an error status and may open the narrative help.
    /// </summary>
    private async Task RunAsync(Func<Task> operation)
    {
        if (busy) return;
        busy = true; UpdateInsertState(); Tabs.IsEnabled = false;
        try { await operation(); }
        catch (Exception error) { ShowStatus(error.Message, true); ShowNarrativeHelp(error.Message); }
        finally { busy = false; Tabs.IsEnabled = true; UpdateInsertState(); }
    }
    /// <summary>
    /// Shows a message in the status bar. Error messages use the error brush resources and all
    /// others the muted ones, which must exist in the window resources.
    /// </summary>
    private void ShowStatus(string message, bool error = false)
    {
        Status.Text = message;
        Status.Foreground = (System.Windows.Media.Brush)FindResource(error ? "ErrorInk" : "Muted");
        StatusBorder.Background = (System.Windows.Media.Brush)FindResource(error ? "ErrorSurface" : "Canvas");
    }
    /// <summary>
    /// An entry in the quick-style box. Label carries the star or "Recent" prefix built in
    /// RefreshPreferredStyles.
    /// </summary>
    private sealed record PreferredStyle(StyleChoice Style, string Label);
    /// <summary>
    /// An entry in the language box. Its label is the culture display name followed by the locale
    /// code, and Code is the value matched against Options.Locale.
    /// </summary>
    private sealed record LanguageChoice(string Code) { public string Label => System.Globalization.CultureInfo.GetCultureInfo(Code).DisplayName + " · " + Code; }
}
