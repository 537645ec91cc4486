/*
 * Tests that WordPreferenceStore keeps favorites, recent styles and default document options
 * across store instances. Each change goes through UpdateAsync and is read back with a new store's
 * Load, so every assertion sees what was written to disk. Most tests use their own file path,
 * while the first uses the default location set up by TestFolders. They cover list limits and
 * cleanup, rejection of incomplete defaults, and recovery from an unreadable file.
 */
using DorteTo.Word;
using DorteTo.Word.Companion;
using Xunit;

namespace DorteTo.Citations.Tests;

public class WordPreferenceStoreTests
{
    /// <summary>A preferences file of the test's own, beside the one the window uses.</summary>
    private static string OwnFile(string name)
    {
        var folder = Path.Combine(TestFolders.Root, "preferences-" + name);
        Directory.CreateDirectory(folder);
        return Path.Combine(folder, "preferences.json");
    }

    [Fact]
    public async Task FavoritesRecentStylesAndDefaultsAreKeptForTheNextWindow()
    {
        // The parameterless store uses the default preferences location, which TestFolders has
        // already pointed at a temporary folder.
        var store = new WordPreferenceStore();
        // As Favorite_Click toggles a favorite, and RememberStyleAsync puts the last style first.
        await store.UpdateAsync(state => { if (!state.Favorites.Remove("apa")) state.Favorites.Add("apa"); });
        // Inserting "vancouver" and then "apa" at the front leaves Recent as [apa, vancouver].
        foreach (var id in new[] { "vancouver", "apa" })
            await store.UpdateAsync(state => { state.Recent.Remove(id); state.Recent.Insert(0, id); });
        // As Default_Click saves the current settings once the engine has formatted with them.
        var options = WordPreferenceStore.CopyDefaults(new DocumentOptions
        {
            SchemaVersion = 1, StyleId = "vancouver", Locale = "de-DE",
            BibliographySources = { new() { ["id"] = "doc1", ["type"] = "book", ["title"] = "Document only" } }
        });
        // The engine formats with the options before they are saved, in the same order the window
        // uses.
        using (var engine = new EngineClient()) await engine.FormatAsync(Array.Empty<Citation>(), options);
        await store.UpdateAsync(state => state.Defaults = options);

        var loaded = new WordPreferenceStore().Load();
        Assert.Equal(new[] { "apa" }, loaded.Favorites);
        Assert.Equal(new[] { "apa", "vancouver" }, loaded.Recent);
        // The bibliography-only source is gone because CopyDefaults does not carry document
        // sources into the defaults.
        Assert.Equal(("vancouver", "de-DE", 0), (loaded.Defaults!.StyleId, loaded.Defaults.Locale, loaded.Defaults.BibliographySources.Count));

        // A new document starts from its own copy of the defaults.
        var document = WordPreferenceStore.CopyDefaults(loaded.Defaults);
        document.Layout.Heading = "References";
        // The copy reports schema version 2 although version 1 went in. Changing its heading
        // leaves the loaded defaults' empty heading untouched, so the layout is not shared.
        Assert.Equal((2, ""), (document.SchemaVersion, loaded.Defaults.Layout.Heading));
    }

    [Fact]
    public async Task AtMost30FavoritesAnd5RecentStylesAreKeptOnceEach()
    {
        var path = OwnFile("limits");
        var styles = Enumerable.Range(1, 35).Select(n => "style" + n).ToList();
        // The duplicate "style1" is dropped, so Favorites keeps the first 30 distinct styles, and
        // Recent keeps the first 5.
        var updated = await new WordPreferenceStore(path).UpdateAsync(state => { state.Favorites.AddRange(styles.Prepend("style1")); state.Recent.AddRange(styles); });
        Assert.Equal(styles.Take(30), updated.Favorites);
        Assert.Equal(styles.Take(5), updated.Recent);

        // Loading drops empty, whitespace-only, null and repeated entries. Recent is also capped
        // after cleanup: u is the sixth distinct value.
        File.WriteAllText(path, """{"Favorites":["a","","a"," ","b"],"Recent":["x",null,"x","y","z","w","v","u"]}""");
        var loaded = new WordPreferenceStore(path).Load();
        Assert.Equal(new[] { "a", "b" }, loaded.Favorites);
        Assert.Equal(new[] { "x", "y", "z", "w", "v" }, loaded.Recent);
    }

    [Fact]
    public void DefaultsMissingAFieldAreDroppedAndNeverKeepDocumentSources()
    {
        var path = OwnFile("defaults");
        WordPreferences Load(string defaults)
        {
            File.WriteAllText(path, "{\"Defaults\":" + defaults + "}");
            return new WordPreferenceStore(path).Load();
        }
        const string layout = "\"Layout\":{\"Heading\":\"References\",\"FontName\":\"Arial\"}";

        // Each case leaves one required part of the defaults empty or null, and the whole Defaults
        // object is discarded rather than partly kept.
        foreach (var incomplete in new[] { "\"StyleId\":\"\"", "\"Locale\":null", "\"StyleXml\":null", "\"Layout\":{\"Heading\":null}", "\"Layout\":{\"FontName\":null}" })
            Assert.Null(Load("{\"StyleId\":\"apa\"," + layout + "," + incomplete + "}").Defaults);

        // An empty StyleXml is accepted where null is not. Sources stored with the defaults are
        // dropped on load.
        var kept = Load("{\"StyleId\":\"apa\",\"Locale\":\"fr-FR\",\"StyleXml\":\"\"," + layout + ",\"BibliographySources\":[{\"id\":\"x\"}]}").Defaults!;
        Assert.Equal(("fr-FR", "Arial", 0), (kept.Locale, kept.Layout.FontName, kept.BibliographySources.Count));
    }

    [Fact]
    public async Task ADamagedFileReadsAsEmptyAndIsKeptAsideWhenReplaced()
    {
        var path = OwnFile("damaged");
        // The file is truncated JSON.
        File.WriteAllText(path, "{\"Favorites\":[\"apa\"");
        var store = new WordPreferenceStore(path);
        Assert.Empty(store.Load().Favorites);

        await store.UpdateAsync(state => state.Favorites.Add("vancouver"));

        Assert.Equal(new[] { "vancouver" }, store.Load().Favorites);
        // Saving over the unreadable file first moves it to a name with an invalid- suffix,
        // keeping its exact text.
        var aside = Assert.Single(Directory.GetFiles(Path.GetDirectoryName(path)!, "preferences.json.invalid-*"));
        Assert.Equal("{\"Favorites\":[\"apa\"", File.ReadAllText(aside));
    }
}
