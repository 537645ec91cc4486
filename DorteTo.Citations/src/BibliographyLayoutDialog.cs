/*
 * Builds a labelled text box for each layout value, filled from the given layout, and hands Apply
 * to DialogLayout.Create with the "Use formatting" label. Apply checks the boxes in a fixed order
 * and stops at the first failure, showing its message in the validation text while Result stays
 * unset. When every check passes, it builds a new layout from the trimmed and parsed values and
 * sets DialogResult to true.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace DorteTo.Word.Companion;

/// <summary>
/// Edits the bibliography's heading, font, spacing and indentation. An empty box keeps the
/// style's own value (0 for font size and line spacing, -1 for space after and hanging indent).
/// Result is set only when every value passes the add-in's checks.
/// </summary>
internal sealed class BibliographyLayoutDialog : Window
{
    private readonly TextBox heading, fontName, fontSize, lineSpacing, spaceAfter, hangingIndent;
    private readonly TextBlock validation;

    public BibliographyLayout? Result { get; private set; }

    public BibliographyLayoutDialog(BibliographyLayout layout)
    {
        Title = "Bibliography formatting · DorteTo";
        DialogLayout.Create(this, "Bibliography formatting", "Leave a box empty to keep the citation style's own value.",
            out var body, out validation, Apply, "Use formatting");
        Width = 460;
        Height = 600;
        heading = Field(body, "Heading", layout.Heading);
        fontName = Field(body, "Font", layout.FontName);
        // A stored sentinel shows as an empty box, the reverse of Read's empty value. A space
        // after of 0 is a real value and shows "0", so -1 serves as its sentinel.
        fontSize = Field(body, "Font size · pt", layout.FontSize > 0 ? Text(layout.FontSize) : "");
        lineSpacing = Field(body, "Line spacing · 1 to 3 lines", layout.LineSpacing > 0 ? Text(layout.LineSpacing) : "");
        spaceAfter = Field(body, "Space after each entry · pt", layout.SpaceAfter >= 0 ? Text(layout.SpaceAfter) : "");
        hangingIndent = Field(body, "Hanging indent · pt", layout.HangingIndent >= 0 ? Text(layout.HangingIndent) : "");
    }

    /// <summary>
    /// Uses the current culture, as Read does, so a shown value parses back: 1.5 appears as "1,5"
    /// under a comma-decimal culture.
    /// </summary>
    private static string Text(double value) => value.ToString(CultureInfo.CurrentCulture);

    private static TextBox Field(Panel body, string label, string value)
    {
        DialogLayout.Label(body, label);
        var box = new TextBox { Text = value };
        body.Children.Add(box);
        return box;
    }

    private void Apply()
    {
        var text = heading.Text.Trim();
        var font = fontName.Text.Trim();
        // Refusing control characters keeps pasted line breaks out of the heading.
        if (text.Length > 200 || text.Any(char.IsControl)) { validation.Text = "Use a single-line heading of up to 200 characters."; return; }
        if (font.Length > 100 || font.Any(char.IsControl)) { validation.Text = "Use a font name of up to 100 characters."; return; }
        if (!Read(fontSize, 0, 6, 144, out var size)) { validation.Text = "Enter a font size from 6 to 144 pt, or leave it empty."; return; }
        if (!Read(lineSpacing, 0, 1, 3, out var spacing)) { validation.Text = "Enter a line spacing from 1 to 3, or leave it empty."; return; }
        if (!Read(spaceAfter, -1, 0, 144, out var after)) { validation.Text = "Enter the space after each entry from 0 to 144 pt, or leave it empty."; return; }
        if (!Read(hangingIndent, -1, 0, 144, out var indent)) { validation.Text = "Enter a hanging indent from 0 to 144 pt, or leave it empty."; return; }
        // An empty heading or font passes through as an empty string.
        Result = new BibliographyLayout { Heading = text, FontName = font, FontSize = size, LineSpacing = spacing, SpaceAfter = after, HangingIndent = indent };
        DialogResult = true;
    }

    /// <summary>
    /// An empty box gives the style's own value; otherwise the number must lie within the bounds,
    /// which also refuses NaN and infinity.
    /// </summary>
    private static bool Read(TextBox box, double empty, double minimum, double maximum, out double value)
    {
        // Set first so an empty box returns the sentinel, for example -1 for space after.
        value = empty;
        var text = box.Text.Trim();
        // With bounds 1 to 3, "2.5" is accepted, while "0.5" fails and "" gives 0.
        return text.Length == 0 || double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value) && value >= minimum && value <= maximum;
    }
}
