// Stand-in for iText 7 (iText.Kernel): only the members that SignatureService calls,
// each handing on to iTextSharp.LGPLv2.Core.
using System;
using Sharp = iTextSharp.text.pdf;

namespace iText.Kernel.Pdf
{
    public class PdfReader : IDisposable
    {
        private readonly string _path;
        private bool _unethicalReading;
        private Sharp.PdfReader _reader;

        public PdfReader(string path)
        {
            _path = path;
        }

        public PdfReader SetUnethicalReading(bool unethicalReading)
        {
            _unethicalReading = unethicalReading;
            return this;
        }

        // Datoteka se otvara tek kad je zatraže PdfDocument ili PdfSigner, nakon SetUnethicalReading
        internal Sharp.PdfReader Reader
        {
            get
            {
                if (_reader == null)
                {
                    // This flag is static in iTextSharp, so it is set for every reader opened in
                    // the process, not only this one as in iText 7. A later reader opened without
                    // SetUnethicalReading resets it.
                    Sharp.PdfReader.AllowOpenWithFullPermissions = _unethicalReading;
                    _reader = new Sharp.PdfReader(_path);
                }
                return _reader;
            }
        }

        public void Dispose()
        {
            _reader?.Close();
            _reader = null;
        }
    }

    public class StampingProperties
    {
        internal bool AppendMode { get; private set; }

        public StampingProperties UseAppendMode()
        {
            AppendMode = true;
            return this;
        }

        // iTextSharp u načinu dodavanja (append) zadržava enkripciju dokumenta
        public StampingProperties PreserveEncryption()
        {
            return this;
        }
    }

    public class PdfDocument : IDisposable
    {
        private readonly PdfReader _reader;
        internal Sharp.PdfReader Reader { get; }

        public PdfDocument(PdfReader reader)
        {
            _reader = reader;
            Reader = reader.Reader;
        }

        public int GetNumberOfPages() => Reader.NumberOfPages;

        public PdfPage GetPage(int pageNumber) => new PdfPage(Reader, pageNumber);

        public int GetPageNumber(PdfPage page) => page.Number;

        public void Dispose()
        {
            _reader.Dispose();
        }
    }

    public class PdfPage
    {
        private readonly Sharp.PdfReader _reader;
        internal int Number { get; }

        internal PdfPage(Sharp.PdfReader reader, int number)
        {
            _reader = reader;
            Number = number;
        }

        public Geom.Rectangle GetPageSize() => Geom.Rectangle.From(_reader.GetPageSize(Number));
    }

    // Tekstni PDF objekt; kao u iText 7, Equals ga ne uspoređuje s običnim stringom
    public class PdfString
    {
        private readonly string _value;

        public PdfString(string value)
        {
            _value = value;
        }

        public string ToUnicodeString() => _value;
    }

    // Polje od četiri broja (BBox, Rect) kakvo iText 7 vraća za pravokutnike
    public class PdfArray
    {
        private readonly iTextSharp.text.Rectangle _rectangle;

        internal PdfArray(iTextSharp.text.Rectangle rectangle)
        {
            _rectangle = rectangle;
        }

        public Geom.Rectangle ToRectangle() => Geom.Rectangle.From(_rectangle);
    }
}

namespace iText.Kernel.Pdf.Xobject
{
    public class PdfFormXObject
    {
        internal Sharp.PdfTemplate Template { get; }

        internal PdfFormXObject(Sharp.PdfTemplate template)
        {
            Template = template;
        }

        public PdfArray GetBBox() => new PdfArray(Template.BoundingBox);
    }
}

namespace iText.Kernel.Pdf.Annot
{
    public class PdfWidgetAnnotation
    {
        private readonly Sharp.PdfDictionary _widget;
        private readonly PdfPage _page;

        internal PdfWidgetAnnotation(Sharp.PdfDictionary widget, PdfPage page)
        {
            _widget = widget;
            _page = page;
        }

        public PdfPage GetPage() => _page;

        public PdfArray GetRectangle() => new PdfArray(
            Sharp.PdfReader.GetNormalizedRectangle((Sharp.PdfArray)Sharp.PdfReader.GetPdfObject(_widget.Get(Sharp.PdfName.Rect))));
    }
}

namespace iText.Kernel.Pdf.Canvas
{
    public class PdfCanvas
    {
        private readonly Sharp.PdfContentByte _content;

        /// <summary>
        /// The document argument is ignored in this stub. Drawing goes straight into the template's
        /// content.
        /// </summary>
        public PdfCanvas(Xobject.PdfFormXObject xObject, PdfDocument document)
        {
            _content = xObject.Template;
        }

        public PdfCanvas SetLineWidth(float lineWidth)
        {
            _content.SetLineWidth(lineWidth);
            return this;
        }

        public PdfCanvas SetStrokeColorGray(float gray)
        {
            _content.SetGrayStroke(gray);
            return this;
        }

        public PdfCanvas Rectangle(float x, float y, float width, float height)
        {
            _content.Rectangle(x, y, width, height);
            return this;
        }

        public PdfCanvas Stroke()
        {
            _content.Stroke();
            return this;
        }
    }
}

namespace iText.Kernel.Geom
{
    public class Rectangle
    {
        private readonly float _x, _y, _width, _height;

        public Rectangle(float x, float y, float width, float height)
        {
            _x = x;
            _y = y;
            _width = width;
            _height = height;
        }

        public float GetX() => _x;
        public float GetY() => _y;
        public float GetLeft() => _x;
        public float GetBottom() => _y;
        public float GetWidth() => _width;
        public float GetHeight() => _height;

        internal static Rectangle From(iTextSharp.text.Rectangle rectangle) =>
            new Rectangle(rectangle.Left, rectangle.Bottom, rectangle.Width, rectangle.Height);

        internal iTextSharp.text.Rectangle ToSharp() =>
            new iTextSharp.text.Rectangle(_x, _y, _x + _width, _y + _height);
    }
}

namespace iText.Kernel.Font
{
    public class PdfFont
    {
        internal Sharp.BaseFont BaseFont { get; }

        internal PdfFont(Sharp.BaseFont baseFont)
        {
            BaseFont = baseFont;
        }
    }

    public static class PdfFontFactory
    {
        public enum EmbeddingStrategy
        {
            PREFER_EMBEDDED
        }

        // Ugrađeni (standardni) fontovi poput Helvetice ostaju neugrađeni, kao i u iText 7
        public static PdfFont CreateFont(string fontProgram, string encoding, EmbeddingStrategy embeddingStrategy) =>
            new PdfFont(Sharp.BaseFont.CreateFont(fontProgram, encoding, Sharp.BaseFont.EMBEDDED));
    }
}

namespace iText.Kernel.Colors
{
    public class Color
    {
        internal iTextSharp.text.BaseColor BaseColor { get; }

        internal Color(iTextSharp.text.BaseColor baseColor)
        {
            BaseColor = baseColor;
        }
    }

    public static class ColorConstants
    {
        public static readonly Color BLACK = new Color(new iTextSharp.text.BaseColor(0, 0, 0));
    }
}
