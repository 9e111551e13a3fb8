/*
 * Certificate summary returned by both certificate endpoints; ValidFrom and ValidTo hold
 * yyyy-MM-dd strings.
 */
namespace CertificateServer.Models
{
    public class CertificateInfo
    {
        public string SubjectName { get; set; }
        public string IssuerName { get; set; }
        public string ValidFrom { get; set; }
        public string ValidTo { get; set; }
        public string Thumbprint { get; set; }
        public bool HasPrivateKey { get; set; }
    }
}
