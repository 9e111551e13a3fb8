/*
 * Shapes the verification result: a response holding an array of per-signature results plus a
 * count. Each result nests signer details with the signing time and a certificate summary extended
 * with validity and revocation flags. It also holds a breakdown of the document, certificate and
 * timestamp checks, with its own detailed certificate record.
 */
using System;

namespace CertificateServer.Models
{
    public class SignatureVerificationResponse
    {
        public SignatureValidationInfo[] Signatures { get; set; }
        /// <summary>
        /// Set separately from Signatures; the controller logs this count.
        /// </summary>
        public int TotalSignatures { get; set; }
    }

    public class SignatureValidationInfo
    {
        public bool IsValid { get; set; }
        public SignatureVerifyInfoWithTime SignatureInfo { get; set; }
        public CertificateValidationInfo Certificate { get; set; }
        public ValidationDetails ValidationDetails { get; set; }
    }

    public class SignatureVerifyInfo
    {
        public string Subject { get; set; }
        public string Issuer { get; set; }
        public string Reason { get; set; }
        public string Location { get; set; }
        public SignaturePosition Position { get; set; }
    }

    public class SignatureVerifyInfoWithTime : SignatureVerifyInfo
    {
        public string SigningTime { get; set; }
    }

    /// <summary>
    /// Inherits the string summary fields of CertificateInfo and adds two flags.
    /// </summary>
    public class CertificateValidationInfo : CertificateInfo
    {
        public bool IsValid { get; set; }
        public bool IsRevoked { get; set; }
    }

    public class CertificateDetails
    {
        public string Subject { get; set; }
        public string Issuer { get; set; }
        public string SerialNumber { get; set; }
        /// <summary>
        /// Nullable, so a missing validity date can stay null instead of defaulting to
        /// DateTime.MinValue.
        /// </summary>
        public DateTime? NotBefore { get; set; }
        public DateTime? NotAfter { get; set; }
        public bool IsRevoked { get; set; }
        public bool HasValidChain { get; set; }
        public int ChainLength { get; set; }
        public bool ValidSigningTime { get; set; }
        public string RevocationCheckMethod { get; set; }
    }

    public class ValidationDetails
    {
        public bool DocumentIntegrity { get; set; }
        public bool CertificateValidity { get; set; }
        public bool TimestampValidity { get; set; }
        public string ErrorMessage { get; set; }
        public CertificateDetails Certificate { get; set; }
    }
}
