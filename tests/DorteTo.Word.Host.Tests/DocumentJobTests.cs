/*
 * Tests of document-wide commands sent through Host: readingList, move, export, navigate, resume
 * and cancel. Each opens a view with Begin and sends a HostRequest that carries that view's
 * SessionId. Checks then follow the text, fields and custom XML of the active document or of a
 * copy written to disk. Navigate issues a new session, after which the old one can no longer be
 * resumed. The last test checks that the add-in shows the citation context buttons only when the
 * selection is on a citation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DorteTo.Word.Host;
using WordStandIn;
using Xunit;

namespace DorteTo.Word.Host.Tests
{
    public class DocumentJobTests
    {
        [Fact]
        public void ReadingListIsANewDocumentHoldingOnlyTheBibliographyAndItsOptions()
        {
            using (var word = new Host())
            {
                DocumentView view = word.Begin(0);
                DocumentOptions options = Host.Options("Reading list");
                options.BibliographySources.Add(new Dictionary<string, object> { ["id"] = "smith2020", ["title"] = "Stand-ins" });
                // The request carries the options and a single bibliography entry, with no
                // citations.
                word.Ok(new HostRequest { Command = "readingList", SessionId = view.SessionId, Options = options, Plan = { Bibliography = { Host.Entry(Host.Smith[0]) } } });

                Document list = word.App.ActiveDocument;
                Assert.NotSame(word.Doc, list);
                // The heading comes from the options and is followed by the single entry. One
                // field, the bibliography, is all the new document holds.
                Assert.Equal("Reading list\r" + Host.Smith[0] + "\r", list.Content.Text);
                Assert.Equal(1, list.Content.Fields.Count);
                Assert.Equal("First point. Second point.\r", word.Doc.Content.Text);
                // Begin now reads the active document, which is the reading list, and recovers its
                // sources from the stored options.
                DocumentView listView = word.Begin(0);
                Assert.Equal("smith2020", listView.Options.BibliographySources[0]["id"]);
                Assert.Equal("Reading list", listView.Options.Layout.Heading);
            }
        }

        [Fact]
        public void MoveTakesTheBibliographyToTheCursorUnlessItIsAlreadyThere()
        {
            using (var word = new Host())
            {
                word.InsertCitation(11, Host.Smith);
                DocumentView view = word.Begin(0);
                // The bibliography moves to the cursor at position 0 and becomes field 1.
                Assert.Contains("moved", word.Ok(new HostRequest { Command = "move", SessionId = view.SessionId }).Message);
                Assert.Equal("References\r" + Host.Smith[0] + "First point (Smith, 2020). Second point.\r\r", word.Doc.Content.Text);
                Assert.True(FieldCodec.IsBibliography(word.Doc.Content.Fields.Item(1).Code.Text));

                view = word.Begin(0);
                // A second move with the cursor at the same place changes nothing and reports so.
                Assert.Equal("The bibliography is already here.", word.Ok(new HostRequest { Command = "move", SessionId = view.SessionId }).Message);
            }
        }

        [Fact]
        public void ExportWritesACleanCopyToANewFileOnly()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".docx");
            try
            {
                using (var word = new Host())
                {
                    word.InsertCitation(11, Host.Smith);
                    DocumentView view = word.Begin(0);
                    // The export writes to a new path while the source document stays active and
                    // keeps both fields.
                    word.Ok(new HostRequest { Command = "export", SessionId = view.SessionId, OutputPath = path });
                    Assert.Same(word.Doc, word.App.ActiveDocument);
                    Assert.Equal(2, word.Doc.Content.Fields.Count);

                    Document copy = word.App.Documents.Open(path);
                    Assert.Equal(word.Doc.Content.Text, copy.Content.Text);
                    // The copy keeps the same text but has no fields and no custom XML part in the
                    // add-in's namespace.
                    Assert.Equal(0, copy.Content.Fields.Count);
                    Assert.Equal(0, copy.CustomXMLParts.SelectByNamespace(FieldCodec.Namespace).Count);
                    copy.Close(0);

                    view = word.Begin(0);
                    // The path now exists, so a second export to it is refused.
                    Assert.Contains("new .docx filename", word.Error(new HostRequest { Command = "export", SessionId = view.SessionId, OutputPath = path }));
                }
            }
            finally { File.Delete(path); }
        }

        [Fact]
        public void NavigateSelectsTheCitationAndBeginsAfreshThenResumeAndCancel()
        {
            using (var word = new Host())
            {
                string id = word.InsertCitation(11, Host.Smith);
                DocumentView view = word.Begin(0);
                // Navigating selects the citation's text and returns a view with a new session
                // that is editing it.
                DocumentView there = word.Ok(new HostRequest { Command = "navigate", SessionId = view.SessionId, EditId = id }).Document;
                Assert.Equal(id, there.EditingId);
                Assert.Equal(" (Smith, 2020)", word.App.Selection.Range.Text);
                // The original session ended when navigate began a new one.
                Assert.Contains("expired", word.Error(new HostRequest { Command = "resume", SessionId = view.SessionId }));

                // Resuming the current session returns its view with the same NewCitationId.
                Assert.Equal(there.NewCitationId, word.Ok(new HostRequest { Command = "resume", SessionId = there.SessionId }).Document.NewCitationId);
                word.Ok(new HostRequest { Command = "cancel", SessionId = there.SessionId });
                // After cancel, the session can no longer be resumed.
                Assert.Contains("expired", word.Error(new HostRequest { Command = "resume", SessionId = there.SessionId }));
            }
        }

        [Fact]
        public void TheContextButtonsShowOnlyInACitation()
        {
            using (var word = new Host())
            {
                word.InsertCitation(11);
                // The citation " (Smith, 2020)" spans positions 11 to 25, so position 15 lies
                // inside it and position 0 does not.
                word.Doc.Range(15, 15).Select();
                Assert.True(word.AddIn.GetCitationContextVisible(null));
                word.Doc.Range(0, 0).Select();
                Assert.False(word.AddIn.GetCitationContextVisible(null));
            }
        }
    }
}
