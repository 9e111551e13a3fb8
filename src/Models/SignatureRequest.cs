/*
 * Body of POST api/Signature: Base64 PDF, signing certificate thumbprint, position and signature
 * details.
 */
namespace CertificateServer.Models
{
    public class SignatureRequest
    {
        public string PdfContent { get; set; }
        public string CertificateThumbprint { get; set; }
        public SignaturePosition Position { get; set; }
        public SignatureInfo SignatureInfo { get; set; }
    }
}
