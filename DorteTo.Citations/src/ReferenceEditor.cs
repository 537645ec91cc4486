/*
 * Edits one reference's CSL-style data in a modal WPF dialog. The constructor builds a header, a
 * footer with the validation line and buttons, and a scrolling form whose text boxes are kept in
 * the fields map by data key, pre-filled from the given record or blank for a new one. Save_Click
 * rebuilds the data from a copy of the original dictionary, so keys the form does not show
 * survive. Only a successful save sets Result and DialogResult; a failed check writes a message to
 * the validation line and keeps the dialog open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DorteTo.Word.Companion;

public sealed class ReferenceEditor : Window
{
    /// <summary>
    /// Text boxes keyed by the data key they write back to; Save_Click reads every entry except
    /// author and year as a plain string field.
    /// </summary>
    private readonly Dictionary<string, TextBox> fields = new();
    private readonly ComboBox type = new();
    private readonly TextBlock validation = new();
    /// <summary>
    /// Snapshot of the record's data at open time; a null reference starts from an empty map, and
    /// Save_Click copies it so unshown keys carry over.
    /// </summary>
    private readonly Dictionary<string, object?> original;
    /// <summary>
    /// Year and author text as first shown; Save_Click compares against them so an untouched box
    /// keeps the stored issued date or author list, including details the text form drops such as
    /// particles, suffixes and month or day.
    /// </summary>
    private readonly string originalYear;
    private readonly string originalAuthorText;

    /// <summary>
    /// Stays null until a save passes every check.
    /// </summary>
    public ReferenceRecord Result { get; private set; } = null!;

    public ReferenceEditor(ReferenceRecord? reference)
    {
        Title = reference is null ? "New reference · DorteTo" : "Edit document reference · DorteTo";
        Style = (Style)FindResource(typeof(Window));
        validation.Foreground = (Brush)FindResource("ErrorInk");
        Width = 650;
        Height = 730;
        MinWidth = 500;
        MinHeight = 500;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        original = reference is null
            ? []
            : new Dictionary<string, object?>(reference.Data);
        originalYear = reference?.Year ?? "";

        var panel = new DockPanel { Margin = new Thickness(20) };
        var header = new StackPanel { Margin = new Thickness(0, 0, 0, 18) };
        header.Children.Add(new TextBlock
        {
            Text = reference is null ? "Add a source" : "Edit reference metadata",
            FontSize = 18,
            FontWeight = FontWeights.SemiBold
        });
        header.Children.Add(new TextBlock
        {
            Text = reference is null
                ? "Save a source to your local Word library."
                : "These changes apply to this source throughout the document draft.",
            Foreground = (Brush)FindResource("Muted"),
            Margin = new Thickness(0, 6, 0, 0)
        });
        DockPanel.SetDock(header, Dock.Top);
        panel.Children.Add(header);

        var footer = new StackPanel { Margin = new Thickness(0, 14, 0, 0) };
        footer.Children.Add(validation);
        var buttons = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right, Orientation = Orientation.Horizontal };
        var cancel = new Button { Content = "Cancel", IsCancel = true, Margin = new Thickness(0, 8, 8, 0) };
        var save = new Button { Content = "Save reference", IsDefault = true, Style = (Style)FindResource("Primary"), Margin = new Thickness(0, 8, 0, 0) };
        save.Click += Save_Click;
        buttons.Children.Add(cancel);
        buttons.Children.Add(save);
        footer.Children.Add(buttons);
        DockPanel.SetDock(footer, Dock.Bottom);
        panel.Children.Add(footer);

        var form = new StackPanel();
        form.Children.Add(new TextBlock { Text = "Reference type", Margin = new Thickness(0, 0, 0, 5) });
        var types = new List<string>
        {
            "article-journal", "book", "chapter", "paper-conference", "thesis", "webpage", "report", "dataset"
        };
        // A type outside the fixed list is appended so an existing record keeps its type when the
        // user leaves the selector alone.
        var existingType = reference?.Value("type") ?? "article-journal";
        if (existingType.Length > 0 && !types.Contains(existingType))
        {
            types.Add(existingType);
        }
        type.ItemsSource = types;
        type.SelectedItem = reference?.Value("type") ?? "article-journal";
        // An empty type from the record was not added above, so it matches no item and the
        // selection falls back to the first entry.
        if (type.SelectedItem is null)
        {
            type.SelectedIndex = 0;
        }
        form.Children.Add(type);

        AddField(form, "title", "Title *", reference?.Title ?? "");
        var authorText = "";
        // Serializing Data to JSON reads the author list whatever object types it holds; each
        // entry becomes one line, "{name}" for a literal and "Family, Given" otherwise, e.g.
        // family Curie and given Marie give "Curie, Marie".
        if (reference is not null &&
            JsonSerializer.SerializeToElement(reference.Data).TryGetProperty("author", out var existingAuthors))
        {
            authorText = string.Join(Environment.NewLine, existingAuthors.EnumerateArray().Select(author =>
                author.TryGetProperty("literal", out var literal) ?
                    "{" + literal.ToString() + "}" :
                    (author.TryGetProperty("family", out var family) ? family.ToString() : "") +
                    ", " +
                    (author.TryGetProperty("given", out var given) ? given.ToString() : "")));
        }
        originalAuthorText = authorText;
        AddField(form, "author", "Authors · one per line, Family, Given · organizations in {braces}", authorText, true);
        // An n.d. year shows as an empty box; left empty, Save_Click keeps the stored issued value
        // because originalYear is still n.d.
        AddField(form, "year", "Year", reference?.Year == "n.d." ? "" : reference?.Year ?? "");
        foreach (var (key, label) in new[]
        {
            ("container-title", "Journal or book title"), ("publisher", "Publisher"), ("volume", "Volume"),
            ("issue", "Issue"), ("page", "Pages"), ("DOI", "DOI"), ("URL", "URL")
        })
        {
            AddField(form, key, label, reference?.Value(key) ?? "");
        }
        panel.Children.Add(new ScrollViewer { Content = form, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = panel;
        Loaded += (_, _) => fields["title"].Focus();
    }

    /// <summary>
    /// Adds a label and a text box and registers the box under key; a repeated key would replace
    /// the earlier box in the map. Multiline boxes accept Enter and are taller; the title allows
    /// 4000 characters, other fields 2000.
    /// </summary>
    private void AddField(Panel panel, string key, string label, string value, bool multiline = false)
    {
        panel.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 12, 0, 5), FontSize = 12 });
        var box = new TextBox
        {
            Text = value,
            AcceptsReturn = multiline,
            MinHeight = multiline ? 65 : 31,
            MaxLength = key == "title" ? 4000 : 2000
        };
        fields[key] = box;
        panel.Children.Add(box);
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // A blank title stops the save before any data is built.
        if (fields["title"].Text.Trim().Length == 0)
        {
            validation.Text = "Enter a title for this reference.";
            return;
        }

        // The existing id is kept; a new record gets "ref_" plus the 32 hex digits of a fresh
        // GUID.
        var data = new Dictionary<string, object?>(original)
        {
            ["id"] = original.GetValueOrDefault("id") ?? "ref_" + Guid.NewGuid().ToString("N")
        };
        // The constructor's fallback to index 0 ensures an item is selected here.
        data["type"] = type.SelectedItem!.ToString()!;
        foreach (var field in fields.Where(field => field.Key != "author" && field.Key != "year"))
        {
            // Clearing a box removes its key from the data rather than storing an empty string.
            if (field.Value.Text.Trim().Length > 0)
                data[field.Key] = field.Value.Text.Trim();
            else
                data.Remove(field.Key);
        }

        var authors = new List<Dictionary<string, string>>();
        // Splitting on both CR and LF with empty entries removed handles CRLF line ends and blank
        // lines.
        foreach (var raw in fields["author"].Text.Split(['\r', '\n'], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            // A braced line becomes a literal name with the braces stripped, e.g. "{World Health
            // Organization}".
            if (raw.StartsWith('{') && raw.EndsWith('}'))
            {
                authors.Add(new Dictionary<string, string> { ["literal"] = raw[1..^1] });
                continue;
            }
            // Only the first comma splits, so "Smith, John, Jr." gives family "Smith" and given
            // "John, Jr."; a line without a comma aborts the save.
            var parts = raw.Split(',', 2);
            if (parts.Length == 1)
            {
                validation.Text = "Enter each author as Family, Given, or wrap an organization in braces.";
                return;
            }
            authors.Add(new() { ["family"] = parts[0].Trim(), ["given"] = parts[1].Trim() });
        }
        // Parsing above still validates every line, but the list only replaces the stored authors
        // when the text was edited.
        if (fields["author"].Text != originalAuthorText)
        {
            data["author"] = authors;
        }

        var year = fields["year"].Text.Trim();
        if (year.Length > 0)
        {
            // "2021" passes and, if changed, becomes date-parts [[2021]]; "21a" or "0" shows the
            // range message.
            if (!int.TryParse(year, out var y) || y is < 1 or > 9999)
            {
                validation.Text = "Enter a year between 1 and 9999.";
                return;
            }
            if (year != originalYear)
            {
                data["issued"] = new Dictionary<string, object?> { ["date-parts"] = new[] { new[] { y } } };
            }
        }
        else if (originalYear != "n.d.")
        {
            // An emptied year drops issued, except when the year was n.d. and so was shown empty
            // from the start.
            data.Remove("issued");
        }

        // Setting DialogResult closes the dialog and reports success to the caller.
        Result = new ReferenceRecord { Data = data, Origin = "Local library" };
        DialogResult = true;
    }
}
