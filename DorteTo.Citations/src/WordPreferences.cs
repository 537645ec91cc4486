/*
 * Preferences stored as JSON: optional document defaults plus favorite and recent ids.
 */
using DorteTo.Word;

namespace DorteTo.Word.Companion;

internal sealed class WordPreferences
{
    public DocumentOptions? Defaults { get; set; }
    public List<string> Favorites { get; set; } = new();
    public List<string> Recent { get; set; } = new();
}
