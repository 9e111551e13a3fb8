/*
 * Handles POST api/Signature. It decodes the Base64 PDF and passes the bytes, certificate
 * thumbprint, position and signature details to SignatureService.SignPdf. It returns the signed
 * PDF re-encoded as Base64. Only a FormatException during decoding is mapped to a 400 here.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Mvc;
using CertificateServer.Models;
using CertificateServer.Services;

namespace CertificateServer.Controllers
{
    [ApiController]
    [Route("api/[controller]")]
    public class SignatureController : ControllerBase
    {
        private readonly SignatureService _signatureService;
        private readonly ILogService _logService;

        public SignatureController(SignatureService signatureService, ILogService logService)
        {
            _signatureService = signatureService;
            _logService = logService;
        }

        [HttpPost]
        public ActionResult<string> SignPdf([FromBody] SignatureRequest request)
        {
            _logService.Log($"Primljen zahtjev za potpisivanje PDF-a (certifikat: {request.CertificateThumbprint})");

            // Konverzija Base64 u byte array
            byte[] pdfBytes;
            try
            {
                // A malformed string ends the request with 400 before the service is called.
                pdfBytes = Convert.FromBase64String(request.PdfContent);
            }
            catch (FormatException)
            {
                _logService.Log("Greška: Neispravan Base64 format PDF dokumenta");
                return BadRequest("Neispravan Base64 format PDF dokumenta");
            }
            // Sizes are logged in whole KB by integer division: 1500 bytes shows as 1 KB, and
            // anything under 1024 bytes shows as 0 KB.
            _logService.Log($"PDF uspješno dekodiran, veličina: {pdfBytes.Length / 1024} KB");

            // Potpisivanje PDF-a
            _logService.Log("Započinjem potpisivanje PDF-a...");
            // Position and SignatureInfo are forwarded unchanged, with no null or range checks at
            // this level.
            var signedPdfBytes = _signatureService.SignPdf(pdfBytes, request.CertificateThumbprint, request.Position, request.SignatureInfo);
            _logService.Log($"PDF uspješno potpisan, nova veličina: {signedPdfBytes.Length / 1024} KB");

            // Konverzija natrag u Base64
            var signedBase64 = Convert.ToBase64String(signedPdfBytes);
            _logService.Log("Potpisani PDF je kodiran i vraćen klijentu");

            return signedBase64;
        }
    }
}
