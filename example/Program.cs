using System;
using System.IO;
using DiffMatchPatch;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Word;

namespace GalsaTra.Example
{
    /// <summary>
    /// Plays the add-in's part: each argument is a text file holding one version of a document,
    /// recorded in order into one document's log. Prints the text read back and the log's XML.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            var doc = new Document();
            CustomXMLPart part;
            for (int version = 1; version <= args.Length; version++)
            {
                string text = File.ReadAllText(args[version - 1]);
                if (version == 1)
                {
                    ChangelogManager.GetOrCreatePart(doc, text);
                    continue;
                }
                string logged = ChangelogManager.GetReconstructedText(doc, out part);
                var entries = ChangelogManager.DiffsToEntries(new diff_match_patch().diff_main(logged, text), version);
                ChangelogManager.AppendEntries(doc, part, entries);
            }
            Console.WriteLine(ChangelogManager.GetReconstructedText(doc, out part));
            Console.WriteLine(part?.XML);
        }
    }
}
