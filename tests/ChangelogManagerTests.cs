/*
 * Exercises ChangelogManager against the in-memory Document. A log is seeded with the whole text,
 * and each later version is diffed against the text read back from the log and appended as
 * entries. Replay then rebuilds the text from those entries. Record follows the add-in's edit
 * path, so tests call GetOrCreatePart first to give it a part to append to.
 */
using System.Linq;
using System.Xml.Linq;
using DiffMatchPatch;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Word;
using Xunit;

namespace GalsaTra.Tests
{
    public class ChangelogManagerTests
    {
        private static CustomXMLPart Record(Document doc, string newText, long snapshotId)
        {
            string oldText = ChangelogManager.GetReconstructedText(doc, out CustomXMLPart part);
            var entries = ChangelogManager.DiffsToEntries(new diff_match_patch().diff_main(oldText, newText), snapshotId);
            return ChangelogManager.AppendEntries(doc, part, entries);
        }

        [Fact]
        public void StartLog_SeedsOnePartWithTheWholeTextAndReusesIt()
        {
            var doc = new Document();
            CustomXMLPart part = ChangelogManager.GetOrCreatePart(doc, "hello");

            var entry = XDocument.Parse(part.XML).Root.Elements().Single();
            Assert.Equal("i", (string)entry.Attribute("o"));
            Assert.Equal("0", (string)entry.Attribute("p"));
            Assert.Equal("hello", entry.Value);
            Assert.Same(part, ChangelogManager.GetOrCreatePart(doc, "other"));
            Assert.Single(doc.CustomXMLParts.Cast<CustomXMLPart>());
        }

        [Fact]
        public void RecordEdit_WritesTheDiffsEntriesWithSidOnlyForSnapshots()
        {
            var doc = new Document();
            CustomXMLPart part = ChangelogManager.GetOrCreatePart(doc, "abc");
            var diffs = new diff_match_patch().diff_main("abc", "abxy");
            // An empty insert is added to show that DiffsToEntries drops it. The equal "ab" gives
            // no entry either, which leaves two entries.
            diffs.Add(new Diff(Operation.INSERT, ""));

            var entries = ChangelogManager.DiffsToEntries(diffs, 7);
            Assert.Equal(new[] { "d c 2", "i xy 2" }, entries.Select(e => $"{e.Type} {e.Content} {e.Location}"));

            ChangelogManager.AppendEntries(doc, part, entries);
            part = Record(doc, "abxyz", 0);
            // Neither the seed entry nor the snapshot-0 insert of "z" has a sid; only the two
            // entries from snapshot 7 carry one.
            Assert.Equal(new[] { null, "7", "7", null },
                XDocument.Parse(part.XML).Root.Elements().Select(e => (string)e.Attribute("sid")));
            Assert.Same(part, doc.CustomXMLParts.Cast<CustomXMLPart>().Single());
        }

        /// <summary>
        /// The cases cover a replacement in the middle, CRLF line breaks, and a literal "]]&gt;"
        /// that must survive storage in the part.
        /// </summary>
        [Theory]
        [InlineData("abcd", "aXYcZ")]
        [InlineData("one\r\ntwo\r\n", "one\r\ntwo three\r\nfour")]
        [InlineData("a]]>b", "a]]>b]]>c")]
        public void RecordEdit_ReadsExactlyTheNewTextBack(string oldText, string newText)
        {
            var doc = new Document();
            ChangelogManager.GetOrCreatePart(doc, oldText);
            CustomXMLPart written = Record(doc, newText, 1);

            Assert.Equal(newText, ChangelogManager.GetReconstructedText(doc, out CustomXMLPart part));
            Assert.Same(written, part);
        }

        [Fact]
        public void ReadBack_GivesNullWithoutEntries()
        {
            var doc = new Document();
            Assert.Null(ChangelogManager.GetReconstructedText(doc, out CustomXMLPart part));
            Assert.Null(part);

            // A part in the log's namespace with no entries is still returned through out, while
            // the text is null.
            CustomXMLPart empty = doc.CustomXMLParts.Add($"<l xmlns=\"{ChangelogManager.XML_NAMESPACE}\"/>");
            Assert.Null(ChangelogManager.GetReconstructedText(doc, out part));
            Assert.Same(empty, part);
        }

        /// <summary>
        /// An insert at p=5 on "abc" pads with spaces, giving "abc  d". Deleting three characters
        /// at p=4 of "abcdef" stops at the end, giving "abcd". A non-numeric p makes the whole
        /// replay null. A missing p inserts at 0, and every line break, a lone \r included, comes
        /// back as \r\n.
        /// </summary>
        [Theory]
        [InlineData("<e t='1' o='i' p='0'><s>abc</s></e><e t='1' o='i' p='5'><s>d</s></e>", "abc  d")]
        [InlineData("<e t='1' o='i' p='0'><s>abcdef</s></e><e t='2' o='d' p='4'><s>xyz</s></e>", "abcd")]
        [InlineData("<e o='i' p='x'><s>a</s></e>", null)]
        [InlineData("<e o='i'><s><![CDATA[a\r\nb\rc]]></s></e>", "a\r\nb\r\nc")]
        public void Replay_FollowsTheLogsRules(string entries, string expected)
        {
            Assert.Equal(expected, ChangelogManager.ReconstructFromXml($"<l>{entries}</l>"));
        }
    }
}
