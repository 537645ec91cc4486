/*
 * Exercises FieldCodec's round trip and refusal rules for citation and options payloads, plus
 * DocumentController's XML fingerprint. A citation from Host.Cite is encoded and decoded under
 * both markers. Altered copies of it must then be refused when encoded or decoded. The fingerprint
 * test builds minimal flat-XML packages that differ in one respect at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DorteTo.Word.Host;
using Xunit;

namespace DorteTo.Word.Host.Tests
{
    public class RuleTests
    {
        [Fact]
        public void FieldCodecRefusesDamagedOversizedAndUnknownVersions()
        {
            Citation citation = Host.Cite(Guid.NewGuid().ToString("N"));
            string payload = FieldCodec.Encode(citation);
            // The padding spaces show that Decode tolerates the whitespace surrounding the marker.
            Assert.Equal(citation.Id, FieldCodec.Decode(" " + FieldCodec.CitationMarker + payload + " ").Id);
            Assert.Equal(citation.Id, FieldCodec.Decode(FieldCodec.LegacyCitationMarker + payload).Id);

            // Each call rebuilds a citation with the same id, so one mutation never leaks into the
            // others or into the valid payload.
            Citation Changed(Action<Citation> change) { Citation copy = Host.Cite(citation.Id); change(copy); return copy; }
            // The cases are no items, 201 items, schema version 3, display mode "inline" and a
            // 200000-character note; Encode must refuse every one.
            foreach (Citation bad in new[] { Changed(c => c.Items.Clear()), Changed(c => c.Items.AddRange(Enumerable.Repeat(c.Items[0], 200))),
                Changed(c => c.SchemaVersion = 3), Changed(c => c.DisplayMode = "inline"), Changed(c => c.Items[0].Source["note"] = new string('x', 200000)) })
                Assert.Throws<InvalidOperationException>(() => FieldCodec.Encode(bad));

            // A marker with an unknown version yields a version message, not the "damaged" one.
            Assert.Contains("unsupported DorteTo version", Assert.Throws<InvalidOperationException>(() => FieldCodec.Decode("ADDIN DORTETO.CITE.v3 " + payload)).Message);
            // Besides text that is not base64 and a 250004-character run of 'A', a payload that
            // encodes cleanly but whose id is not a GUID must fail on decoding.
            foreach (string damaged in new[] { "not base64", new string('A', 250004), FieldCodec.Encode(Changed(c => c.Id = "not-a-guid")) })
                Assert.Contains("damaged", Assert.Throws<InvalidOperationException>(() => FieldCodec.Decode(FieldCodec.CitationMarker + damaged)).Message);

            Assert.True(FieldCodec.IsBibliography(" ADDIN DORTETO.BIB.v1 "));
            Assert.True(FieldCodec.IsBibliography(FieldCodec.BibliographyMarker + " OPTIONS x"));
            Assert.False(FieldCodec.IsBibliography(" ADDIN EN.REFLIST "));
            // A foreign field code returns false, but a DORTETO bibliography marker with an
            // unsupported version throws.
            Assert.Throws<InvalidOperationException>(() => FieldCodec.IsBibliography("ADDIN DORTETO.BIB.v3"));

            // EncodeOptions accepts schema version 3, and the refusal happens only in
            // DecodeOptions.
            Assert.Throws<InvalidOperationException>(() => FieldCodec.DecodeOptions(FieldCodec.EncodeOptions(new DocumentOptions { SchemaVersion = 3 })));
            Assert.Throws<InvalidOperationException>(() => FieldCodec.DecodeOptions(new string('A', 2700004)));
            var large = new DocumentOptions();
            large.BibliographySources.Add(new Dictionary<string, object> { ["id"] = "a", ["note"] = new string('x', 2000000) });
            Assert.Contains("exceed 2 MB", Assert.Throws<InvalidOperationException>(() => FieldCodec.EncodeOptions(large)).Message);
        }

        [Fact]
        public void FingerprintIgnoresRsidsAndDocumentPropertiesButNotText()
        {
            // The document paragraph carries the rsid and a proofErr element, while the saved
            // value sits in a separate core-properties part.
            string Package(string text, string rsid, string saved) =>
                "<pkg:package xmlns:pkg='http://schemas.microsoft.com/office/2006/xmlPackage'>" +
                "<pkg:part pkg:name='/word/document.xml'><pkg:xmlData><w:document xmlns:w='http://schemas.openxmlformats.org/wordprocessingml/2006/main'>" +
                "<w:body><w:p w:rsidR='" + rsid + "'><w:proofErr w:type='spellStart'/><w:r><w:t>" + text + "</w:t></w:r></w:p></w:body></w:document></pkg:xmlData></pkg:part>" +
                "<pkg:part pkg:name='/docProps/core.xml'><pkg:xmlData><properties xmlns='urn:core'>" + saved + "</properties></pkg:xmlData></pkg:part></pkg:package>";
            string Fingerprint(string xml) => DocumentController.FingerprintXml(xml, out _);

            // The rsid and the core property differ, yet the fingerprints must match; in the next
            // check a single added period must change the fingerprint.
            Assert.Equal(Fingerprint(Package("Text", "00A1", "2020")), Fingerprint(Package("Text", "00B2", "2026")));
            Assert.NotEqual(Fingerprint(Package("Text", "00A1", "2020")), Fingerprint(Package("Text.", "00A1", "2020")));
            // Renaming the part leaves no /word/document.xml, and FingerprintXml must throw.
            Assert.Throws<InvalidOperationException>(() => Fingerprint(Package("Text", "00A1", "2020").Replace("/word/document.xml", "/word/other.xml")));
        }
    }
}
