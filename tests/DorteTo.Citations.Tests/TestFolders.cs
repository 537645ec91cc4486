using System.Runtime.CompilerServices;

namespace DorteTo.Citations.Tests;

/// <summary>
/// Points LocalApplicationData (XDG_DATA_HOME) at a fresh folder of the test run before any
/// companion class reads it, so no test touches the real user's library or preferences.
/// </summary>
internal static class TestFolders
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "dorteto-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Initialize()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(Root, true); } catch (IOException) { } };
    }
}
