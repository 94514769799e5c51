// Stand-in for the Word interop assembly (Microsoft.Office.Interop.Word): a hidden Word that opens
// the HTML part of an MHTML file as paragraphs and tables, takes the edits the add-in makes
// (deletions, margins, footer fields, text-effect shapes) and exports the result as a real PDF.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.Word
{
    public enum WdAlertLevel { wdAlertsNone = 0, wdAlertsAll = -1 }
    public enum WdInlineShapeType { wdInlineShapePicture = 3, wdInlineShapeLinkedPicture = 4 }
    public enum WdHeaderFooterIndex { wdHeaderFooterPrimary = 1, wdHeaderFooterFirstPage = 2 }
    public enum WdParagraphAlignment { wdAlignParagraphLeft = 0, wdAlignParagraphCenter = 1 }
    public enum WdCollapseDirection { wdCollapseEnd = 0, wdCollapseStart = 1 }
    public enum WdFieldType { wdFieldNumPages = 26, wdFieldPage = 33 }
    public enum WdExportFormat { wdExportFormatPDF = 17 }
    public enum WdExportOptimizeFor { wdExportOptimizeForPrint = 0 }
    public enum WdExportRange { wdExportAllDocument = 0 }
    public enum WdExportItem { wdExportDocumentContent = 0 }
    public enum WdExportCreateBookmarks { wdExportCreateNoBookmarks = 0 }
    public enum WdRelativeHorizontalPosition { wdRelativeHorizontalPositionMargin = 0, wdRelativeHorizontalPositionPage = 1 }
    public enum WdRelativeVerticalPosition { wdRelativeVerticalPositionMargin = 0, wdRelativeVerticalPositionPage = 1 }
    public enum WdShapePosition { wdShapeCenter = -999995 }

    public class Application
    {
        public Application() { Documents = new Documents(this); }

        public bool Visible { get; set; } = true;
        public WdAlertLevel DisplayAlerts { get; set; } = WdAlertLevel.wdAlertsAll;
        public bool ScreenUpdating { get; set; } = true;
        public Documents Documents { get; }

        public float CentimetersToPoints(float Centimeters) => Centimeters / 2.54f * 72f;

        /// <summary>
        /// Quit does nothing here, while Word closes the application.
        /// </summary>
        public void Quit(object SaveChanges) { }

        public void Quit(ref object SaveChanges, ref object OriginalFormat, ref object RouteDocument) { }
    }

    public class Documents
    {
        private readonly Application _app;
        internal Documents(Application app) { _app = app; }

        /// <summary>Opens the HTML part of an MHTML file.</summary>
        public Document Open(ref object FileName, bool ReadOnly = false, bool Visible = true)
        {
            // Only the text of the p and table elements between the first <html and the last
            // </html> is kept. ReadOnly and Visible are ignored, and the formatting, images and
            // other content that Word would open are dropped.
            string mht = File.ReadAllText((string)FileName);
            int start = mht.IndexOf("<html", StringComparison.OrdinalIgnoreCase);
            int end = mht.LastIndexOf("</html>", StringComparison.OrdinalIgnoreCase);
            if (start < 0 || end < start)
                throw new IOException("No HTML part in " + FileName);
            return new Document(_app, mht.Substring(start, end - start));
        }
    }

    /// <summary>1-based collection, as Word's are.</summary>
    public class WordCollection<T> : IEnumerable<T>
    {
        private readonly IList<T> _items;
        internal WordCollection(IList<T> items) { _items = items; }
        public int Count => _items.Count;
        public T this[int index] => _items[index - 1];
        public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Document
    {
        internal readonly List<object> Blocks = new List<object>();
        private readonly Section _section = new Section();

        internal Document(Application app, string html)
        {
            Application = app;
            foreach (Match m in Regex.Matches(html, @"<table\b[^>]*>(.*?)</table>|<p\b[^>]*>(.*?)</p>", RegexOptions.Singleline | RegexOptions.IgnoreCase))
            {
                if (!m.Groups[1].Success)
                {
                    Blocks.Add(new Paragraph(this, HtmlText(m.Groups[2].Value)));
                    continue;
                }
                var table = new Table(this);
                foreach (Match row in Regex.Matches(m.Groups[1].Value, @"<tr\b[^>]*>(.*?)</tr>", RegexOptions.Singleline | RegexOptions.IgnoreCase))
                    table.RowList.Add(new Row(table, Regex.Matches(row.Groups[1].Value, @"<t[dh]\b[^>]*>(.*?)</t[dh]>", RegexOptions.Singleline | RegexOptions.IgnoreCase)
                        .Cast<Match>().Select(c => new Cell(this, HtmlText(c.Groups[1].Value))).ToList()));
                Blocks.Add(table);
            }
        }

        private static string HtmlText(string html) =>
            Regex.Replace(WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]+>", "")), @"[ \t\r\n]+", " ").Trim(' ');

        public Application Application { get; }
        public PageSetup PageSetup => _section.PageSetup;
        public WordCollection<Section> Sections => new WordCollection<Section>(new[] { _section });
        public WordCollection<Paragraph> Paragraphs => new WordCollection<Paragraph>(Blocks.OfType<Paragraph>().ToList());
        public WordCollection<Table> Tables => new WordCollection<Table>(Blocks.OfType<Table>().ToList());
        /// <summary>
        /// This collection is always empty here, while Word lists the document's inline pictures.
        /// </summary>
        public WordCollection<InlineShape> InlineShapes => new WordCollection<InlineShape>(new InlineShape[0]);
        public Shapes Shapes { get; } = new Shapes();
        public Fields Fields => new Fields(null);
        public Range Content => new Range(this, 0, Length(Blocks.Count));
        public Range Range(ref object Start, ref object End) => new Range(this, (int)Start, (int)End);

        /// <summary>Character position where block <paramref name="index"/> starts.</summary>
        internal int Length(int index) => Blocks.Take(index).Sum(b => Marks.TextOf(b).Length);

        /// <summary>
        /// Close does nothing here, while Word closes the document and saves it or not as
        /// SaveChanges says.
        /// </summary>
        public void Close(ref object SaveChanges, ref object OriginalFormat, ref object RouteDocument) { }

        public void ExportAsFixedFormat(string OutputFileName, WdExportFormat ExportFormat, bool OpenAfterExport,
            WdExportOptimizeFor OptimizeFor, WdExportRange Range, int From, int To, WdExportItem Item,
            bool IncludeDocProps, bool KeepIRM, WdExportCreateBookmarks CreateBookmarks, bool DocStructureTags,
            bool BitmapMissingFonts, bool UseISO19005_1, object FixedFormatExtClassPtr)
        {
            // Every export option except the output file name is ignored here, while Word honours
            // the format, range, OpenAfterExport and the rest.
            PdfExport.Write(this, _section, OutputFileName);
        }
    }

    public class Paragraph
    {
        private readonly Document _doc;
        internal Paragraph(Document doc, string text) { _doc = doc; Text = text; }
        internal string Text { get; set; }
        public Range Range => new Range(_doc, this);
    }

    public class Table
    {
        private readonly Document _doc;
        internal readonly List<Row> RowList = new List<Row>();
        internal Table(Document doc) { _doc = doc; }
        public WordCollection<Row> Rows => new WordCollection<Row>(RowList);
        public Cell Cell(int Row, int Column) => RowList[Row - 1].Cells[Column - 1];
        public Range Range => new Range(_doc, this);
        public void Delete() => _doc.Blocks.Remove(this);
    }

    public class Row
    {
        private readonly Table _table;
        internal readonly List<Cell> Cells;
        internal Row(Table table, List<Cell> cells) { _table = table; Cells = cells; }
        public void Delete() => _table.RowList.Remove(this);
    }

    public class Cell
    {
        private readonly Document _doc;
        internal Cell(Document doc, string text) { _doc = doc; Text = text; }
        internal string Text { get; set; }
        public Range Range => new Range(_doc, this);
    }

    /// <summary>
    /// A stretch of a document (a paragraph, table, cell or a span of positions) or of a
    /// header/footer story. Fields in a story are kept as one placeholder character each.
    /// </summary>
    public class Range
    {
        private readonly Document _doc;
        private readonly object _item;
        private readonly HeaderFooter _story;

        internal Range(Document doc, object item)
        {
            _doc = doc;
            _item = item;
            Start = item is Paragraph || item is Table ? doc.Length(doc.Blocks.IndexOf(item)) : 0;
            End = Start + Marks.TextOf(item).Length;
        }

        internal Range(Document doc, int start, int end) { _doc = doc; Start = start; End = end; }

        internal Range(HeaderFooter story, int start, int end) { _story = story; Start = start; End = end; }

        internal int Start { get; private set; }
        public int End { get; private set; }
        internal object Item => _item;

        public string Text
        {
            get
            {
                if (_story != null)
                    return _story.Text.Substring(Start, End - Start);
                // A body range made from positions, such as Content, has no item and so reads as
                // an empty string here, while Word returns the text of that span.
                return Marks.TextOf(_item);
            }
            set
            {
                // Only header and footer ranges take new text here, while Word replaces the text
                // of any range.
                _story.Text = _story.Text.Remove(Start, End - Start).Insert(Start, value ?? "");
                End = Start + (value ?? "").Length;
            }
        }

        public WordCollection<Paragraph> Paragraphs
        {
            get
            {
                var inside = new List<Paragraph>();
                int start = 0;
                foreach (var block in _doc.Blocks)
                {
                    int end = start + Marks.TextOf(block).Length;
                    // Only top-level paragraphs are found here, so paragraphs inside table cells,
                    // which Word includes, are skipped.
                    if (block is Paragraph p && start < End && end > Start)
                        inside.Add(p);
                    start = end;
                }
                return new WordCollection<Paragraph>(inside);
            }
        }

        /// <summary>
        /// For a body range this is a new object on each call, so an alignment set on it changes
        /// nothing, unlike Word.
        /// </summary>
        public ParagraphFormat ParagraphFormat => _story?.ParagraphFormat ?? new ParagraphFormat();
        public Fields Fields => new Fields(_story);

        /// <summary>
        /// This removes only the block the range was made from, so a range made from positions
        /// removes nothing, while Word deletes its text.
        /// </summary>
        public void Delete() => _doc.Blocks.Remove(_item);

        public void InsertAfter(string Text)
        {
            _story.Text = _story.Text.Insert(End, Text);
            End += Text.Length;
        }

        public void Collapse(WdCollapseDirection Direction)
        {
            if (Direction == WdCollapseDirection.wdCollapseEnd)
                Start = End;
            else
                End = Start;
        }
    }

    internal static class Marks
    {
        internal const char PageField = '\uE000', NumPagesField = '\uE001';

        /// <summary>Paragraph text ends with "\r", cell text and a table's end mark with "\r\a".</summary>
        internal static string TextOf(object item)
        {
            switch (item)
            {
                case Paragraph p: return p.Text + "\r";
                case Cell c: return c.Text + "\r\a";
                case Table t: return string.Concat(t.RowList.Select(r => string.Concat(r.Cells.Select(TextOf)) + "\r\a")) + "\r\a";
                default: return "";
            }
        }
    }

    public class ParagraphFormat
    {
        public WdParagraphAlignment Alignment { get; set; }
    }

    public class Fields
    {
        private readonly HeaderFooter _story;
        internal Fields(HeaderFooter story) { _story = story; }

        public void Add(Range Range, WdFieldType Type, ref object Text, bool PreserveFormatting)
        {
            // Text and PreserveFormatting are ignored and no field code is kept, unlike Word. The
            // range becomes one placeholder character, for PAGE when the type is wdFieldPage and
            // for NUMPAGES with any other type.
            Range.Text = (Type == WdFieldType.wdFieldPage ? Marks.PageField : Marks.NumPagesField).ToString();
        }

        /// <summary>PAGE and NUMPAGES are filled in per page when the document is exported.</summary>
        public void Update() { }
    }

    public class Section
    {
        public PageSetup PageSetup { get; } = new PageSetup();
        /// <summary>
        /// Only the primary and first-page stories exist here. Word also has
        /// wdHeaderFooterEvenPages, which gives a KeyNotFoundException in this dictionary.
        /// </summary>
        public IDictionary<WdHeaderFooterIndex, HeaderFooter> Headers { get; } = Stories();
        public IDictionary<WdHeaderFooterIndex, HeaderFooter> Footers { get; } = Stories();

        private static IDictionary<WdHeaderFooterIndex, HeaderFooter> Stories() =>
            Enum.GetValues(typeof(WdHeaderFooterIndex)).Cast<WdHeaderFooterIndex>().ToDictionary(index => index, index => new HeaderFooter());
    }

    public class HeaderFooter
    {
        internal string Text = "";
        internal readonly ParagraphFormat ParagraphFormat = new ParagraphFormat();
        public bool LinkToPrevious { get; set; } = true;
        public Range Range => new Range(this, 0, Text.Length);
        public Shapes Shapes { get; } = new Shapes();
    }

    /// <summary>Sizes in points; A4 with Word's default 2.54 cm margins.</summary>
    public class PageSetup
    {
        internal float PageWidth { get; set; } = 595.3f;
        internal float PageHeight { get; set; } = 841.9f;
        public float TopMargin { get; set; } = 72f;
        public float BottomMargin { get; set; } = 72f;
        public float LeftMargin { get; set; } = 72f;
        public float RightMargin { get; set; } = 72f;
        public int DifferentFirstPageHeaderFooter { get; set; }
    }

    public class InlineShape
    {
        public WdInlineShapeType Type { get; set; }
        public float ScaleHeight { get; set; } = 100f;
        public float ScaleWidth { get; set; } = 100f;
        public MsoTriState LockAspectRatio { get; set; }
    }

    public class Shapes : List<Shape>
    {
        /// <summary>A WordArt text shape; a shape in a document body shows on its anchor's page.</summary>
        public Shape AddTextEffect(MsoPresetTextEffect PresetTextEffect, string Text, string FontName, float FontSize,
            MsoTriState FontBold, MsoTriState FontItalic, float Left, float Top, ref object Anchor)
        {
            // The preset effect, font name, bold and italic are ignored here, while Word draws the
            // WordArt with them.
            var shape = new Shape { Text = Text, FontSize = FontSize, Left = Left, Top = Top, Anchor = Anchor as Range };
            Add(shape);
            return shape;
        }
    }

    public class Shape
    {
        internal string Text;
        internal float FontSize;
        internal Range Anchor;
        public float Left { get; set; }
        public float Top { get; set; }
        public float Rotation { get; set; }
        public FillFormat Fill { get; } = new FillFormat();
        public WdRelativeHorizontalPosition RelativeHorizontalPosition { get; set; }
        public WdRelativeVerticalPosition RelativeVerticalPosition { get; set; }
    }

    public class FillFormat
    {
        /// <summary>0 opaque to 1 clear.</summary>
        public float Transparency { get; set; }
    }
}
