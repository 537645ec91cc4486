using System;
using System.Linq;
using DorteTo.Word.Host;
using WordStandIn;
using Xunit;

namespace DorteTo.Word.Host.Tests
{
    /// <summary>
    /// The add-in joined to the Word stand-in as Word joins it, with builders for the requests the
    /// companion sends through ExecuteJson.
    /// </summary>
    sealed class Host : IDisposable
    {
        internal readonly Application App = new Application();
        internal readonly AddIn AddIn = new AddIn();
        internal readonly Document Doc;
        /// <summary>
        /// Passed by ref to both OnConnection and OnDisconnection, starting as an empty object
        /// array.
        /// </summary>
        Array custom = new object[0];
        /// <summary>The bibliography the tests' citations render.</summary>
        internal static readonly string[] Smith = { "Smith, J. (2020). Stand-ins." };

        // The add-in's logs go to LocalApplicationData (XDG_DATA_HOME here): a folder of the test
        // run's own, never the real user's, removed when the run ends.
        static Host()
        {
            // A fresh GUID in "N" form (32 hex digits, no hyphens) gives each run its own folder
            // under the temp path.
            string root = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "dorteto-host-tests-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", root);
            // The delete is recursive, and an IOException during cleanup is swallowed so that
            // unloading goes on.
            AppDomain.CurrentDomain.DomainUnload += delegate { try { System.IO.Directory.Delete(root, true); } catch (System.IO.IOException) { } };
        }

        internal Host()
        {
            Doc = App.Documents.Add();
            // Setting the text of the empty range at 0 puts the sample text at the start, so
            // offsets passed to Begin index into this 26-character string.
            Doc.Range(0, 0).Text = "First point. Second point.";
            AddIn.OnConnection(App, 1, new COMAddIn(), ref custom);
        }

        public void Dispose() { AddIn.OnDisconnection(0, ref custom); }

        /// <summary>
        /// A string request is sent as it stands, so tests can send raw or malformed JSON. Any
        /// other object is serialized with the same FieldCodec settings that read the reply.
        /// </summary>
        internal HostResponse Send(object request) =>
            FieldCodec.Json().Deserialize<HostResponse>(AddIn.ExecuteJson(request as string ?? FieldCodec.Json().Serialize(request)));

        internal HostResponse Ok(object request)
        {
            HostResponse response = Send(request);
            // On failure, the response's Error text becomes the assertion message.
            Assert.True(response.Ok, response.Error);
            return response;
        }

        internal string Error(object request)
        {
            HostResponse response = Send(request);
            Assert.False(response.Ok);
            return response.Error;
        }

        internal DocumentView Begin(Range at)
        {
            // The begin request carries no position, so the target range is selected first.
            at.Select();
            return Ok(new HostRequest { Command = "begin" }).Document;
        }

        /// <summary>
        /// Collapses to a cursor at the offset. For example, Begin(12) lands just after "First
        /// point.".
        /// </summary>
        internal DocumentView Begin(int at) => Begin(App.ActiveDocument.Range(at, at));

        /// <summary>A first body citation " (Smith, 2020)" at the cursor, with the given bibliography; returns its id.</summary>
        internal string InsertCitation(int at, params string[] bibliography)
        {
            DocumentView view = Begin(at);
            // The view's NewCitationId serves as both the edit id and the citation id, rendered as
            // the single run " (Smith, 2020)".
            Ok(Commit(view, view.NewCitationId, Options(), bibliography, (Cite(view.NewCitationId), " (Smith, 2020)")));
            return view.NewCitationId;
        }

        internal static DocumentOptions Options(string heading = "References", string placement = "body") =>
            new DocumentOptions { Placement = placement, Layout = { Heading = heading } };

        internal static Citation Cite(string id, int noteIndex = 0) =>
            new Citation { Id = id, NoteIndex = noteIndex, Items = { new CitationItem { Source = { ["id"] = "smith2020", ["title"] = "Stand-ins" } } } };

        internal static RichText Entry(string text) => new RichText { Text = text, Runs = { new RichRun { Text = text } } };

        /// <summary>
        /// Citations and Plan.Citations are built from the same tuples in order, so each rendered
        /// entry shares its citation's Id. Each bibliography string becomes a one-run RichText
        /// entry.
        /// </summary>
        internal static HostRequest Commit(DocumentView view, string editId, DocumentOptions options, string[] bibliography, params (Citation Citation, string Text)[] citations) =>
            new HostRequest
            {
                Command = "commit",
                SessionId = view.SessionId,
                EditId = editId,
                Options = options,
                Citations = citations.Select(item => item.Citation).ToList(),
                Plan = new RenderPlan
                {
                    Citations = citations.Select(item => new RenderedCitation { Id = item.Citation.Id, Text = item.Text, Runs = { new RichRun { Text = item.Text } } }).ToList(),
                    Bibliography = bibliography.Select(Entry).ToList(),
                    HangingIndent = true,
                    LineSpacing = 1
                }
            };
    }
}
