/*
 * Body of POST api/CertFromFile: the Base64 certificate file and its password.
 */
namespace CertificateServer.Models
{
    public class CertificateFileRequest
    {
        public string FileContent { get; set; }  // Base64
        public string Password { get; set; }     // Opcionalan password
    }
}
