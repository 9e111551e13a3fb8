// Stand-in for iText 7 (iText.Layout): only the members that SignatureService calls,
// each handing on to iTextSharp.LGPLv2.Core.
using iText.Kernel.Colors;
using iText.Kernel.Font;
using iText.Kernel.Pdf;
using iText.Kernel.Pdf.Xobject;
using iText.Layout.Element;
using Sharp = iTextSharp.text.pdf;

namespace iText.Layout.Element
{
    public class Paragraph
    {
        internal string Text { get; }
        internal PdfFont Font { get; private set; }
        internal float FontSize { get; private set; } = 12;
        internal bool Bold { get; private set; }
        internal Color FontColor { get; private set; } = ColorConstants.BLACK;
        internal float Left { get; private set; }
        internal float Bottom { get; private set; }
        internal float Width { get; private set; }

        public Paragraph(string text)
        {
            Text = text;
        }

        public Paragraph SetFont(PdfFont font)
        {
            Font = font;
            return this;
        }

        public Paragraph SetFontSize(float fontSize)
        {
            FontSize = fontSize;
            return this;
        }

        public Paragraph SetBold()
        {
            Bold = true;
            return this;
        }

        public Paragraph SetFontColor(Color fontColor)
        {
            FontColor = fontColor;
            return this;
        }

        public Paragraph SetFixedPosition(float left, float bottom, float width)
        {
            Left = left;
            Bottom = bottom;
            Width = width;
            return this;
        }
    }
}

namespace iText.Layout
{
    public class Canvas
    {
        private readonly Sharp.PdfContentByte _content;

        public Canvas(PdfFormXObject xObject, PdfDocument document)
        {
            _content = xObject.Template;
        }

        // Odlomak se piše redak po redak ("\n"), prelama se unutar širine, a dno bloka je na zadanoj visini
        public Canvas Add(Paragraph paragraph)
        {
            // A paragraph with no SetFont call throws a NullReferenceException here, unlike iText
            // 7, which falls back to its default Helvetica.
            var font = new iTextSharp.text.Font(paragraph.Font.BaseFont, paragraph.FontSize,
                paragraph.Bold ? iTextSharp.text.Font.BOLD : iTextSharp.text.Font.NORMAL, paragraph.FontColor.BaseColor);
            var text = paragraph.Text.Replace("\r", "");
            var leading = new iTextSharp.text.Phrase(text, font).Leading;
            var descent = -paragraph.Font.BaseFont.GetFontDescriptor(Sharp.BaseFont.DESCENT, paragraph.FontSize);
            var right = paragraph.Left + paragraph.Width;

            // Prvi prolaz samo mjeri visinu teksta
            var measure = new Sharp.ColumnText(_content);
            var top = paragraph.Bottom + 10000;
            measure.SetSimpleColumn(new iTextSharp.text.Phrase(text, font), paragraph.Left, paragraph.Bottom, right, top,
                leading, iTextSharp.text.Element.ALIGN_LEFT);
            measure.Go(true);
            var height = top - measure.YLine;

            var column = new Sharp.ColumnText(_content);
            column.SetSimpleColumn(new iTextSharp.text.Phrase(text, font), paragraph.Left, paragraph.Bottom - leading, right,
                paragraph.Bottom + descent + height, leading, iTextSharp.text.Element.ALIGN_LEFT);
            column.Go();
            return this;
        }
    }
}
