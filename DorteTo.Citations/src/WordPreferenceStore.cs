/*
 * Persists WordPreferences as JSON in one file, by default under the local application data
 * folder. Load reads the file and repairs what it finds: ids are deduplicated and capped, stored
 * bibliography sources are dropped and incomplete defaults are discarded. Any read or parse
 * failure gives empty preferences. UpdateAsync runs a read-modify-write while holding an exclusive
 * lock file, writes to a temporary file and moves it into place, and copies an unparseable
 * existing file aside before replacing it.
 */
using DorteTo.Word;
using System.IO;
using System.Text.Json;

namespace DorteTo.Word.Companion;

internal sealed class WordPreferenceStore
{
    private readonly string path;

    public WordPreferenceStore(string? path = null) => this.path = path ?? Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData), "DorteTo", "Word", "preferences-v2.json");

    public WordPreferences Load()
    {
        try
        {
            // A missing file and a JSON null both give fresh preferences.
            var state = !File.Exists(path) ? new WordPreferences() : JsonSerializer.Deserialize<WordPreferences>(File.ReadAllText(path)) ?? new WordPreferences();
            // Blank and duplicate ids are dropped before capping at 30 favorites and 5 recent,
            // keeping first occurrences.
            state.Favorites = (state.Favorites ?? new()).Where(id => !string.IsNullOrWhiteSpace(id)).Distinct().Take(30).ToList();
            state.Recent = (state.Recent ?? new()).Where(id => !string.IsNullOrWhiteSpace(id)).Distinct().Take(5).ToList();
            if (state.Defaults != null)
            {
                state.Defaults.Layout ??= new();
                state.Defaults.BibliographySources = new();
                // Defaults missing a style id, locale, style XML, heading or font name are
                // discarded entirely.
                if (string.IsNullOrEmpty(state.Defaults.StyleId) || state.Defaults.Locale == null || state.Defaults.StyleXml == null || state.Defaults.Layout.Heading == null || state.Defaults.Layout.FontName == null) state.Defaults = null;
            }
            return state;
        }
        catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException) { return new WordPreferences(); }
    }

    public async Task<WordPreferences> UpdateAsync(Action<WordPreferences> change)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        FileStream? fileLock = null;
        try
        {
            for (var attempt = 0; ; attempt++)
            {
                // FileShare.None makes the lock exclusive; a held lock is retried 40 times at 50
                // ms (about two seconds), and the 41st failure propagates.
                try { fileLock = new FileStream(path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); break; }
                catch (IOException) when (attempt < 40) { await Task.Delay(50); }
            }

            var state = Load();
            change(state);
            // The caps are applied again because the change callback may have added entries.
            state.Favorites = state.Favorites.Distinct().Take(30).ToList();
            state.Recent = state.Recent.Distinct().Take(5).ToList();
            if (state.Defaults != null) state.Defaults.BibliographySources = new();
            var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(state));
                if (File.Exists(path))
                {
                    // An existing file that is not valid JSON is copied aside under a unique
                    // ".invalid-" name before it is overwritten.
                    try { using var _ = JsonDocument.Parse(await File.ReadAllTextAsync(path)); }
                    catch (JsonException) { File.Copy(path, path + ".invalid-" + Guid.NewGuid().ToString("N")); }
                }
                // The target is replaced only after the full content is written; if writing or
                // moving fails, the finally block deletes the temporary file.
                File.Move(temporary, path, overwrite: true);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
            return state;
        }
        finally { fileLock?.Dispose(); }
    }

    /// <summary>
    /// Deep copy by JSON round-trip, stamped as schema version 2 and holding no bibliography
    /// sources.
    /// </summary>
    public static DocumentOptions CopyDefaults(DocumentOptions source)
    {
        var copy = JsonSerializer.Deserialize<DocumentOptions>(JsonSerializer.Serialize(source))!;
        copy.SchemaVersion = 2;
        copy.BibliographySources = new();
        return copy;
    }
}
