// Stand-in for iText 7 (iText.Forms): only the members that SignatureService calls,
// each handing on to iTextSharp.LGPLv2.Core.
using System.Collections.Generic;
using System.Linq;
using iText.Forms.Fields;
using iText.Kernel.Pdf;
using iText.Kernel.Pdf.Annot;
using Sharp = iTextSharp.text.pdf;

namespace iText.Forms
{
    public class PdfAcroForm
    {
        private readonly Sharp.PdfReader _reader;

        private PdfAcroForm(Sharp.PdfReader reader)
        {
            _reader = reader;
        }

        /// <summary>
        /// createIfNotExist is ignored and a form is always returned, while iText 7 gives null for
        /// false when the document has no AcroForm.
        /// </summary>
        public static PdfAcroForm GetAcroForm(PdfDocument document, bool createIfNotExist) => new PdfAcroForm(document.Reader);

        // Kao u iText 7: rječnik naziv -> polje, potpisna polja kao PdfSignatureFormField
        public IDictionary<string, PdfFormField> GetFormFields()
        {
            var fields = _reader.AcroFields;
            return fields.Fields.ToDictionary(field => field.Key,
                field => fields.GetFieldType(field.Key) == Sharp.AcroFields.FIELD_TYPE_SIGNATURE
                    ? new PdfSignatureFormField(_reader, field.Key, field.Value)
                    : new PdfFormField(_reader, field.Key, field.Value));
        }
    }
}

namespace iText.Forms.Fields
{
    public class PdfFormField
    {
        private readonly Sharp.PdfReader _reader;
        private readonly string _name;
        private readonly Sharp.AcroFields.Item _item;

        internal PdfFormField(Sharp.PdfReader reader, string name, Sharp.AcroFields.Item item)
        {
            _reader = reader;
            _name = name;
            _item = item;
        }

        public PdfString GetFieldName() => new PdfString(_name);

        public IList<PdfWidgetAnnotation> GetWidgets() => Enumerable.Range(0, _item.Size)
            .Select(i => new PdfWidgetAnnotation(_item.GetWidget(i), new PdfPage(_reader, _item.GetPage(i))))
            .ToList();
    }

    public class PdfSignatureFormField : PdfFormField
    {
        internal PdfSignatureFormField(Sharp.PdfReader reader, string name, Sharp.AcroFields.Item item)
            : base(reader, name, item)
        {
        }
    }
}
