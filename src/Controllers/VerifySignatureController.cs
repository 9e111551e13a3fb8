/*
 * Handles POST api/VerifySignature. It decodes a Base64 PDF and returns the
 * SignatureVerificationResponse built by SignatureService.VerifySignatures, logging the decoded
 * size and the number of signatures found. Malformed Base64 yields 400. Any other exception yields
 * 500 with a fixed message, and the details go only to the log.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Mvc;
using CertificateServer.Services;
using CertificateServer.Models;

namespace CertificateServer.Controllers
{
    [ApiController]
    [Route("api/[controller]")]
    public class VerifySignatureController : ControllerBase
    {
        private readonly SignatureService _signatureService;
        private readonly ILogService _logService;

        public VerifySignatureController(SignatureService signatureService, ILogService logService)
        {
            _signatureService = signatureService;
            _logService = logService;
        }

        [HttpPost]
        public ActionResult<SignatureVerificationResponse> VerifySignature([FromBody] SignatureVerificationRequest request)
        {
            try
            {
                _logService.Log("Primljen zahtjev za verifikaciju potpisa PDF dokumenta");

                // Konverzija Base64 u byte array
                byte[] pdfBytes;
                // A null PdfContent throws ArgumentNullException rather than FormatException. It
                // therefore skips the inner catch and ends in the outer one as a 500.
                try
                {
                    pdfBytes = Convert.FromBase64String(request.PdfContent);
                    _logService.Log($"PDF uspješno dekodiran, veličina: {pdfBytes.Length / 1024} KB");
                }
                catch (FormatException)
                {
                    _logService.Log("Greška: Neispravan Base64 format PDF dokumenta");
                    return BadRequest("Neispravan Base64 format PDF dokumenta");
                }

                // Verificiranje potpisa
                _logService.Log("Započinjem verifikaciju potpisa...");
                var validationInfo = _signatureService.VerifySignatures(pdfBytes);
                // TotalSignatures is read from the response only for this log line. The response
                // object is returned as is.
                _logService.Log($"Verifikacija završena. Pronađeno {validationInfo.TotalSignatures} potpisa.");

                // Vraćanje rezultata verifikacije
                return validationInfo;
            }
            catch (Exception ex)
            {
                _logService.Log($"Greška prilikom verifikacije potpisa: {ex.Message}");
                return StatusCode(500, "Greška prilikom verifikacije potpisa");
            }
        }
    }
}
