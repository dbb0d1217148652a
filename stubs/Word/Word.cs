// A stand-in for Word's object model, which can't be had here: only the members that GalsaTra
// calls, keeping a document's custom XML parts in memory. In Word, the add-in references Word's
// own interop assemblies instead.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Office.Interop.Word
{
    public class Document
    {
        public Microsoft.Office.Core.CustomXMLParts CustomXMLParts { get; } = new Microsoft.Office.Core.CustomXMLParts();
    }
}

namespace Microsoft.Office.Core
{
    public class CustomXMLParts : IEnumerable
    {
        private readonly List<CustomXMLPart> parts = new List<CustomXMLPart>();

        /// <summary>
        /// Keeps the XML as given; XML that does not parse throws, as in Word.
        /// </summary>
        public CustomXMLPart Add(string XML)
        {
            XDocument.Parse(XML);
            var part = new CustomXMLPart(XML, parts);
            parts.Add(part);
            return part;
        }

        /// <summary>
        /// The parts whose root element is in the namespace.
        /// </summary>
        public CustomXMLParts SelectByNamespace(string NamespaceURI)
        {
            var selected = new CustomXMLParts();
            selected.parts.AddRange(parts.Where(p => XDocument.Parse(p.XML).Root.Name.NamespaceName == NamespaceURI));
            return selected;
        }

        public IEnumerator GetEnumerator() => parts.GetEnumerator();
    }

    public class CustomXMLPart
    {
        private readonly List<CustomXMLPart> document;

        internal CustomXMLPart(string xml, List<CustomXMLPart> document)
        {
            XML = xml;
            this.document = document;
        }

        public string XML { get; }

        public void Delete() => document.Remove(this);
    }
}
