/*
 * Builds the shared frame of the companion's dialogs into a given window. Create fills the window
 * with a DockPanel, hands back the empty body panel and the validation text through out
 * parameters, and returns the apply button, which calls the given action on each click. Label adds
 * a field caption to a panel.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DorteTo.Word.Companion;

/// <summary>
/// The dialogs' common layout: a header with the heading and a muted description, a footer with
/// the validation text, Cancel and the primary apply button, and a scrolling body between them.
/// </summary>
internal static class DialogLayout
{
    public static Button Create(Window window, string heading, string description, out StackPanel body, out TextBlock validation, Action apply, string applyLabel)
    {
        // The window's Style is set here because an implicit style keyed on typeof(Window) does
        // not reach a class derived from Window.
        window.Style = (Style)window.FindResource(typeof(Window));
        window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Keeps the dialog 24 units inside the work area, but never below MinHeight; a 1040-high
        // work area gives 1016.
        window.MaxHeight = Math.Max(window.MinHeight, SystemParameters.WorkArea.Height - 24);
        var panel = new DockPanel { Margin = new Thickness(20) };
        var header = new StackPanel { Margin = new Thickness(0, 0, 0, 18) };
        header.Children.Add(new TextBlock { Text = heading, FontSize = 18, FontWeight = FontWeights.SemiBold });
        header.Children.Add(new TextBlock
        {
            Text = description,
            TextWrapping = TextWrapping.Wrap,
            Foreground = (Brush)window.FindResource("Muted"),
            Margin = new Thickness(0, 6, 0, 0)
        });
        DockPanel.SetDock(header, Dock.Top);
        panel.Children.Add(header);

        var footer = new StackPanel { Margin = new Thickness(0, 14, 0, 0) };
        validation = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = (Brush)window.FindResource("ErrorInk") };
        footer.Children.Add(validation);
        var buttons = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right, Orientation = Orientation.Horizontal };
        var cancel = new Button { Content = "Cancel", IsCancel = true, Margin = new Thickness(0, 8, 8, 0) };
        var applyButton = new Button { Content = applyLabel, IsDefault = true, Style = (Style)window.FindResource("Primary"), Margin = new Thickness(0, 8, 0, 0) };
        // The click only calls apply; closing the window and filling the validation text are left
        // to that action.
        applyButton.Click += (_, _) => apply();
        buttons.Children.Add(cancel);
        buttons.Children.Add(applyButton);
        footer.Children.Add(buttons);
        DockPanel.SetDock(footer, Dock.Bottom);
        panel.Children.Add(footer);

        body = new StackPanel();
        // Added last because a DockPanel fills its last child, so the scrolling body takes the
        // space between header and footer.
        panel.Children.Add(new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        window.Content = panel;
        return applyButton;
    }

    public static void Label(Panel panel, string text) =>
        panel.Children.Add(new TextBlock { Text = text, Margin = new Thickness(0, 12, 0, 5), FontSize = 12 });
}
