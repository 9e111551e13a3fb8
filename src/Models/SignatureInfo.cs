/*
 * Reason, location and contact text passed through to SignatureService.SignPdf.
 */
namespace CertificateServer.Models
{
    public class SignatureInfo
    {
        public string Reason { get; set; }
        public string Location { get; set; }
        public string Contact { get; set; }
    }
}
