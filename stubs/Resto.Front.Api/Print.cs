// Stands in for the host SDK Resto.Front.Api: printable documents (XML print markup) and printers.
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Resto.Front.Api.Data.Print
{
    public interface IPrinterRef { }

    /// <summary>A document in the host's print markup (doc, center, pair, line, np, table, ...).</summary>
    public sealed class Document
    {
        internal readonly XElement Markup;

        private Document(XElement markup) { Markup = markup; }

        /// <summary>A plain document, one line per string.</summary>
        public Document(IEnumerable<string> lines)
            : this(new XElement("doc", lines.Select(l => new XElement("left", l)))) { }

        public static implicit operator Document(XElement markup) => markup == null ? null : new Document(markup);
    }
}
