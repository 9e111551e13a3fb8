// Stand-in for iText 7 (iText.Signatures): only the members that SignatureService calls,
// each handing on to iTextSharp.LGPLv2.Core.
using System;
using System.Collections.Generic;
using System.IO;
using iText.Kernel.Font;
using iText.Kernel.Geom;
using iText.Kernel.Pdf;
using iText.Kernel.Pdf.Xobject;
using Org.BouncyCastle.X509;
using Sharp = iTextSharp.text.pdf;

namespace iText.Signatures
{
    public interface IExternalSignature : Sharp.security.IExternalSignature
    {
    }

    public static class DigestAlgorithms
    {
        public static string GetAllowedDigest(string name) => Sharp.security.DigestAlgorithms.GetAllowedDigests(name);

        public static string GetDigest(string oid) => Sharp.security.DigestAlgorithms.GetDigest(oid);
    }

    public class PdfSigner
    {
        public const int NOT_CERTIFIED = Sharp.PdfSignatureAppearance.NOT_CERTIFIED;

        public enum CryptoStandard
        {
            CADES
        }

        private readonly Stream _outputStream;
        private readonly PdfDocument _document;
        private readonly PdfSignatureAppearance _appearance;

        public PdfSigner(PdfReader reader, Stream outputStream, StampingProperties properties)
        {
            _outputStream = outputStream;
            _document = new PdfDocument(reader);
            var stamper = Sharp.PdfStamper.CreateSignature(_document.Reader, outputStream, '\0', null, properties.AppendMode);
            _appearance = new PdfSignatureAppearance(stamper.SignatureAppearance);
        }

        public void SetCertificationLevel(int certificationLevel)
        {
            _appearance.Appearance.CertificationLevel = certificationLevel;
        }

        public void SetFieldName(string fieldName)
        {
            _appearance.FieldName = fieldName;
        }

        public PdfSignatureAppearance GetSignatureAppearance() => _appearance;

        public PdfDocument GetDocument() => _document;

        // Potpisuje (CAdES) i zatvara izlazni tok, tako da je potpisana datoteka gotova
        public void SignDetached(IExternalSignature externalSignature, X509Certificate[] chain,
            ICollection<Sharp.security.ICrlClient> crlList, Sharp.IOcspClient ocspClient, Sharp.ITsaClient tsaClient,
            int estimatedSize, CryptoStandard sigtype)
        {
            using (_outputStream)
            using (_document)
            {
                // The sigtype argument is ignored, and CAdES is always used.
                Sharp.security.MakeSignature.SignDetached(_appearance.Appearance, externalSignature, chain,
                    crlList, ocspClient, tsaClient, estimatedSize, Sharp.security.CryptoStandard.Cades);
            }
        }
    }

    public class PdfSignatureAppearance
    {
        public enum RenderingMode
        {
            DESCRIPTION
        }

        private int _pageNumber;
        private Rectangle _pageRect;
        internal Sharp.PdfSignatureAppearance Appearance { get; }
        internal string FieldName { get; set; }

        internal PdfSignatureAppearance(Sharp.PdfSignatureAppearance appearance)
        {
            Appearance = appearance;
            // Bez toga iTextSharp preko potpisa crta i vlastiti sloj "Signature Not Verified"
            Appearance.Acro6Layers = true;
        }

        public PdfSignatureAppearance SetLayer2Font(PdfFont font)
        {
            Appearance.Layer2Font = new iTextSharp.text.Font(font.BaseFont);
            return this;
        }

        public PdfSignatureAppearance SetPageNumber(int pageNumber)
        {
            _pageNumber = pageNumber;
            return SetVisible();
        }

        public PdfSignatureAppearance SetPageRect(Rectangle pageRect)
        {
            _pageRect = pageRect;
            return SetVisible();
        }

        // Potpis postaje vidljiv kad su poznati i stranica i pravokutnik
        private PdfSignatureAppearance SetVisible()
        {
            if (_pageNumber > 0 && _pageRect != null)
            {
                // FieldName is passed on only at the moment both page and rectangle are known, so
                // SetFieldName must come before SetPageNumber and SetPageRect in this stub. iText
                // 7 reads the field name when it signs.
                Appearance.SetVisibleSignature(_pageRect.ToSharp(), _pageNumber, FieldName);
            }
            return this;
        }

        public PdfSignatureAppearance SetRenderingMode(RenderingMode renderingMode)
        {
            // The argument is ignored, and the description rendering is always used.
            Appearance.Render = Sharp.PdfSignatureAppearance.SignatureRender.Description;
            return this;
        }

        public PdfSignatureAppearance SetSignatureCreator(string signatureCreator)
        {
            Appearance.SignatureCreator = signatureCreator;
            return this;
        }

        public PdfSignatureAppearance SetReason(string reason)
        {
            Appearance.Reason = reason;
            return this;
        }

        public PdfSignatureAppearance SetLocation(string location)
        {
            Appearance.Location = location;
            return this;
        }

        public PdfSignatureAppearance SetContact(string contact)
        {
            Appearance.Contact = contact;
            return this;
        }

        public PdfFormXObject GetLayer2() => new PdfFormXObject(Appearance.GetLayer(2));
    }

    public class SignatureUtil
    {
        private readonly Sharp.AcroFields _fields;

        public SignatureUtil(PdfDocument document)
        {
            _fields = document.Reader.AcroFields;
        }

        public IList<string> GetSignatureNames() => _fields.GetSignatureNames();

        public Sharp.PdfDictionary GetSignature(string name) => _fields.GetSignatureDictionary(name);

        public bool SignatureCoversWholeDocument(string name) => _fields.SignatureCoversWholeDocument(name);

        public PdfPKCS7 ReadSignatureData(string name)
        {
            var pkcs7 = _fields.VerifySignature(name);
            return pkcs7 == null ? null : new PdfPKCS7(pkcs7);
        }
    }

    public class PdfPKCS7
    {
        private readonly Sharp.PdfPkcs7 _pkcs7;

        internal PdfPKCS7(Sharp.PdfPkcs7 pkcs7)
        {
            _pkcs7 = pkcs7;
        }

        public DateTime GetSignDate() => _pkcs7.SignDate;

        public bool VerifySignatureIntegrityAndAuthenticity() => _pkcs7.Verify();

        public string GetReason() => _pkcs7.Reason;

        public string GetLocation() => _pkcs7.Location;

        public X509Certificate[] GetCertificates() => _pkcs7.Certificates;

        public X509Certificate GetSigningCertificate() => _pkcs7.SigningCertificate;
    }
}
