/*
 * Runs LibraryService.SearchOnlineAsync against a local Node server started from stubs/crossref,
 * covering a free-text search and a DOI lookup. CrossrefStub launches the server, reads the port
 * it prints on its first output line, and puts that address in DORTETO_CROSSREF_URL. Each test
 * builds the stub before the engine and library, so the variable is set before any search runs.
 * The using declarations dispose in reverse order, so the library and engine go first and the
 * server is killed last.
 */
using System.Diagnostics;
using System.Net;
using System.Runtime.CompilerServices;
using DorteTo.Word.Companion;
using Xunit;

namespace DorteTo.Citations.Tests;

/// <summary>
/// LibraryService.SearchOnlineAsync with the real engine against the Crossref stand-in in
/// stubs/crossref, which each test starts on a free port and names in DORTETO_CROSSREF_URL.
/// </summary>
public class CrossrefTests
{
    [Fact]
    public async Task WordSearchReturnsTheMatchingWorksAsCslRecords()
    {
        using var stub = new CrossrefStub();
        using var engine = new EngineClient();
        using var library = new LibraryService(engine);
        // "reading" also matches a supplement without a title, which is skipped.
        var found = await library.SearchOnlineAsync("reading consortium", CancellationToken.None);
        Assert.All(found, record => Assert.Equal("Crossref", record.Origin));
        // DOI values keep the case the server sent. Only the Id is lowercased, as the chapter
        // check further down shows.
        Assert.Equal(["10.5555/HANDBOOK.LIT.3", "10.5555/jrr.2019.0012", "10.5555/wet.2020.7"], found.Select(record => record.Value("DOI")).Order());
        var article = found.Single(record => record.Value("DOI") == "10.5555/jrr.2019.0012");
        // AuthorLine joins the family names with "; ", so two authors give "Berg; Lind".
        Assert.Equal(("10.5555_jrr.2019.0012", "article-journal", "Reading habits of first-year students", "Journal of Reading Research", "Berg; Lind", "2019"),
            (article.Id, article.Value("type"), article.Title, article.Value("container-title"), article.AuthorLine, article.Year));
        Assert.Equal(("12", "2", "101-118", "Example Academic Press", "https://doi.org/10.5555/jrr.2019.0012"),
            (article.Value("volume"), article.Value("issue"), article.Value("page"), article.Value("publisher"), article.Value("URL")));
        var chapter = found.Single(record => record.Value("DOI") == "10.5555/HANDBOOK.LIT.3");
        // The Id is the DOI lowercased with the slash turned into an underscore:
        // "10.5555/HANDBOOK.LIT.3" becomes "10.5555_handbook.lit.3".
        Assert.Equal(("10.5555_handbook.lit.3", "chapter", "Handbook of Literacy"), (chapter.Id, chapter.Value("type"), chapter.Value("container-title")));
        var paper = found.Single(record => record.Value("DOI") == "10.5555/wet.2020.7");
        // A work whose only author is an organisation shows that name as its author line.
        Assert.Equal(("paper-conference", "Nordic Writing Consortium"), (paper.Value("type"), paper.AuthorLine));
    }

    [Fact]
    public async Task DoiSearchReturnsThatWorkAndAnUnknownDoiFails()
    {
        using var stub = new CrossrefStub();
        using var engine = new EngineClient();
        using var library = new LibraryService(engine);
        // A DOI written as a doi.org link is still treated as a DOI lookup and yields exactly one
        // record.
        var thesis = Assert.Single(await library.SearchOnlineAsync("https://doi.org/10.5555/thesis.fischer", CancellationToken.None));
        Assert.Equal(("thesis", "Writing feedback in secondary schools", "Fischer", "2018", "Crossref"), (thesis.Value("type"), thesis.Title, thesis.AuthorLine, thesis.Year, thesis.Origin));
        // An unknown DOI does not give an empty list: the server's 404 comes out as an
        // HttpRequestException carrying that status.
        var error = await Assert.ThrowsAsync<HttpRequestException>(() => library.SearchOnlineAsync("10.5555/unknown", CancellationToken.None));
        Assert.Equal(HttpStatusCode.NotFound, error.StatusCode);
    }

    private sealed class CrossrefStub : IDisposable
    {
        private readonly Process process;

        public CrossrefStub()
        {
            // The "0" argument lets the server take a free port. Reading its first output line
            // below waits until the server has printed that port.
            process = Process.Start(new ProcessStartInfo("node") { ArgumentList = { Path.Combine(Root(), "stubs", "crossref", "server.js"), "0" }, RedirectStandardOutput = true })!;
            // The variable is process-wide, and every test overwrites it with its own server's
            // address.
            Environment.SetEnvironmentVariable("DORTETO_CROSSREF_URL", "http://127.0.0.1:" + process.StandardOutput.ReadLine());
        }

        /// <summary>
        /// Kill stops the Node process, and Dispose then releases the Process handle.
        /// </summary>
        public void Dispose() { process.Kill(); process.Dispose(); }

        /// <summary>
        /// The folder holding DorteTo.sln above the test's output, or above this source file when
        /// the output lies elsewhere (an --artifacts-path outside the tree).
        /// </summary>
        private static string Root([CallerFilePath] string source = "")
        {
            // Tries the output folder first and the source path second. Each walk climbs parent
            // folders until GetDirectoryName returns null at the root.
            foreach (var start in new[] { AppContext.BaseDirectory, source })
                for (var folder = start; folder is not null; folder = Path.GetDirectoryName(folder))
                    if (File.Exists(Path.Combine(folder, "DorteTo.sln"))) return folder;
            throw new DirectoryNotFoundException("DorteTo.sln was not found above " + AppContext.BaseDirectory);
        }
    }
}
