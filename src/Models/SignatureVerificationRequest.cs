/*
 * Body of POST api/VerifySignature, holding only the Base64 PDF.
 */
namespace CertificateServer.Models
{
    public class SignatureVerificationRequest
    {
        public string PdfContent { get; set; }
    }
}
