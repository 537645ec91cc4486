/*
 * Tests of citation commits against a Word document driven through Host. Each test opens a view
 * with Begin at a position or range, builds a request with Host.Commit, and sends it with word.Ok
 * when it must succeed or word.Error when it must be refused. The checks follow the document text,
 * the citation and bibliography fields and their formatting. Options are read back from the
 * bibliography field code, or from the citation when there is no bibliography. Later tests cover
 * rewrites, removal, deferred formatting, replayed requests and option bounds.
 */
using System.Linq;
using DorteTo.Word.Host;
using WordStandIn;
using Xunit;

namespace DorteTo.Word.Host.Tests
{
    public class CitationJobTests
    {
        [Fact]
        public void FirstCitationWritesTheBibliographyAtTheEndWhoseOptionsANewBeginReads()
        {
            using (var word = new Host())
            {
                // The document starts as "First point. Second point.", so position 11 sits just
                // before the first full stop.
                DocumentView view = word.Begin(11);
                DocumentOptions options = Host.Options();
                options.Layout.FontName = "Georgia";
                options.Layout.SpaceAfter = 6;
                // The first citation also creates the bibliography, with a heading and one entry,
                // at the end of the document.
                word.Ok(Host.Commit(view, view.NewCitationId, options, Host.Smith, (Host.Cite(view.NewCitationId), " (Smith, 2020)")));

                Assert.Equal("First point (Smith, 2020). Second point.\rReferences\rSmith, J. (2020). Stand-ins.\r", word.Doc.Content.Text);
                // Field 1 is the citation and field 2 the bibliography, so the bibliography
                // follows the citation in document order.
                Field bibliography = word.Doc.Content.Fields.Item(2);
                // The field code carries the marker and the encoded options, padded by single
                // spaces.
                Assert.Equal(" " + FieldCodec.BibliographyMarker + " OPTIONS " + FieldCodec.EncodeOptions(options) + " ", bibliography.Code.Text);
                Assert.True(bibliography.Locked);
                Range heading = bibliography.Result;
                // The range is narrowed to the heading's characters so the bold check covers only
                // the heading. Word reports true as -1.
                heading.SetRange(heading.Start, heading.Start + "References".Length);
                Assert.Equal(-1, heading.Font.Bold);
                Assert.Equal("Georgia", bibliography.Result.Font.Name);
                ParagraphFormat entry = bibliography.Result.Paragraphs.Last.Format;
                // A hanging indent shows as a left indent with an equal negative first-line indent
                // (36 and -36). SpaceAfter 6 comes from the options.
                Assert.Equal(new[] { 6, 36, -36, 5, 12.0 }, new[] { entry.SpaceAfter, entry.LeftIndent, entry.FirstLineIndent, entry.LineSpacingRule, entry.LineSpacing });

                // The options come back from the bibliography's code, not the settings part.
                word.Doc.CustomXMLParts.SelectByNamespace(FieldCodec.Namespace).Item(1).Delete();
                // Position 0 lies before the citation, which is why InsertionIndex is 0 below.
                DocumentView again = word.Begin(0);
                Assert.Equal(new[] { "References", "Georgia" }, new[] { again.Options.Layout.Heading, again.Options.Layout.FontName });
                Assert.True(again.HasStoredOptions);
                Assert.Equal(view.NewCitationId, again.Citations.Single().Id);
                // The citation holds no options snapshot because the bibliography field already
                // stores them.
                Assert.Equal("", again.Citations[0].DocumentOptionsSnapshot);
                Assert.Equal(0, again.InsertionIndex);
            }
        }

        [Fact]
        public void FootnoteCitationAndTheViewFromTheBodyAndFromTheFootnote()
        {
            using (var word = new Host())
            {
                // Position 12 follows "First point.", which is where the footnote reference lands.
                DocumentView view = word.Begin(12);
                Assert.Equal(1, view.NewNoteIndex);
                // Index 1 passed to Cite places the citation in note 1, and the empty entry list
                // means no bibliography is written.
                word.Ok(Host.Commit(view, view.NewCitationId, Host.Options(placement: "footnote"), new string[0], (Host.Cite(view.NewCitationId, 1), "Smith 2020.")));
                Note note = word.Doc.Footnotes.Cast<Note>().Single();
                Assert.Equal(new[] { 12, 1 }, new[] { note.Reference.Start, note.Range.Fields.Count });
                Assert.Equal("Smith 2020.", note.Range.Text);

                // Without a bibliography the options ride on the citation.
                DocumentView body = word.Begin(27);
                // Position 27 is after the note reference in the body: not on a citation, so
                // EditingId is empty. Story 1 is the body. The new citation would come after the
                // existing one and open note 2.
                Assert.Equal(new object[] { "", 1, 1, 2, "footnote", true }, new object[] { body.EditingId, body.TargetStory, body.InsertionIndex, body.NewNoteIndex, body.Options.Placement, body.HasStoredOptions });
                Assert.Equal("Footnote · note 1", body.Occurrences.Single().Location);

                Range tail = note.Range;
                tail.Collapse(0);
                tail.Text = " See also.";
                tail.Collapse(0);
                // The cursor sits at the end of the footnote text, after " See also.".
                DocumentView inNote = word.Begin(tail);
                // Inside note 1 the story is 2, and a new citation joins note 1 instead of opening
                // another note.
                Assert.Equal(new object[] { "", 2, 1, 1 }, new object[] { inNote.EditingId, inNote.TargetStory, inNote.InsertionIndex, inNote.NewNoteIndex });
                // A range on the citation's field result resolves to that citation's id.
                Assert.Equal(view.NewCitationId, word.Begin(note.Range.Fields.Item(1).Result).EditingId);

                // A selection that is not on a citation is refused.
                word.Doc.Range(0, 5).Select();
                // A selection spanning "First" is neither collapsed nor on a citation.
                Assert.Contains("Place the cursor", word.Error(new HostRequest { Command = "begin" }));
            }
        }

        [Fact]
        public void UpdatingRewritesTheBibliographyOnlyWhenItChangesAndRemovingTheEditedCitationRemovesIt()
        {
            using (var word = new Host())
            {
                string id = word.InsertCitation(11, Host.Smith);
                Field bibliography = word.Doc.Content.Fields.Item(2);
                // The user's own spacing shows whether a commit rewrote the bibliography.
                bibliography.Result.Paragraphs.Last.Format.SpaceAfter = 30;

                DocumentView view = word.Begin(12);
                Assert.Equal(id, view.EditingId);
                // The citation text changes but the bibliography entries stay the same, so the
                // spacing of 30 must survive.
                word.Ok(Host.Commit(view, id, Host.Options(), Host.Smith, (view.Citations[0], " (Smith, 2020, p. 3)")));
                Assert.StartsWith("First point (Smith, 2020, p. 3). Second", word.Doc.Content.Text);
                Assert.Equal(30, bibliography.Result.Paragraphs.Last.Format.SpaceAfter);

                view = word.Begin(12);
                // A second entry changes the bibliography, so this commit rewrites it.
                word.Ok(Host.Commit(view, id, Host.Options(), new[] { Host.Smith[0], "Smith, J. (2021). More." }, (view.Citations[0], " (Smith, 2020, p. 3)")));
                Assert.EndsWith("References\r" + Host.Smith[0] + "\rSmith, J. (2021). More.\r", word.Doc.Content.Text);
                var paragraphs = bibliography.Result.Paragraphs.Cast<Paragraph>().Select(paragraph => paragraph.Format).ToList();
                // Rewritten paragraphs take the last one's format: the heading is set back to no indent.
                Assert.Equal(new[] { 0, 0, 36, 0, 36, 0.0 }, new[] { paragraphs[0].LeftIndent, paragraphs[0].FirstLineIndent, paragraphs[1].LeftIndent, paragraphs[1].SpaceAfter, paragraphs[2].LeftIndent, paragraphs[2].SpaceAfter });

                // Only the citation being edited may go.
                view = word.Begin(0);
                // Committing without citations from a view that is not editing one would delete a
                // citation, and that is refused.
                Assert.Contains("Only the citation being edited", word.Error(Host.Commit(view, "", Host.Options(), new string[0])));
                view = word.Begin(12);
                word.Ok(Host.Commit(view, id, Host.Options(), new string[0]));
                // Removing the only citation also removes the bibliography field. An empty
                // paragraph remains where it was.
                Assert.Equal("First point. Second point.\r\r", word.Doc.Content.Text);
                Assert.Equal(0, word.Doc.Content.Fields.Count);
            }
        }

        [Fact]
        public void DeferredFormattingStoresTheOptionsInTheBibliographyCodeAndKeepsItsResult()
        {
            using (var word = new Host())
            {
                word.InsertCitation(11, Host.Smith);
                DocumentView view = word.Begin(0);
                DocumentOptions options = Host.Options("Works cited");
                // The new heading "Works cited" and the new entry go into the request with
                // DeferFormatting set.
                HostRequest request = Host.Commit(view, "", options, new[] { "Other, A. (2021)." }, (view.Citations[0], " (Smith, 2020)"));
                request.DeferFormatting = true;
                word.Ok(request);
                Field bibliography = word.Doc.Content.Fields.Item(2);
                Assert.EndsWith(" OPTIONS " + FieldCodec.EncodeOptions(options) + " ", bibliography.Code.Text);
                // The field code already holds the new options, but the visible result still shows
                // the old heading and the Smith entry.
                Assert.Equal("References\r" + Host.Smith[0], bibliography.Result.Text);
            }
        }

        [Fact]
        public void ACommitIsOneTransaction()
        {
            using (var word = new Host())
            {
                DocumentView view = word.Begin(11);
                HostRequest request = Host.Commit(view, view.NewCitationId, Host.Options(), Host.Smith, (Host.Cite(view.NewCitationId), " (Smith, 2020)"));
                // The request is serialized once, so both sends below are byte-identical.
                string json = FieldCodec.Json().Serialize(request);
                string message = word.Ok(json).Message;
                // A replayed request returns the same message and adds no fields: there are still
                // two.
                Assert.Equal(message, word.Ok(json).Message);
                Assert.Equal(2, word.Doc.Content.Fields.Count);
                request.Plan.Citations[0].Text = request.Plan.Citations[0].Runs[0].Text = " (Smith 2020)";
                // Changing the citation text of an already applied request is refused instead of
                // applied a second time.
                Assert.Contains("already saved", word.Error(request));

                view = word.Begin(0);
                word.Doc.Range(0, 0).Text = "Edited. ";
                // The document is edited after Begin, so the view no longer matches the document
                // and the commit is refused.
                Assert.Contains("changed while this window was open", word.Error(Host.Commit(view, "", Host.Options(), Host.Smith, (view.Citations[0], " (Smith, 2020)"))));
            }
        }

        [Fact]
        public void OptionsOutsideTheirBoundsAreRefusedAndTheBoundsAccepted()
        {
            using (var word = new Host())
            {
                DocumentView view = word.Begin(11);
                // Every request starts from the default options, changed by one setting, with the
                // same new citation.
                HostRequest With(System.Action<DocumentOptions> change)
                {
                    DocumentOptions options = Host.Options();
                    change(options);
                    return Host.Commit(view, view.NewCitationId, options, Host.Smith, (Host.Cite(view.NewCitationId), " (Smith, 2020)"));
                }
                // Each entry breaks one layout rule: font size 5 or 145, line spacing 0.5 or 3.5,
                // negative space after, hanging indent 145, a heading with a line break, or no
                // font name.
                foreach (System.Action<BibliographyLayout> bad in new System.Action<BibliographyLayout>[] {
                    layout => layout.FontSize = 5, layout => layout.FontSize = 145, layout => layout.LineSpacing = 0.5, layout => layout.LineSpacing = 3.5,
                    layout => layout.SpaceAfter = -2, layout => layout.HangingIndent = 145, layout => layout.Heading = "Two\nlines", layout => layout.FontName = null })
                    Assert.Contains("Check bibliography font", word.Error(With(options => bad(options.Layout))));
                // A repeated id and the id "-a" are both refused in the bibliography-only source
                // list.
                foreach (string[] ids in new[] { new[] { "a1", "a1" }, new[] { "-a" } })
                    Assert.Contains("bibliography-only source list", word.Error(With(options => options.BibliographySources.AddRange(ids.Select(id => new System.Collections.Generic.Dictionary<string, object> { ["id"] = id })))));
                // Font size 6, line spacing 3, hanging indent 144 and a single source id "a1" are
                // accepted.
                word.Ok(With(options =>
                {
                    options.Layout.FontSize = 6;
                    options.Layout.LineSpacing = 3;
                    options.Layout.HangingIndent = 144;
                    options.BibliographySources.Add(new System.Collections.Generic.Dictionary<string, object> { ["id"] = "a1" });
                }));
            }
        }
    }
}
