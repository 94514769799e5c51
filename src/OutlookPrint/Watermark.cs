using System;
using Microsoft.Office.Core;
using Word = Microsoft.Office.Interop.Word;

namespace OutlookPrint
{
    /// <summary>
    /// Puts a watermark text shape on the document's pages.
    /// </summary>
    public static class Watermark
    {
        /// <summary>
        /// opacity runs from 0 to 100 (100 darkest), orientation is the clockwise rotation in
        /// degrees, fontSize is in points. left and top are points from the page's left and top
        /// edges and are ignored when centerOnPage is set. The shape goes into every section's
        /// primary header so it repeats on each page; with firstPageOnly it goes into the body,
        /// anchored to the first paragraph, so only page 1 has it. The first-page header is not
        /// used because the footer code turns DifferentFirstPageHeaderFooter off.
        /// </summary>
        public static void InsertWatermark(Word.Document doc, string text, int opacity, int orientation, int fontSize,
            int left, int top, bool firstPageOnly, bool centerOnPage)
        {
            Logging.Log.Info("InsertWatermark() called");
            if (firstPageOnly)
            {
                object anchor = doc.Paragraphs.Count > 0 ? doc.Paragraphs[1].Range : Type.Missing;
                AddShape(doc.Shapes, text, opacity, orientation, fontSize, left, top, centerOnPage, anchor);
                return;
            }
            foreach (Word.Section section in doc.Sections)
                AddShape(section.Headers[Word.WdHeaderFooterIndex.wdHeaderFooterPrimary].Shapes,
                    text, opacity, orientation, fontSize, left, top, centerOnPage, Type.Missing);
        }

        private static void AddShape(Word.Shapes shapes, string text, int opacity, int orientation, int fontSize,
            int left, int top, bool centerOnPage, object anchor)
        {
            Word.Shape shape = shapes.AddTextEffect(MsoPresetTextEffect.msoTextEffect1, text, "Arial", fontSize,
                MsoTriState.msoFalse, MsoTriState.msoFalse, 0, 0, ref anchor);
            shape.Fill.Transparency = 1f - opacity / 100f;
            shape.Rotation = orientation;
            shape.RelativeHorizontalPosition = Word.WdRelativeHorizontalPosition.wdRelativeHorizontalPositionPage;
            shape.RelativeVerticalPosition = Word.WdRelativeVerticalPosition.wdRelativeVerticalPositionPage;
            shape.Left = centerOnPage ? (float)Word.WdShapePosition.wdShapeCenter : left;
            shape.Top = centerOnPage ? (float)Word.WdShapePosition.wdShapeCenter : top;
        }
    }
}
