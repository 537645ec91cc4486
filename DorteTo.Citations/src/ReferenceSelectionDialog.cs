/*
 * A WPF dialog that lets the user pick references from one of several scopes, filter them by text
 * and tick the ones to keep. The constructor builds the controls and ends by choosing a scope,
 * which runs LoadScope to rebuild the choices. Each choice reports its checkbox changes so a
 * running count stays current without recounting. Apply copies the ticked records' data into
 * Result and closes the dialog, and Format reports the chosen export format.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace DorteTo.Word.Companion;

internal sealed class ReferenceSelectionDialog : Window
{
    private readonly ComboBox scope;
    private readonly ComboBox format = new();
    private readonly ListBox list;
    private readonly TextBox filter;
    private readonly TextBlock count = new();
    private readonly TextBlock explanation;
    private readonly TextBlock validation;
    /// <summary>
    /// The order of entries matches the scope combo box, so its SelectedIndex indexes straight into
    /// this list.
    /// </summary>
    private readonly List<(string Name, IReadOnlyList<ReferenceRecord> Records)> scopes = [];
    private List<Choice> choices = [];
    /// <summary>
    /// This count is kept up to date by adding or subtracting one on each checkbox change.
    /// </summary>
    private int includedCount;
    /// <summary>
    /// This flag is set during a bulk change so the count label is redrawn once at the end rather
    /// than once per item.
    /// </summary>
    private bool changingAll;
    public List<Dictionary<string, object?>> Result { get; private set; } = [];
    /// <summary>
    /// Any index other than 1 or 2 gives "ris". In reading-list mode the default combo box is never
    /// shown and keeps index -1, so the result is "ris".
    /// </summary>
    public string Format => format.SelectedIndex switch { 1 => "json", 2 => "bib", _ => "ris" };

    public ReferenceSelectionDialog(IReadOnlyList<ReferenceRecord> document, IReadOnlyList<ReferenceRecord> selected,
        IReadOnlyList<ReferenceRecord> local, bool readingList = false)
    {
        Title = readingList ? "Create bibliography · DorteTo" : "Export references · DorteTo";
        DialogLayout.Create(this, readingList ? "Create a bibliography" : "Export references",
            readingList
                ? "Choose sources for a new Word document. Its bibliography stays editable with DorteTo."
                : "Choose which references to export. Nothing in your document or library is changed.",
            out var content, out validation, Apply, readingList ? "Create in Word" : "Continue…");
        Width = 700;
        // Keep the references list visibly scrollable on shorter displays.
        Height = Math.Min(680, MaxHeight);
        scopes.Add(("This document", document));
        // The selected scope is added only when it has records, so the local library is always the
        // last entry but its index can be 1 or 2.
        if (selected.Count > 0) scopes.Add(("Selected document references", selected));
        scopes.Add(("Local Word library", local));
        DialogLayout.Label(content, "References from");
        scope = new ComboBox { ItemsSource = scopes.Select(item => item.Name).ToList() };
        scope.SelectionChanged += (_, _) => LoadScope();
        content.Children.Add(scope);
        explanation = new TextBlock { Margin = new Thickness(0, 5, 0, 5), FontSize = 12 };
        content.Children.Add(explanation);
        if (!readingList)
        {
            DialogLayout.Label(content, "File format");
            format = new ComboBox { ItemsSource = new[] { "RIS (.ris) · compatible with EndNote", "CSL-JSON (.json) · complete source metadata", "BibTeX (.bib) · LaTeX and reference tools" }, SelectedIndex = 0 };
            content.Children.Add(format);
            content.Children.Add(new TextBlock { Text = "Reference metadata only. For complete structured metadata, choose CSL-JSON.", FontSize = 12, Margin = new Thickness(0, 5, 0, 0) });
        }
        DialogLayout.Label(content, "Choose references");
        filter = new TextBox { ToolTip = "Filter references by title, author or year" };
        filter.TextChanged += (_, _) => Filter();
        content.Children.Add(filter);
        var commands = new DockPanel { Margin = new Thickness(0, 6, 0, 6) };
        var include = new Button { Content = "Select all", Padding = new Thickness(8, 4, 8, 4), ToolTip = "Includes all references in this scope, including references hidden by the filter" };
        var exclude = new Button { Content = "Clear all", Padding = new Thickness(8, 4, 8, 4), Margin = new Thickness(6, 0, 12, 0), ToolTip = "Clears every reference in this scope" };
        include.Click += (_, _) => IncludeAll(true);
        exclude.Click += (_, _) => IncludeAll(false);
        commands.Children.Add(include);
        commands.Children.Add(exclude);
        commands.Children.Add(count);
        content.Children.Add(commands);
        list = new ListBox { Height = 165 };
        // Long titles wrap instead of widening the list. Recycling virtualization keeps large
        // libraries responsive.
        list.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled);
        list.SetValue(VirtualizingPanel.IsVirtualizingProperty, true);
        list.SetValue(VirtualizingPanel.VirtualizationModeProperty, VirtualizationMode.Recycling);
        var checkBox = new FrameworkElementFactory(typeof(CheckBox));
        checkBox.SetBinding(ContentControl.ContentProperty, new Binding(nameof(Choice.Title)));
        checkBox.SetBinding(ToolTipProperty, new Binding(nameof(Choice.Title)));
        // A two-way binding that updates on every change writes each tick to Choice.Included at
        // once. This fires the count handler.
        checkBox.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, new Binding(nameof(Choice.Included)) { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
        checkBox.SetValue(MarginProperty, new Thickness(2));
        list.ItemTemplate = new DataTemplate { VisualTree = checkBox };
        content.Children.Add(list);
        // Setting the index raises SelectionChanged and so LoadScope, which is why this comes
        // after every control exists. With no selection and an empty document, the local library
        // is chosen.
        scope.SelectedIndex = selected.Count > 0 ? 1 : document.Count > 0 ? 0 : scopes.Count - 1;
    }

    private void LoadScope()
    {
        if (scope.SelectedIndex < 0) return;
        // Records sharing an Id collapse to the first one, so five records with two shared Ids
        // give three choices.
        choices = scopes[scope.SelectedIndex].Records.GroupBy(record => record.Id).Select(group =>
            new Choice(group.First())).ToList();
        // Every new choice starts ticked, so the count starts at the total.
        includedCount = choices.Count;
        foreach (var item in choices) item.PropertyChanged += (_, _) => { includedCount += item.Included ? 1 : -1; if (!changingAll) UpdateCount(); };
        explanation.Text = scopes[scope.SelectedIndex].Name == "Local Word library"
            ? "All references available to this Word plugin locally. Online-only account libraries and attachments are not included."
            : "The source metadata stored in this document is used for document references.";
        // If the filter already held an empty string, no TextChanged event fires, so Filter is
        // also called directly.
        filter.Text = "";
        Filter();
        UpdateCount();
    }

    private void Filter()
    {
        var query = filter.Text.Trim();
        // An empty query shows every choice. Otherwise this is a case-insensitive substring match
        // on SearchText.
        list.ItemsSource = choices.Where(item => query.Length == 0 ||
            item.SearchText.Contains(query, StringComparison.CurrentCultureIgnoreCase)).ToList();
    }

    private void IncludeAll(bool included)
    {
        changingAll = true;
        try
        {
            // This covers every choice in the scope, including those hidden by the filter. Each
            // real change still adjusts the count through its handler.
            foreach (var item in choices) item.Included = included;
        }
        finally
        {
            changingAll = false;
            UpdateCount();
        }
    }

    private void UpdateCount() => count.Text = includedCount + " of " + choices.Count + " included";

    private void Apply()
    {
        // Only ticked records are kept, in scope order, and each keeps a cloned copy of its data.
        Result = choices.Where(item => item.Included).Select(item => ReferenceTools.Clone(item.Record.Data)).ToList();
        // With nothing ticked, the dialog stays open and shows the message.
        if (Result.Count == 0) { validation.Text = "Choose at least one reference."; return; }
        DialogResult = true;
    }

    private sealed class Choice(ReferenceRecord record) : System.ComponentModel.INotifyPropertyChanged
    {
        private bool included = true;
        public ReferenceRecord Record { get; } = record;
        public string Title => Record.Title;
        public string SearchText { get; } = record.SearchText;
        public bool Included
        {
            get => included;
            set
            {
                // Ignoring unchanged values keeps the event from firing, so the running count
                // cannot drift.
                if (included == value) return;
                included = value;
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Included)));
            }
        }
        public override string ToString() => Title;
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    }
}
