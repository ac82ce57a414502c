// The stand-in host: renders the print markup of a Document as plain text lines.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace StubHost
{
    /// <summary>
    /// doc/center/left/right/f0/f1/f2 are blocks (their text is wrapped, aligned as the nearest
    /// center/left/right says); np breaks a line; line is a row of '-'; pair puts @left and @right on
    /// one line; table lays the ct cells out in the declared columns; qrcode and logo print as
    /// "[QR] text" and "[logo]"; cut prints nothing.
    /// </summary>
    internal sealed class PrintRenderer
    {
        readonly int width;
        readonly List<string> lines = new List<string>();
        readonly StringBuilder current = new StringBuilder();
        string align = "left";

        PrintRenderer(int width) { this.width = Math.Max(10, width); }

        public static string Render(XElement markup, int width)
        {
            var r = new PrintRenderer(width);
            r.Node(markup);
            r.Flush(false);
            return string.Join("\n", r.lines);
        }

        void Node(XNode node)
        {
            if (node is XText text) { current.Append(text.Value); return; }
            if (!(node is XElement e)) return;
            var name = e.Name.LocalName;
            // Flushing before each element ends the pending line there; for np an empty line is
            // written even when no text is pending, which is how np gives a blank line.
            Flush(name == "np");
            switch (name)
            {
                case "np": case "cut": break;
                case "line": lines.Add(new string('-', width)); break;
                case "logo": Add("[logo]"); break;
                case "qrcode": Add("[QR] " + e.Value.Trim()); break;
                case "pair": Pair((string)e.Attribute("left") ?? "", (string)e.Attribute("right") ?? ""); break;
                case "table": Table(e); break;
                default:
                    var outer = align;
                    if (name is "center" or "left" or "right") align = name;
                    foreach (var child in e.Nodes()) Node(child);
                    Flush(false);
                    align = outer;
                    break;
            }
        }

        void Flush(bool evenEmpty)
        {
            var text = current.ToString();
            current.Clear();
            if (evenEmpty || text.Trim().Length > 0)
                foreach (var l in Wrap(text.Trim(), width)) Add(l);
        }

        void Add(string text)
        {
            int pad = width - text.Length;
            lines.Add(pad <= 0 || align == "left" ? text : new string(' ', align == "center" ? pad / 2 : pad) + text);
        }

        void Pair(string left, string right)
        {
            if (left.Length + 1 + right.Length <= width)
                lines.Add(left + new string(' ', width - left.Length - right.Length) + right);
            else
            {
                lines.AddRange(Wrap(left, width));
                lines.Add(right.PadLeft(width));
            }
        }

        void Table(XElement table)
        {
            var columns = table.Element("columns")?.Elements("column").ToList() ?? new List<XElement>();
            int n = Math.Max(1, columns.Count);
            var cells = table.Descendants("ct").Select(c => c.Value.Trim()).ToList();
            int avail = width - (n - 1);
            var widths = new int[n];
            for (int c = 0; c < columns.Count; c++)
                if (columns[c].Attribute("autowidth") != null)
                    widths[c] = Math.Min(avail / n, cells.Where((_, i) => i % n == c).Select(s => s.Length).DefaultIfEmpty(0).Max());
            var flexible = Enumerable.Range(0, n).Where(c => c >= columns.Count || columns[c].Attribute("autowidth") == null).ToList();
            foreach (var c in flexible) widths[c] = Math.Max(1, (avail - widths.Sum()) / flexible.Count);
            for (int row = 0; row < cells.Count; row += n)
            {
                var wrapped = Enumerable.Range(0, n)
                    .Select(c => row + c < cells.Count ? Wrap(cells[row + c], Math.Max(1, widths[c])).ToList() : new List<string> { "" })
                    .ToList();
                for (int k = 0; k < wrapped.Max(w => w.Count); k++)
                    lines.Add(string.Join(" ", Enumerable.Range(0, n).Select(c =>
                    {
                        var t = k < wrapped[c].Count ? wrapped[c][k] : "";
                        return c < columns.Count && (string)columns[c].Attribute("align") == "right" ? t.PadLeft(widths[c]) : t.PadRight(widths[c]);
                    })).TrimEnd());
            }
        }

        static IEnumerable<string> Wrap(string text, int width)
        {
            foreach (var paragraph in text.Replace("\r", "").Split('\n'))
            {
                var line = new StringBuilder();
                foreach (var word in paragraph.Split(' '))
                {
                    if (line.Length > 0 && line.Length + 1 + word.Length > width) { yield return line.ToString(); line.Clear(); }
                    if (line.Length > 0) line.Append(' ');
                    line.Append(word);
                    while (line.Length > width) { yield return line.ToString(0, width); line.Remove(0, width); }
                }
                yield return line.ToString();
            }
        }
    }
}
