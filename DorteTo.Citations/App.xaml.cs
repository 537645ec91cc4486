using System.Windows;
using DorteTo.Word.Companion;

namespace DorteTo.Citations;

/// <summary>
/// The companion's start. The add-in launches it as
/// <c>DorteTo.Citations.exe --pipe NAME --mode MODE --session ID</c>; a missing argument reads as
/// empty, and an empty pipe name means the window runs without Word.
/// </summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        string Argument(string name)
        {
            var index = Array.IndexOf(e.Args, name);
            return index >= 0 && index + 1 < e.Args.Length ? e.Args[index + 1] : "";
        }
        new MainWindow(Argument("--pipe"), Argument("--mode"), Argument("--session")).Show();
    }
}
