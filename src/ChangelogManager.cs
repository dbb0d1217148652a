using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Word;
using DiffMatchPatch;

namespace GalsaTra
{
    /// <summary>
    /// One logged edit. A SnapshotId of zero or less is never written to the log.
    /// </summary>
    public class Entry
    {
        public string Type { get; set; }      // "i" or "d"
        public string Content { get; set; }
        public int Location { get; set; }
        public long SnapshotId { get; set; }
    }

    public static class ChangelogManager
    {
        public const string XML_NAMESPACE = "http://writing-history.example/history-log";

        /// <summary>
        /// Rebuilds the text by replaying the logged insertions and deletions,
        /// grouped by timestamp, in the order they appear in the log.
        /// </summary>
        public static string ReconstructFromXml(string xmlString)
        {
            try
            {
                // An XmlTextReader keeps the CRLF line breaks in the CDATA text as they were written.
                XDocument doc = XDocument.Load(new XmlTextReader(new System.IO.StringReader(xmlString)));
                // A missing "p" reads as 0 and a missing "s" as empty content. A non-numeric "p"
                // throws, so the method returns null.
                var entries = doc.Descendants()
                                 .Where(e => e.Name.LocalName == "e")
                                 .Select(e => new
                                 {
                                     Timestamp = (string)e.Attribute("t") ?? "",
                                     OpCode = (string)e.Attribute("o") ?? "",
                                     Position = int.Parse((string)e.Attribute("p") ?? "0"),
                                     Content = e.Elements().FirstOrDefault(el => el.Name.LocalName == "s")?.Value ?? ""
                                 }).ToList();

                var sb = new System.Text.StringBuilder();
                // Apply in order of appearance (oldest to newest).
                // The sequence of positions in the XML is already consistent with the current document state.
                foreach (var batch in entries.GroupBy(e => e.Timestamp))
                {
                    foreach (var action in batch)
                    {
                        int pos = action.Position;
                        if (action.OpCode == "i")
                        {
                            // An insert past the end pads with spaces first. For example, with
                            // length 3 and pos 5, two spaces are appended and the content goes in
                            // at 5.
                            while (sb.Length < pos)
                            {
                                sb.Append(' ');
                            }
                            sb.Insert(pos, action.Content);
                        }
                        else if (action.OpCode == "d" && pos < sb.Length)
                        {
                            // Clamped so a delete running off the end removes only what is there.
                            // For example, with length 10, pos 8 and content length 5, it removes
                            // 2.
                            int count = Math.Min(action.Content.Length, sb.Length - pos);
                            sb.Remove(pos, count);
                        }
                    }
                }
                // Collapsing CRLF first keeps it from doubling. For example, "a\r\nb\rc" becomes
                // "a\r\nb\r\nc".
                return sb.ToString().Replace("\r\n", "\r").Replace("\r", "\r\n");
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Delete and insert locations both count in the new text as far as it is edited, since
        /// replay applies the entries one after another. For example, EQUAL "ab", DELETE "c",
        /// INSERT "xy" gives d at 2 and i at 2.
        /// </summary>
        public static List<Entry> DiffsToEntries(List<DiffMatchPatch.Diff> diffs, long snapshotId)
        {
            List<Entry> entriesList = new List<Entry>();
            int cursorNew = 0;

            foreach (var diff in diffs)
            {
                // Empty diffs would only add zero-length entries.
                if (string.IsNullOrEmpty(diff.text)) continue;

                if (diff.operation == DiffMatchPatch.Operation.DELETE)
                {
                    entriesList.Add(new Entry { Type = "d", Content = diff.text, Location = cursorNew, SnapshotId = snapshotId });
                }
                else if (diff.operation == DiffMatchPatch.Operation.INSERT)
                {
                    entriesList.Add(new Entry { Type = "i", Content = diff.text, Location = cursorNew, SnapshotId = snapshotId });
                    cursorNew += diff.text.Length;
                }
                else
                {
                    cursorNew += diff.text.Length;
                }
            }
            return entriesList;
        }

        public static CustomXMLPart GetOrCreatePart(Document doc, string currentText)
        {
            try
            {
                CustomXMLParts parts = doc.CustomXMLParts.SelectByNamespace(XML_NAMESPACE);
                // The first part in the namespace wins, even if it has no entries.
                foreach (CustomXMLPart existing in parts) return existing;

                // Create initial part with an insertion representing the entire current document
                var normalizedText = currentText.Replace("\r\n", "\r").Replace("\r", "\r\n");
                long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

                // Seeds the log with the whole current text as one insert at 0. A "]]>" in the text
                // is split across two CDATA sections, as AppendEntries' writer does, so it stays text.
                string xmlString = $"<l xmlns=\"{XML_NAMESPACE}\"><e t=\"{now}\" o=\"i\" p=\"0\"><s><![CDATA[{normalizedText.Replace("]]>", "]]]]><![CDATA[>")}]]></s></e></l>";
                return doc.CustomXMLParts.Add(xmlString);
            }
            catch (Exception) { return null; }
        }

        public static string GetReconstructedText(Document doc, out CustomXMLPart existingPart)
        {
            existingPart = null;
            try
            {
                CustomXMLParts parts = doc.CustomXMLParts.SelectByNamespace(XML_NAMESPACE);
                foreach (CustomXMLPart part in parts)
                {
                    string xml = part.XML;
                    // Parts with no "e" entries are passed over here. Null is returned when no
                    // part has entries or the replay fails.
                    if (XDocument.Parse(xml).Descendants().Any(el => el.Name.LocalName == "e"))
                    {
                        existingPart = part;
                        return ReconstructFromXml(xml);
                    }
                }
                // Falls back to the first empty part so the caller can append to it.
                foreach (CustomXMLPart p in parts) { existingPart = p; break; }
            }
            catch (Exception) { }
            return null;
        }

        public static CustomXMLPart AppendEntries(Document doc, CustomXMLPart part, List<Entry> entries)
        {
            if (entries == null || entries.Count == 0) return part;
            try
            {
                var xdoc = XDocument.Load(new XmlTextReader(new System.IO.StringReader(part.XML)));
                var root = xdoc.Root;
                if (root == null || root.Name.LocalName != "l") return part;

                XNamespace ns = root.Name.Namespace;
                // Every entry from one call shares this timestamp, so replay groups them together.
                long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

                foreach (var entry in entries)
                {
                    var tag = new XElement(ns + "e",
                        new XAttribute("t", now.ToString()),
                        new XAttribute("o", entry.Type),
                        new XAttribute("p", entry.Location.ToString())
                    );

                    if (entry.SnapshotId > 0)
                    {
                        tag.Add(new XAttribute("sid", entry.SnapshotId.ToString()));
                    }

                    string normalizedContent = entry.Content.Replace("\r\n", "\r").Replace("\r", "\r\n");
                    tag.Add(new XElement(ns + "s", new XCData(normalizedContent)));
                    root.Add(tag);
                }

                // No indentation and no newline rewriting keep the CDATA text unchanged.
                XmlWriterSettings settings = new XmlWriterSettings { OmitXmlDeclaration = true, Indent = false, NewLineHandling = NewLineHandling.None };
                var sb = new System.Text.StringBuilder();
                using (var writer = XmlWriter.Create(sb, settings)) xdoc.Save(writer);

                // Remove all existing log parts of this namespace to avoid leftovers
                foreach (CustomXMLPart p in doc.CustomXMLParts.SelectByNamespace(XML_NAMESPACE))
                {
                    try { p.Delete(); } catch { }
                }

                return doc.CustomXMLParts.Add(sb.ToString());
            }
            catch (Exception)
            {
                // On any failure the part passed in is returned unchanged.
                return part;
            }
        }
    }
}
