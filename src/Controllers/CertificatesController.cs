/*
 * Exposes two endpoints that turn X.509 certificates into CertificateInfo summaries. GET
 * api/Certificates reads every certificate in the local machine's personal store. POST
 * api/CertFromFile loads one certificate from a Base64 file with an optional password. Both paths
 * pass each certificate to SignatureService.CacheCertificate before building its summary, using a
 * one-element collection as the chain. Every step and failure is written through ILogService.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Mvc;
using CertificateServer.Services;
using CertificateServer.Models;

namespace CertificateServer.Controllers
{
    [ApiController]
    [Route("api")]
    public class CertificatesController : ControllerBase
    {
        private readonly SignatureService _signatureService;
        private readonly ILogService _logService;

        public CertificatesController(SignatureService signatureService, ILogService logService)
        {
            _signatureService = signatureService;
            _logService = logService;
        }

        [HttpGet("Certificates")]
        public ActionResult<IEnumerable<CertificateInfo>> GetCertificates()
        {
            try
            {
                _logService.Log("Primljen zahtjev za dohvat certifikata");

                // The LocalMachine My store is opened read-only. The using block disposes it even
                // when an exception jumps to the catch, so the explicit Close below only runs on
                // the success path.
                using (X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine))
                {
                    store.Open(OpenFlags.ReadOnly);
                    var certificates = new List<CertificateInfo>();

                    _logService.Log($"Pronađeno {store.Certificates.Count} certifikata u Windows Certificate Store-u");

                    foreach (var cert in store.Certificates)
                    {
                        // The collection passed as the chain holds only the certificate itself. No
                        // issuer certificates are looked up here.
                        var chain = new X509Certificate2Collection { cert };
                        _signatureService.CacheCertificate(cert, chain);

                        certificates.Add(new CertificateInfo
                        {
                            SubjectName = cert.SubjectName.Name,
                            IssuerName = cert.IssuerName.Name,
                            ValidFrom = cert.NotBefore.ToString("yyyy-MM-dd"),
                            ValidTo = cert.NotAfter.ToString("yyyy-MM-dd"),
                            Thumbprint = cert.Thumbprint,
                            HasPrivateKey = cert.HasPrivateKey
                        });
                    }

                    store.Close();
                    _logService.Log("Certifikati su uspješno dohvaćeni i poslani");
                    return certificates;
                }
            }
            catch (Exception ex)
            {
                _logService.Log($"GREŠKA prilikom dohvata certifikata: {ex.Message}");
                // Any failure, including a store that cannot be opened, returns 500 with a fixed
                // message. The exception text goes only to the log.
                return StatusCode(500, "Greška prilikom dohvata certifikata");
            }
        }

        [HttpPost("CertFromFile")]
        public ActionResult<CertificateInfo> GetCertificateFromFile([FromBody] CertificateFileRequest request)
        {
            try
            {
                _logService.Log("Učitavam certifikat iz datoteke");

                // Konverzija Base64 u byte array
                byte[] certBytes;
                // The bare catch covers both malformed Base64 and a null FileContent. Either case
                // answers 400 before any certificate parsing.
                try
                {
                    certBytes = Convert.FromBase64String(request.FileContent);
                }
                catch
                {
                    _logService.Log("Greška: Neispravan Base64 format");
                    return BadRequest("Neispravan Base64 format certifikata");
                }

                // Učitaj certifikat
                X509Certificate2 cert = new X509Certificate2(certBytes, request.Password);

                // Password may be null. A wrong password or unreadable data throws from the
                // X509Certificate2 constructor, and the outer catch turns it into a 400.
                // Certificates without a private key are rejected here and never cached.
                if (!cert.HasPrivateKey)
                {
                    _logService.Log("Nije pronađen certifikat s privatnim ključem");
                    return BadRequest("Nije pronađen certifikat s privatnim ključem");
                }

                // Cache-iraj certifikat za kasnije korištenje
                var chain = new X509Certificate2Collection { cert };
                _signatureService.CacheCertificate(cert, chain);

                // Uses the same field mapping as GetCertificates, so both endpoints return
                // identical summaries for the same certificate.
                var certInfo = new CertificateInfo
                {
                    SubjectName = cert.SubjectName.Name,
                    IssuerName = cert.IssuerName.Name,
                    ValidFrom = cert.NotBefore.ToString("yyyy-MM-dd"),
                    ValidTo = cert.NotAfter.ToString("yyyy-MM-dd"),
                    Thumbprint = cert.Thumbprint,
                    HasPrivateKey = cert.HasPrivateKey
                };

                _logService.Log($"Certifikat uspješno učitan: {certInfo.SubjectName}");
                return certInfo;
            }
            catch (Exception ex)
            {
                _logService.Log($"Greška pri učitavanju certifikata: {ex.Message}");
                // Unlike GetCertificates, errors here are reported as 400 and carry the raw
                // exception message.
                return BadRequest(ex.Message);
            }
        }
    }
}
