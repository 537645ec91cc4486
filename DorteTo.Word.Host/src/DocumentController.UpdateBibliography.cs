using System.Collections.Generic;

namespace DorteTo.Word.Host
{
    internal sealed partial class DocumentController
    {
        /// <summary>
        /// Writes the plan's bibliography into the one managed bibliography field, creating it in a
        /// new paragraph at the end of the main text when the document has none, and removing it
        /// when the plan has no entries. The field's code carries the document options.
        /// </summary>
        private static void UpdateBibliography(dynamic document, RenderPlan plan, DocumentOptions options, ref bool changed)
        {
            dynamic field = FindBibliography(document);
            if (plan.Bibliography.Count == 0)
            {
                if (field != null) { changed = true; field.Delete(); }
                return;
            }
            BibliographyLayout layout = options.Layout;
            // The heading is its own bold paragraph without indent, as the companion's preview shows
            // it; each entry follows in a paragraph of its own.
            var runs = new List<RichRun>();
            if (layout.Heading.Length > 0)
            {
                runs.Add(new RichRun { Text = layout.Heading, Format = new Dictionary<string, bool> { { "Bold", true } } });
                runs.Add(new RichRun { Text = "\r" });
            }
            for (int i = 0; i < plan.Bibliography.Count; i++)
            {
                if (i > 0) runs.Add(new RichRun { Text = "\r" });
                runs.AddRange(plan.Bibliography[i].Runs);
            }
            string text = string.Concat(runs.ConvertAll(run => run.Text));
            string code = FieldCodec.BibliographyMarker + " OPTIONS " + FieldCodec.EncodeOptions(options);
            if (field != null && (string)field.Code.Text == " " + code + " " && (string)field.Result.Text == text) return;
            changed = true;
            if (field == null)
            {
                document.Content.InsertParagraphAfter();
                dynamic end = document.Paragraphs.Last.Range;
                end.Collapse(1);
                field = CreateField(end, code);
            }
            field.Locked = false;
            field.Code.Text = " " + code + " ";
            dynamic result = field.Result;
            ApplyRuns(result, text, runs, new BaseFormat());
            if (layout.FontName.Length > 0) result.Font.Name = layout.FontName;
            if (layout.FontSize > 0) result.Font.Size = layout.FontSize;
            double spaceAfter = layout.SpaceAfter >= 0 ? layout.SpaceAfter : plan.EntrySpacing * 12;
            double indent = layout.HangingIndent >= 0 ? layout.HangingIndent : plan.HangingIndent ? 36 : 0;
            double lineSpacing = layout.LineSpacing > 0 ? layout.LineSpacing : System.Math.Max(1, plan.LineSpacing);
            bool heading = layout.Heading.Length > 0;
            foreach (dynamic paragraph in result.Paragraphs)
            {
                if (heading) { heading = false; paragraph.Format.LeftIndent = 0; paragraph.Format.FirstLineIndent = 0; continue; }
                dynamic format = paragraph.Format;
                format.SpaceAfter = spaceAfter;
                format.LeftIndent = indent;
                format.FirstLineIndent = -indent;
                // 5 is wdLineSpaceMultiple, where 12 points are one line.
                format.LineSpacingRule = 5;
                format.LineSpacing = 12 * lineSpacing;
            }
            field.Locked = true;
        }
    }
}
