/*
 * Page and X/Y point of a signature, used in both signing and verification.
 */
namespace CertificateServer.Models
{
    public class SignaturePosition
    {
        public int Page { get; set; }
        public float X { get; set; }
        public float Y { get; set; }
    }
}
