// Part of the Word stand-in: lays out a document's paragraphs and tables in its page setup and
// writes them, with the footer and the text-effect shapes, as an uncompressed PDF in Helvetica.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Microsoft.Office.Interop.Word
{
    internal static class PdfExport
    {
        private const float FontSize = 11f, Leading = 14f;

        // Helvetica's advance widths (1/1000 em) for the characters 32 to 126.
        private static readonly short[] Widths =
        {
            278, 278, 355, 556, 556, 889, 667, 191, 333, 333, 389, 584, 278, 333, 278, 278,
            556, 556, 556, 556, 556, 556, 556, 556, 556, 556, 278, 278, 584, 584, 584, 556,
            1015, 667, 667, 722, 722, 667, 611, 778, 722, 278, 500, 667, 556, 833, 722, 778,
            667, 778, 722, 667, 611, 722, 667, 944, 667, 667, 611, 278, 278, 278, 469, 556,
            333, 556, 556, 500, 556, 556, 278, 556, 556, 222, 222, 500, 222, 833, 556, 556,
            556, 556, 333, 500, 278, 556, 500, 722, 500, 500, 500, 334, 260, 334, 584
        };

        private static float Width(string s, float size) =>
            s.Sum(ch => ch >= 32 && ch <= 126 ? Widths[ch - 32] : 556) * size / 1000f;

        private static string N(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

        /// <summary>
        /// Characters above 255 print as '?' and tabs as spaces, where Word's export keeps them.
        /// </summary>
        private static string Str(string s) =>
            "(" + new string(s.Select(ch => ch == '\t' ? ' ' : ch > 255 ? '?' : ch).ToArray())
                .Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)") + ")";

        private static IEnumerable<string> Wrap(string text, float width)
        {
            string line = null;
            foreach (var word in text.Split(' '))
            {
                if (line != null && Width(line + " " + word, FontSize) > width)
                {
                    yield return line;
                    line = null;
                }
                line = line == null ? word : line + " " + word;
            }
            yield return line ?? "";
        }

        internal static void Write(Document doc, Section section, string path)
        {
            var ps = section.PageSetup;
            var pages = new List<StringBuilder>();
            var blockPage = new Dictionary<object, int>();
            float y = 0, width = ps.PageWidth - ps.LeftMargin - ps.RightMargin;
            foreach (var block in doc.Blocks)
            {
                // A table comes out as text only, its cells joined by four spaces, without Word's
                // grid.
                var lines = block is Table table
                    ? table.RowList.SelectMany(r => Wrap(string.Join("    ", r.Cells.Select(c => c.Text)), width))
                    : Wrap(((Paragraph)block).Text, width);
                foreach (var line in lines)
                {
                    if (pages.Count == 0 || y - Leading < ps.BottomMargin)
                    {
                        pages.Add(new StringBuilder());
                        y = ps.PageHeight - ps.TopMargin;
                    }
                    y -= Leading;
                    if (!blockPage.ContainsKey(block))
                        blockPage[block] = pages.Count - 1;
                    pages[pages.Count - 1].Append($"BT /F1 {N(FontSize)} Tf {N(ps.LeftMargin)} {N(y + 3)} Td {Str(line)} Tj ET\n");
                }
            }
            if (pages.Count == 0)
                pages.Add(new StringBuilder());

            // The primary footer and header shapes go on every page, even with
            // DifferentFirstPageHeaderFooter set, which Word would honour.
            var footer = section.Footers[WdHeaderFooterIndex.wdHeaderFooterPrimary];
            var shapes = section.Headers[WdHeaderFooterIndex.wdHeaderFooterPrimary].Shapes
                .Select(s => (s, page: -1))
                .Concat(doc.Shapes.Select(s => (s, page: s.Anchor?.Item != null && blockPage.TryGetValue(s.Anchor.Item, out int p) ? p : 0)))
                .ToList();
            var objects = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>", null, "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>" };
            var kids = new List<string>();
            for (int i = 0; i < pages.Count; i++)
            {
                var content = pages[i];
                string footerText = footer.Text.Replace(Marks.PageField.ToString(), (i + 1).ToString())
                    .Replace(Marks.NumPagesField.ToString(), pages.Count.ToString());
                if (footerText.Length > 0)
                {
                    float x = footer.ParagraphFormat.Alignment == WdParagraphAlignment.wdAlignParagraphCenter
                        ? (ps.PageWidth - Width(footerText, FontSize)) / 2 : ps.LeftMargin;
                    content.Append($"BT /F1 {N(FontSize)} Tf {N(x)} {N(ps.BottomMargin / 2)} Td {Str(footerText)} Tj ET\n");
                }
                var states = new StringBuilder();
                foreach (var (shape, page) in shapes.Where(sp => sp.page < 0 || sp.page == i))
                {
                    float w = Width(shape.Text, shape.FontSize), h = shape.FontSize;
                    float left = shape.Left == (float)WdShapePosition.wdShapeCenter ? (ps.PageWidth - w) / 2
                        : shape.Left + (shape.RelativeHorizontalPosition == WdRelativeHorizontalPosition.wdRelativeHorizontalPositionPage ? 0 : ps.LeftMargin);
                    float top = shape.Top == (float)WdShapePosition.wdShapeCenter ? (ps.PageHeight - h) / 2
                        : shape.Top + (shape.RelativeVerticalPosition == WdRelativeVerticalPosition.wdRelativeVerticalPositionPage ? 0 : ps.TopMargin);
                    // Word turns shapes clockwise; PDF angles run counterclockwise.
                    double a = -shape.Rotation * Math.PI / 180;
                    string gs = "GS" + states.Length;
                    states.Append($"/{gs} << /ca {N(1 - shape.Fill.Transparency)} >> ");
                    content.Append($"q /{gs} gs {N(Math.Cos(a))} {N(Math.Sin(a))} {N(-Math.Sin(a))} {N(Math.Cos(a))} {N(left + w / 2)} {N(ps.PageHeight - top - h / 2)} cm " +
                        $"BT /F1 {N(h)} Tf {N(-w / 2)} {N(-h * 0.35)} Td {Str(shape.Text)} Tj ET Q\n");
                }
                kids.Add($"{objects.Count + 1} 0 R");
                objects.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {N(ps.PageWidth)} {N(ps.PageHeight)}] " +
                    $"/Resources << /Font << /F1 3 0 R >> /ExtGState << {states}>> >> /Contents {objects.Count + 2} 0 R >>");
                objects.Add($"<< /Length {content.Length} >>\nstream\n{content}endstream");
            }
            objects[1] = $"<< /Type /Pages /Kids [{string.Join(" ", kids)}] /Count {pages.Count} >>";

            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objects.Count; i++)
            {
                offsets.Add(pdf.Length);
                pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
            }
            int xref = pdf.Length;
            pdf.Append($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
            foreach (int offset in offsets)
                pdf.Append(offset.ToString("D10")).Append(" 00000 n \n");
            pdf.Append($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
            File.WriteAllBytes(path, Encoding.GetEncoding(28591).GetBytes(pdf.ToString()));
        }
    }
}
