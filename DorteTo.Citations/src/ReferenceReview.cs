/*
 * Defines two data types: a reference issue that displays as its title and message joined by a
 * middle dot, and a field difference with a selection flag and before and after values.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using DorteTo.Citations;

namespace DorteTo.Word.Companion;

internal sealed record ReferenceIssue(string Id, string Title, string Message)
{
    public override string ToString() => Title + " · " + Message;
}

internal sealed class MetadataDifference
{
    public bool Selected { get; set; }
    public string Key { get; init; } = "";
    public string Label { get; init; } = "";
    public string Before { get; init; } = "";
    public string After { get; init; } = "";
}
