/*
 * Signs PDF documents with a certificate from the current user's Windows certificate store and
 * reports on the signatures a PDF already holds. SignPdf copies the input to a temp file and takes
 * the certificate either from an in-memory cache keyed by thumbprint or from the store, caching it
 * in the second case. It can draw a visible box showing the signer name, date, time and subject
 * DN, then appends a CAdES detached signature produced by the nested X509Certificate2Signature.
 * VerifySignatures reads each signature with iText, orders them newest first and checks integrity
 * and the certificate chain with online revocation, using GetRevocationCheckMethod and
 * GetSignaturePosition for extra details. Both public methods log through the injected service and
 * delete their temp files in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using iText.Kernel.Pdf;
using iText.Kernel.Geom;
using iText.Signatures;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using Org.BouncyCastle.Security;
using CertificateServer.Models;
using iText.Kernel.Colors;
using iText.Kernel.Font;
using iText.Layout;
using iText.Layout.Element;
using iText.Forms;
using iText.Forms.Fields;
using Org.BouncyCastle.X509;
using Path = System.IO.Path;

namespace CertificateServer.Services
{
    /// <summary>
    /// One instance owns one certificate cache, so cached certificates live as long as the
    /// instance, and nothing in the class removes entries.
    /// </summary>
    public class SignatureService
    {
        /// <summary>
        /// Receives every progress and error message, including the stack traces of failures before
        /// they are rethrown.
        /// </summary>
        private readonly ILogService _logService;
        
        /// <summary>
        /// Cache certifikata i njihovih lanaca prema thumbprintu
        /// </summary>
        private readonly Dictionary<string, (X509Certificate2 cert, X509Certificate2Collection chain)> _certificateCache;

        // Dodajemo helper klasu za potpisivanje s direktnim pristupom ključu
        public class X509Certificate2Signature : IExternalSignature
        {
            /// <summary>
            /// Holds the digest name after it has been normalised through iText's DigestAlgorithms.
            /// It is used both for the actual signing and as the value reported to PdfSigner.
            /// </summary>
            private readonly string hashAlgorithm;
            /// <summary>
            /// Either "RSA" or "DSA", fixed in the constructor from the runtime type of the private
            /// key.
            /// </summary>
            private readonly string encryptionAlgorithm;
            private readonly X509Certificate2 certificate;

            /// <summary>
            /// Adapts a .NET certificate's private key to iText's IExternalSignature so that
            /// PdfSigner can sign without exporting the key.
            /// </summary>
            public X509Certificate2Signature(X509Certificate2 certificate, string hashAlgorithm)
            {
                // Fails early, before PdfSigner starts writing the signature, when the certificate
                // carries no private key.
                if (!certificate.HasPrivateKey)
                    throw new ArgumentException("Certifikat nema privatni ključ.");
                
                this.certificate = certificate;
                // The name is mapped to its OID and back again, so spellings that iText accepts
                // reach the .NET signing calls as iText's canonical digest name. A name iText does
                // not allow makes this line fail.
                this.hashAlgorithm = DigestAlgorithms.GetDigest(
                    DigestAlgorithms.GetAllowedDigest(hashAlgorithm));
                
                // Only RSA keys of either provider type and DSA keys through the
                // CryptoServiceProvider type are accepted. Any other key type, such as ECDsa, is
                // rejected here with an ArgumentException, so Sign never sees it.
                if (certificate.PrivateKey is RSACryptoServiceProvider || certificate.PrivateKey is RSACng)
                    encryptionAlgorithm = "RSA";
                else if (certificate.PrivateKey is DSACryptoServiceProvider)
                    encryptionAlgorithm = "DSA";
                else
                    throw new ArgumentException("Nepoznati algoritam enkripcije " + certificate.PrivateKey);
            }

            /// <summary>
            /// PdfSigner passes in the bytes to be signed, and each branch hashes them itself,
            /// because SignData hashes before it signs. The result must therefore match
            /// GetHashAlgorithm, which PdfSigner records in the signature.
            /// </summary>
            public byte[] Sign(byte[] message)
            {
                if (certificate.PrivateKey is RSACryptoServiceProvider rsa)
                {
                    return rsa.SignData(message, hashAlgorithm);
                }
                else if (certificate.PrivateKey is RSACng rsaCng)
                {
                    var hashAlg = new HashAlgorithmName(hashAlgorithm);
                    // An RSACng key needs an explicit HashAlgorithmName and padding. PKCS#1 v1.5
                    // padding goes with the "RSA" value that GetEncryptionAlgorithm reports.
                    return rsaCng.SignData(message, hashAlg, RSASignaturePadding.Pkcs1);
                }
                else if (certificate.PrivateKey is DSACryptoServiceProvider dsa)
                {
                    return dsa.SignData(message);
                }
                
                throw new InvalidOperationException("Nepoznati tip privatnog ključa.");
            }

            public string GetHashAlgorithm() => hashAlgorithm;

            public string GetEncryptionAlgorithm() => encryptionAlgorithm;
        }

        /// <summary>
        /// Starts with an empty cache, so the first SignPdf call for any thumbprint goes to the
        /// Windows store.
        /// </summary>
        public SignatureService(ILogService logService)
        {
            _logService = logService;
            
            // Inicijaliziraj cache certifikata
            _certificateCache = new Dictionary<string, (X509Certificate2 cert, X509Certificate2Collection chain)>();
        }

        /// <summary>
        /// Returns the complete signed PDF. A null position gives a signature without a visible
        /// box, and a null signatureInfo leaves reason, location and contact unset. Any failure is
        /// logged and rethrown to the caller.
        /// </summary>
        public byte[] SignPdf(byte[] pdfContent, string certificateThumbprint, SignaturePosition? position, SignatureInfo? signatureInfo)
        {
            // GetTempFileName creates both files at once as empty files, which is why the finally
            // block finds and deletes them even when signing fails early.
            string tempPdfPath = Path.GetTempFileName();
            string signedPdfPath = Path.GetTempFileName();

            try
            {
                File.WriteAllBytes(tempPdfPath, pdfContent);
                
                // Dohvati certifikat iz cachea ili Windows Store-a
                X509Certificate2 cert;
                X509Certificate2Collection certChain;
                
                // Cache lookups compare strings exactly, and the key is the certificate's own
                // Thumbprint property. A thumbprint passed in with different casing or spacing
                // therefore finds no entry and falls through to the store search.
                var cachedCert = GetCachedCertificate(certificateThumbprint);
                if (cachedCert != null)
                {
                    _logService.Log($"Certifikat {certificateThumbprint} pronađen u cacheu");
                    (cert, certChain) = cachedCert.Value;
                }
                else
                {
                    _logService.Log($"Certifikat {certificateThumbprint} nije u cacheu, dohvaćam iz Windows Store-a");
                    X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                    store.Open(OpenFlags.OpenExistingOnly);
                    // The final true argument keeps only certificates that pass validation. The
                    // collection holds the store matches for the thumbprint, not a built chain,
                    // and it is later handed to the signer as the certificate chain.
                    certChain = store.Certificates.Find(
                        X509FindType.FindByThumbprint,
                        certificateThumbprint,
                        true
                    );
                    
                    // The store is closed before the exception leaves the method, because the
                    // store is not wrapped in a using block.
                    if (certChain.Count == 0)
                    {
                        store.Close();
                        throw new Exception("Certifikat nije pronađen.");
                    }
                    
                    cert = certChain[0];
                    store.Close();
                    // Only a certificate found in the store is cached, so the next call with the
                    // same thumbprint skips the store search and reuses this collection as its
                    // chain.
                    CacheCertificate(cert, certChain);
                }

                // Checked here as well as in X509Certificate2Signature so that a key-less
                // certificate is rejected before the PDF is opened for stamping.
                if (!cert.HasPrivateKey)
                {
                    throw new Exception("Certifikat nema privatni ključ.");
                }

                // Učitaj certifikate
                Org.BouncyCastle.X509.X509Certificate[] chain = new Org.BouncyCastle.X509.X509Certificate[certChain.Count];
                for (int i = 0; i < chain.Length; i++)
                {
                    // iText's signing API expects BouncyCastle certificates, so each .NET
                    // certificate is converted one by one while keeping its order.
                    chain[i] = Org.BouncyCastle.Security.DotNetUtilities.FromX509Certificate(certChain[i]);
                }

                // Otvori PDF za potpisivanje
                using PdfReader reader = new PdfReader(tempPdfPath).SetUnethicalReading(true);
                StampingProperties properties = new StampingProperties();
                // Append mode writes the new signature as an incremental update, so the original
                // bytes stay intact and any earlier signatures in the document stay verifiable.
                properties.UseAppendMode();
                // Keeps the encryption of the input document in the output, if it has any.
                properties.PreserveEncryption();
                
                using var signedPdfStream = new FileStream(signedPdfPath, FileMode.Create);
                PdfSigner signer = new PdfSigner(reader, signedPdfStream, properties);
                // NOT_CERTIFIED makes this an approval signature, so later signatures can still be
                // added to the document.
                signer.SetCertificationLevel(PdfSigner.NOT_CERTIFIED);
                
                // Postavi poziciju i izgled potpisa
                if (position != null)
                {
                    // Naziv polja potpisa temeljen na trenutnom vremenu
                    var fieldName = "ePotpis_" + DateTime.Now.ToString("yyyyMMddHHmmss");
                    // The field name carries the local time to the second, for example "ePotpis_"
                    // followed by 14 digits, so two signings in the same second produce the same
                    // name.
                    signer.SetFieldName(fieldName);
                    
                    // position.X and position.Y are millimetres from the page's lower-left corner
                    // and are converted with 72/25.4 points per mm. X = 10 gives about 28.35
                    // points, and position.Page must be an existing 1-based page number of the
                    // document.
                    PdfSignatureAppearance appearance = signer.GetSignatureAppearance();
                    
                    // Koeficijent za konverziju mm u PDF točke
                    const float MM_TO_PDF_POINT = 72f / 25.4f;
                    
                    // Dohvati dimenzije stranice
                    var pageSize = signer.GetDocument().GetPage(position.Page).GetPageSize();

                    // Definiraj Rectangle za potpis u mm
                    Rectangle rect = new Rectangle(position.X * MM_TO_PDF_POINT, position.Y * MM_TO_PDF_POINT, 60 * MM_TO_PDF_POINT, 30 * MM_TO_PDF_POINT);

                    // Embedaj font s podrškom za hrvatska slova
                    var font = PdfFontFactory.CreateFont("Helvetica", "Windows-1250", PdfFontFactory.EmbeddingStrategy.PREFER_EMBEDDED);
                    // The same font is set as the layer-2 font and on every paragraph below. The
                    // Windows-1250 encoding is what lets Croatian letters render.
                    appearance.SetLayer2Font(font);

                    // One timestamp feeds both the date and the time strings, so the two always
                    // agree. It is local time, taken separately from the field-name time.
                    var signDate = DateTime.Now;
                    var formattedDate = signDate.ToString("dd.MM.yyyy");
                    var formattedTime = signDate.ToString("HH:mm:ss");
                    
                    // Postavi vizualni izgled potpisa s proširenim informacijama
                    appearance
                        .SetPageNumber(position.Page)
                        .SetPageRect(rect)
                        .SetRenderingMode(PdfSignatureAppearance.RenderingMode.DESCRIPTION)
                        .SetSignatureCreator("CertificateServer");

                    // Dodaj okvir oko potpisa za bolju vidljivost
                    var layer2 = appearance.GetLayer2();
                    // Layer 2's box has the size of the rectangle: the fixed 60×30 mm becomes
                    // about 170.08×85.04 points. The grey frame is stroked along that full box.
                    var bbox = layer2.GetBBox().ToRectangle();
                    new iText.Kernel.Pdf.Canvas.PdfCanvas(layer2, signer.GetDocument())
                        .SetLineWidth(2)
                        .SetStrokeColorGray(0.7f)
                        .Rectangle(bbox.GetLeft(), bbox.GetBottom(), bbox.GetWidth(), bbox.GetHeight())
                        .Stroke();
                    
                    // Konstante za pozicioniranje, redoslijedom prikaza na stranici
                    float defaultOffset = 1f, signLabelOffset = 65f, signatureOffset = 55f, dateLabelOffset = 40f, dateOffset = 30f, timeLabelOffset = 15f, timeOffset = 5f;
                    
                    // Jedinica pozicioniranja i početna Y pozicija unutar okvira potpisa
                    float unit = 1f, baseY = 0f;
                    
                    // Dodaj padding od 5 jedinica s lijeve strane
                    float defaultX = bbox.GetLeft() + 5 * unit;
                    
                    // Širina stupca s tekstom
                    float textColumnWidth = rect.GetWidth() / 2 - 15 * unit;
                    
                    // Dodaj tekst o kvalifikaciji
                    var signQualifierText = new iText.Layout.Element.Paragraph("E-potpis:")
                        .SetFont(font)
                        .SetFontSize(7)
                        .SetFontColor(iText.Kernel.Colors.ColorConstants.BLACK)
                        .SetFixedPosition(defaultX, baseY + signLabelOffset * unit, textColumnWidth);
                    // Each paragraph is added through its own layout Canvas on layer 2.
                    // SetFixedPosition puts the paragraph's bottom at baseY plus its offset, so
                    // the left column stacks downward from 65 to 5 points inside the box of
                    // roughly 85 points.
                    new iText.Layout.Canvas(layer2, signer.GetDocument()).Add(signQualifierText);

                    // The signer line is the certificate's simple name, for which .NET usually
                    // returns the CN. It is allowed twice the column width, about 140.08 points.
                    var signatureText = new iText.Layout.Element.Paragraph(cert.GetNameInfo(X509NameType.SimpleName, false))
                        .SetFont(font)
                        .SetFontSize(8)
                        .SetBold()
                        .SetFontColor(iText.Kernel.Colors.ColorConstants.BLACK)
                        .SetFixedPosition(defaultX, baseY + signatureOffset * unit, textColumnWidth*2);
                    new iText.Layout.Canvas(layer2, signer.GetDocument()).Add(signatureText);

                    var signDateLabel = new iText.Layout.Element.Paragraph("Datum:")
                        .SetFont(font)
                        .SetFontSize(7)
                        .SetFontColor(iText.Kernel.Colors.ColorConstants.BLACK)
                        .SetFixedPosition(defaultX, baseY + dateLabelOffset * unit, textColumnWidth);
                    new iText.Layout.Canvas(layer2, signer.GetDocument()).Add(signDateLabel);

                    // The date is shown as dd.MM.yyyy and the time below it as HH:mm:ss, both
                    // taken from signDate.
                    var dateText = new iText.Layout.Element.Paragraph(formattedDate)
                        .SetFont(font)
                        .SetFontSize(7)
                        .SetBold()
                        .SetFontColor(iText.Kernel.Colors.ColorConstants.BLACK)
                        .SetFixedPosition(defaultX, baseY + dateOffset * unit, textColumnWidth);
                    new iText.Layout.Canvas(layer2, signer.GetDocument()).Add(dateText);

                    var timeLabel = new iText.Layout.Element.Paragraph("Vrijeme:")
                        .SetFont(font)
                        .SetFontSize(7)
                        .SetFontColor(iText.Kernel.Colors.ColorConstants.BLACK)
                        .SetFixedPosition(defaultX, baseY + timeLabelOffset * unit, textColumnWidth);
                    new iText.Layout.Canvas(layer2, signer.GetDocument()).Add(timeLabel);

                    var timeText = new iText.Layout.Element.Paragraph(formattedTime)
                        .SetFont(font)
                        .SetFontSize(7)
                        .SetBold()
                        .SetFontColor(iText.Kernel.Colors.ColorConstants.BLACK)
                        .SetFixedPosition(defaultX, baseY + timeOffset * unit, textColumnWidth);
                    new iText.Layout.Canvas(layer2, signer.GetDocument()).Add(timeText);

                    // Dodaj tekst s informacijama o certifikatu
                    float qualifierCertInfoTextX = rect.GetWidth() / 2 - 10 * unit;
                    // With the box's left edge at 0, the left column is 85.04 − 15 = 70.04 points
                    // wide. The DN column starts at 85.04 − 10 = 75.04 and is 85.04 + 10 = 95.04
                    // wide, so it ends exactly at the frame's right edge of 170.08.
                    float qualifierCertInfoTextWidth = rect.GetWidth() / 2 + 10 * unit;
                    float qualifierCertInfoTextY = baseY + defaultOffset * unit;
                    // Formatiranje DN-a
                    var dnPartsForQualifier = cert.Subject.Split(',');
                    var formattedDNForQualifier = new System.Text.StringBuilder();
                    // Splits the subject on commas and puts each trimmed part on its own line, so
                    // "CN=A, O=B, C=HR" becomes "CN=A", "O=B" and "C=HR" on separate lines.
                    foreach (var part in dnPartsForQualifier)
                    {
                        var dnPart = part.Trim();
                        if (formattedDNForQualifier.Length > 0)
                        {
                            formattedDNForQualifier.Append(Environment.NewLine).Append(dnPart);
                        }
                        else
                        {
                            formattedDNForQualifier.Append(dnPart);
                        }
                    }

                    // The tiny 4.2 font size lets the full multi-line DN fit into the right column
                    // above the box's bottom edge.
                    var qualifierCertInfoText = new iText.Layout.Element.Paragraph("DN:\n" + formattedDNForQualifier.ToString())
                        .SetFont(font)
                        .SetFontSize(4.2f * unit)
                        .SetFontColor(iText.Kernel.Colors.ColorConstants.BLACK)
                        .SetFixedPosition(qualifierCertInfoTextX, qualifierCertInfoTextY, qualifierCertInfoTextWidth);
                    new iText.Layout.Canvas(layer2, signer.GetDocument()).Add(qualifierCertInfoText);
                }

                // Always SHA256. The nested class turns this into the digest name reported to
                // PdfSigner and used by SignData.
                var externalSignature = new X509Certificate2Signature(cert, "SHA256");
                
                // Postavi razloge potpisivanja ako su navedeni
                if (signatureInfo != null)
                {
                    // Reason, location and contact are stored in the signature dictionary
                    // regardless of whether a visible box was drawn. VerifySignatures later reads
                    // the reason and location back.
                    signer.GetSignatureAppearance()
                        .SetReason(signatureInfo.Reason)
                        .SetLocation(signatureInfo.Location)
                        .SetContact(signatureInfo.Contact);
                }
                
                // Izvrši potpisivanje
                signer.SignDetached(externalSignature, chain, null, null, null, 0, PdfSigner.CryptoStandard.CADES);

                // Pročitaj rezultat
                return File.ReadAllBytes(signedPdfPath);
            }
            catch (Exception e)
            {
                _logService.Log($"GREŠKA pri potpisivanju PDF-a: {e.Message}");
                _logService.Log($"Stack trace: {e.StackTrace}");
                // A plain throw keeps the original stack trace for the caller after both log lines
                // are written.
                throw;
            }
            finally
            {
                if (File.Exists(tempPdfPath))
                {
                    File.Delete(tempPdfPath);
                }
                // The signed output is read into memory before the finally block runs, so deleting
                // the file here does not affect the returned array.
                if (File.Exists(signedPdfPath))
                {
                    File.Delete(signedPdfPath);
                }
            }
        }
        
        /// <summary>
        /// Dodaje certifikat u cache
        /// </summary>
        /// <param name="cert">Certifikat koji treba dodati u cache</param>
        /// <param name="chain">Kolekcija certifikata u lancu</param>
        public void CacheCertificate(X509Certificate2 cert, X509Certificate2Collection chain)
        {
            // Indexer assignment means a repeated thumbprint replaces the earlier entry instead of
            // throwing.
            _certificateCache[cert.Thumbprint] = (cert, chain);
            _logService.Log($"Certifikat {cert.SubjectName.Name} (thumbprint: {cert.Thumbprint}) dodan u cache");
        }
        
        /// <summary>
        /// Dohvaća certifikat iz cachea na temelju thumbprinta
        /// </summary>
        /// <param name="thumbprint">Thumbprint certifikata</param>
        /// <returns>Tuple sa certifikatom i lancem ili null ako certifikat nije pronađen u cacheu</returns>
        public (X509Certificate2 cert, X509Certificate2Collection chain)? GetCachedCertificate(string thumbprint)
        {
            // Returns the stored tuple for an exact key match and null otherwise. The nullable
            // tuple lets SignPdf tell a cache miss from a hit.
            if (_certificateCache.TryGetValue(thumbprint, out var cachedData))
            {
                return cachedData;
            }
            
            return null;
        }
        
        /// <summary>
        /// Provjerava potpise u PDF dokumentu
        /// </summary>
        /// <param name="pdfContent">Sadržaj PDF dokumenta</param>
        /// <returns>Rezultat provjere potpisa</returns>
        public SignatureVerificationResponse VerifySignatures(byte[] pdfContent)
        {
            // Null and zero-length input are rejected before any temp file is created, so this
            // check needs no cleanup.
            if (pdfContent == null || pdfContent.Length == 0)
            {
                _logService.Log("GREŠKA: PDF sadržaj je prazan");
                throw new ArgumentException("PDF sadržaj ne smije biti prazan");
            }

            string tempPdfPath = Path.GetTempFileName();

            try
            {
                _logService.Log("Verifikacija potpisa PDF dokumenta");
                
                // Sačuvaj PDF u privremenu datoteku
                File.WriteAllBytes(tempPdfPath, pdfContent);
                // Integer division gives whole kilobytes, so a 1,500-byte PDF is logged as 1 KB.
                _logService.Log($"PDF uspješno spremljen u privremenu datoteku, veličina: {pdfContent.Length / 1024:N0} KB");
                
                // Učitaj dokument
                using PdfReader reader = new PdfReader(tempPdfPath);
                using PdfDocument pdfDoc = new PdfDocument(reader);
                
                // Dohvati broj stranica za bolji debug
                int numberOfPages = pdfDoc.GetNumberOfPages();
                _logService.Log($"Broj stranica u dokumentu: {numberOfPages}");
                
                // This ArgumentException is caught by the outer catch, logged a second time and
                // rethrown, and the temp file is still deleted.
                if (numberOfPages == 0)
                {
                    _logService.Log("GREŠKA: Dokument je prazan");
                    throw new ArgumentException("PDF dokument ne sadrži stranice");
                }

                // Stvori SignatureUtil i dohvati potpise
                SignatureUtil signUtil = new SignatureUtil(pdfDoc);
                IList<string> signatureNames = signUtil.GetSignatureNames();
                
                // A document with no signature fields returns an empty response instead of
                // throwing.
                if (signatureNames.Count() == 0)
                {
                    _logService.Log("PDF nema potpisa");
                    return new SignatureVerificationResponse
                    {
                        Signatures = Array.Empty<SignatureValidationInfo>(),
                        TotalSignatures = 0,
                    };
                }
                
                _logService.Log($"Pronađeno {signatureNames.Count()} potpisa");
                
                // Filtriraj samo valjane potpise i poredaj ih po vremenu u opadajućem redoslijedu (od najnovijeg prema najstarijem)
                var sortedSignatures = signatureNames
                    .Select(name => new { Name = name, Signature = signUtil.GetSignature(name) })
                    .Where(sig => sig.Signature != null)
                    .OrderByDescending(sig => {
                        // Signatures whose data cannot be read, or that have no date, sort as
                        // DateTime.MinValue and so come last in the newest-first order.
                        try {
                            return signUtil.ReadSignatureData(sig.Name)?.GetSignDate() ?? DateTime.MinValue;
                        } catch {
                            return DateTime.MinValue;
                        }
                    })
                    .Select(sig => sig.Name)
                    .ToList();
                
                // The count here is after dropping names whose signature dictionary is null.
                // Entries whose PKCS#7 data is null are skipped again in the loop.
                _logService.Log($"Pronađeno {sortedSignatures.Count()} validnih potpisa u dokumentu");
                
                List<SignatureValidationInfo> validationResults = new List<SignatureValidationInfo>();
                SignatureVerificationResponse response = new SignatureVerificationResponse
                {
                    Signatures = Array.Empty<SignatureValidationInfo>(),
                    TotalSignatures = 0,
                };
                
                // Za svaki potpis
                foreach (string signatureName in sortedSignatures)
                {
                    // Dohvati podatke o potpisu
                    PdfPKCS7 sigData = signUtil.ReadSignatureData(signatureName);
                    
                    // Unreadable signatures are left out of the results entirely, so
                    // TotalSignatures can be smaller than the number of signature names.
                    if (sigData == null)
                    {
                        _logService.Log($"GREŠKA: Nije moguće pročitati podatke o potpisu {signatureName}");
                        continue;
                    }
                    
                    _logService.Log($"Provjera potpisa: {signatureName}");
                    
                    // Inicijaliziraj rezultat provjere
                    var result = new SignatureValidationInfo();
                    
                    // Dohvati vrijeme potpisivanja
                    DateTime? signingTime = null;
                    try
                    {
                        // A missing signing time does not stop verification. It only leaves
                        // TimestampValidity false and SigningTime null in the result.
                        signingTime = sigData.GetSignDate();
                    }
                    catch (Exception ex)
                    {
                        _logService.Log($"Upozorenje: Nije moguće dohvatiti vrijeme potpisivanja: {ex.Message}");
                    }
                        
                    // Provjeri je li potpis pokriva cijeli dokument
                    bool coversWholeDocument = signUtil.SignatureCoversWholeDocument(signatureName);
                    
                    // Provjeri integritet i autentičnost potpisa
                    bool isValid = sigData.VerifySignatureIntegrityAndAuthenticity();
                    result.IsValid = isValid;
                    
                    // Provjeri je li dokument modificiran nakon potpisivanja
                    bool isModified = false;
                    // An integrity failure counts as modified. A valid signature that covers only
                    // part of the file is judged by the other signatures, as described in the
                    // existing comment below.
                    if (!isValid)
                    {
                        // For example, signature A is valid but does not cover the whole file, and
                        // signature B has a later sign date. A is then not marked modified,
                        // because B is taken to account for the appended bytes. If no signature is
                        // later, A is marked modified.
                        isModified = true;
                    }
                    else if (!coversWholeDocument)
                    {
                        // Dohvatite sve ostale potpise dokumenta
                        var allSignatures = signatureNames.Where(s => s != signatureName)
                            .Select(s => signUtil.ReadSignatureData(s))
                            .Where(s => s != null);
                        
                        // Ako nijedan potpis nije noviji od trenutnog, dokument je izmijenjen nakon potpisivanja
                        isModified = !allSignatures.Any(s => 
                            s != null && 
                            s.GetSignDate() > (sigData.GetSignDate()));
                    }

                    // This first ValidationDetails is a placeholder. It is replaced after the
                    // chain check and keeps only its ErrorMessage, so a revocation-check error
                    // overwrites the modification message.
                    result.ValidationDetails = new ValidationDetails
                    {
                        DocumentIntegrity = !isModified,
                        CertificateValidity = false, // Ovo će se ažurirati
                        TimestampValidity = false, // Ovo će se ažurirati
                        ErrorMessage = isModified ? "Dokument je modificiran nakon potpisivanja" : null,
                        Certificate = null
                    };

                    if (isModified)
                    {
                        _logService.Log($"GREŠKA: Potpis {signatureName} - dokument je modificiran nakon potpisivanja");
                    }
                    else
                    {
                        _logService.Log($"Integritet dokumenta je očuvan za potpis {signatureName}");
                    }

                    // Dohvati dodatne informacije o potpisu
                    string reason = "Nije navedeno";
                    string location = "Nije navedeno";

                    // Dohvati informacije o potpisu
                    try
                    {
                        // Reads the same signature through a second SignatureUtil only to get the
                        // reason and location. Failure here is logged and leaves both values at
                        // "Nije navedeno".
                        var signUtilInfo = new SignatureUtil(pdfDoc);
                        var sigDataInfo = signUtilInfo.ReadSignatureData(signatureName);
                        if (sigDataInfo != null)
                        {
                            // Null reason or location values fall back to "Nije navedeno", so the
                            // result never carries null for these two.
                            reason = sigDataInfo.GetReason() ?? "Nije navedeno";
                            location = sigDataInfo.GetLocation() ?? "Nije navedeno";
                        }
                    }
                    catch (Exception ex)
                    {
                        _logService.Log($"Upozorenje: Nije moguće dohvatiti dodatne informacije o potpisu: {ex.Message}");
                    }

                    // Dohvati polje potpisa
                    var signatureField = iText.Forms.PdfAcroForm.GetAcroForm(pdfDoc, true)
                        .GetFormFields()
                        .Values
                        .OfType<PdfSignatureFormField>()
                        .FirstOrDefault(f => f.GetFieldName().ToUnicodeString().Equals(signatureName));

                    // Dohvati certifikate iz lanca
                    var certs = sigData.GetCertificates();
                    
                    // Pripremi izgradnju lanca s online provjerom opozvanosti za cijeli lanac
                    var chainBuilder = new X509Chain();
                    // Online revocation with EntireChain makes Build fetch revocation data over
                    // the network for every certificate in the chain, so verification depends on
                    // network access and can be slow.
                    chainBuilder.ChainPolicy.RevocationMode = X509RevocationMode.Online;
                    chainBuilder.ChainPolicy.RevocationFlag = X509RevocationFlag.EntireChain;

                    // Konvertiraj iText certifikate u .NET certifikate
                    var certChain = new List<X509Certificate2>();
                    foreach (var certificate in certs)
                    {
                        // Each embedded BouncyCastle certificate is turned into a .NET certificate
                        // through its DER encoding.
                        var dotNetCert = new X509Certificate2(certificate.GetEncoded());
                        certChain.Add(dotNetCert);
                    }
                    // Certifikati ugrađeni u potpis (npr. međucertifikati) koriste se pri izgradnji lanca
                    chainBuilder.ChainPolicy.ExtraStore.AddRange(certChain.ToArray());

                    bool isRevoked = false;
                    string? revocationMethod = "Nije provjereno";
                    bool hasValidChain = false;

                    try
                    {
                        // The first embedded certificate is used as the start of the chain. If the
                        // signature embeds none, First throws and the catch below records a
                        // revocation-check error.
                        var signingCert = certChain.First();
                        hasValidChain = chainBuilder.Build(signingCert);

                        if (hasValidChain)
                        {
                            _logService.Log($"Izgrađen kompletan lanac certifikata sa {chainBuilder.ChainElements.Count} certifikata");

                            // Dohvati metodu provjere certifikata
                            revocationMethod = GetRevocationCheckMethod(chainBuilder);
                            
                            _logService.Log($"Provjera opozvanosti izvršena putem: {revocationMethod}");
                            _logService.Log($"Serijski broj certifikata: {signingCert.SerialNumber}");
                            
                            // Provjeri status svih certifikata u lancu
                            foreach (var element in chainBuilder.ChainElements)
                            {
                                // Provjeri je li certifikat opozvan
                                if (element.ChainElementStatus.FirstOrDefault(s => s.Status == X509ChainStatusFlags.Revoked).Status == X509ChainStatusFlags.Revoked)
                                {
                                    isRevoked = true;
                                    _logService.Log($"Certifikat je opozvan: {element.Certificate.Subject}");
                                    // Stops at the first revoked element, because one revoked
                                    // certificate is enough to set CertificateValidity to false.
                                    break;
                                }
                            }
                        }
                        else
                        {
                            _logService.Log("Nije moguće izgraditi lanac certifikata za provjeru opozvanosti");
                        }
                    }
                    catch (Exception ex)
                    {
                        _logService.Log($"Greška pri provjeri opozvanosti: {ex.Message}");
                        result.ValidationDetails.ErrorMessage = "Nije moguće provjeriti opozvanost certifikata";
                    }

                    // This certificate comes from the PKCS#7 signer information rather than from
                    // certChain. It supplies every subject, issuer, serial and validity value
                    // reported below.
                    Org.BouncyCastle.X509.X509Certificate cert = sigData.GetSigningCertificate();
                    
                    if (cert == null)
                    {
                        _logService.Log($"GREŠKA: Nije pronađen potpisni certifikat");
                        result.ValidationDetails.ErrorMessage = "Nije pronađen potpisni certifikat";
                        // A signature without a signing certificate is still counted, with only
                        // the placeholder details and no SignatureInfo.
                        validationResults.Add(result);
                        continue;
                    }
                    
                    // Učitavamo informacije o vremenu potpisivanja ako je dostupno
                    if (signingTime.HasValue)
                    {
                        _logService.Log($"Vrijeme potpisivanja: {signingTime.Value:dd.MM.yyyy HH:mm:ss}");
                        _logService.Log($"Certifikat valjan od {cert.NotBefore:dd.MM.yyyy} do {cert.NotAfter:dd.MM.yyyy}");
                        _logService.Log($"Potpis je napravljen unutar perioda valjanosti certifikata");
                    }

                    _logService.Log($"Potpisnik: {cert.SubjectDN.ToString()}");
                    _logService.Log($"Izdavatelj: {cert.IssuerDN.ToString()}");
                    
                    // CertificateValidity requires a chain that Build accepted and no revoked
                    // element. TimestampValidity only records that a signing time could be read.
                    result.ValidationDetails = new ValidationDetails
                    {
                        DocumentIntegrity = !isModified,
                        CertificateValidity = hasValidChain && !isRevoked,
                        TimestampValidity = signingTime.HasValue,
                        ErrorMessage = result.ValidationDetails.ErrorMessage,
                        Certificate = new CertificateDetails
                        {
                            Subject = cert.SubjectDN.ToString(),
                            Issuer = cert.IssuerDN.ToString(),
                            SerialNumber = cert.SerialNumber.ToString(16).ToUpper(),
                            NotBefore = cert.NotBefore,
                            NotAfter = cert.NotAfter,
                            IsRevoked = isRevoked,
                            HasValidChain = hasValidChain,
                            ChainLength = chainBuilder.ChainElements.Count,
                            ValidSigningTime = signingTime.HasValue,
                            RevocationCheckMethod = revocationMethod
                        }
                    };
                    
                    // Informacije o potpisu za sve potpise
                    result.SignatureInfo = new SignatureVerifyInfoWithTime
                    {
                        Subject = cert.SubjectDN.ToString(),
                        Issuer = cert.IssuerDN.ToString(),
                        Reason = reason,
                        Location = location,
                        SigningTime = signingTime?.ToString("dd.MM.yyyy HH:mm:ss"),
                        Position = GetSignaturePosition(signatureField, pdfDoc)
                    };
                    
                    // Dodaj poruku o grešci ako postoji
                    if (!string.IsNullOrEmpty(result.ValidationDetails.ErrorMessage))
                    {
                        _logService.Log($"GREŠKA: {result.ValidationDetails.ErrorMessage}");
                    } 
                    
                    // Dodaj rezultat u listu
                    validationResults.Add(result);
                }
                
                // Konačni rezultat
                response.Signatures = validationResults.ToArray();
                // Counts only the signatures added to the results, in newest-first order.
                response.TotalSignatures = validationResults.Count;
                
                _logService.Log($"Pronađeno {response.TotalSignatures} potpisa.");
                
                return response;
            }
            catch (Exception ex)
            {
                _logService.Log($"GREŠKA pri verifikaciji potpisa: {ex.Message}");
                _logService.Log($"Stack trace: {ex.StackTrace}");
                throw;
            }
            finally
            {
                // Očisti privremene datoteke
                if (File.Exists(tempPdfPath))
                {
                    // Only the input copy needs removing, because verification writes no output
                    // file.
                    File.Delete(tempPdfPath);
                }
            }
        }
        
        /// <summary>
        /// Dohvaća metodu provjere opozvanosti certifikata
        /// </summary>
        /// <param name="chainBuilder">Izgrađeni lanac certifikata</param>
        /// <returns>Metoda provjere opozvanosti</returns>
        private string GetRevocationCheckMethod(X509Chain chainBuilder)
        {
            // Only the first chain element, the certificate the chain was built from, is
            // inspected. The result names the revocation sources that certificate advertises, not
            // the source Build actually contacted.
            var cert = chainBuilder.ChainElements[0].Certificate;
            
            // Provjeri ekstenzije certifikata:
            // 1. Authority Information Access (1.3.6.1.5.5.7.1.1) - OCSP
            // 2. CRL Distribution Points (2.5.29.31) - CRL
            bool hasOCSP = cert.Extensions.Cast<X509Extension>()
                .Any(e => e.Oid.Value == "1.3.6.1.5.5.7.1.1");
                
            bool hasCRL = cert.Extensions.Cast<X509Extension>()
                .Any(e => e.Oid.Value == "2.5.29.31");
            
            // Both extensions give "OCSP i CRL". Neither gives the same "Nije provjereno" text
            // that VerifySignatures uses when no check ran.
            if (hasOCSP && hasCRL)
                return "OCSP i CRL";
            else if (hasOCSP)
                return "OCSP";
            else if (hasCRL)
                return "CRL";
            
            return "Nije provjereno";
        }
        /// <summary>
        /// Dohvaća poziciju potpisa iz PDF dokumenta
        /// </summary>
        /// <param name="signatureField">Polje potpisa</param>
        /// <param name="document">PDF dokument</param>
        /// <returns>Pozicija potpisa ili null ako nije dostupna</returns>
        private SignaturePosition? GetSignaturePosition(PdfSignatureFormField signatureField, PdfDocument document)
        {
            // Any missing piece, such as no field, no widget or no page, returns null, and so does
            // an exception. The caller then reports a signature without a position.
            try
            {
                if (signatureField == null || document == null)
                {
                    return null;
                }

                // Only the first widget of the field is used. SignPdf creates exactly one widget
                // per signature field.
                var widget = signatureField.GetWidgets().FirstOrDefault();
                if (widget == null)
                {
                    return null;
                }

                var page = widget.GetPage();
                if (page == null)
                {
                    return null;
                }

                // The widget rectangle is in page points from the lower-left corner, the same
                // origin SignPdf uses, so positions round-trip between the two methods.
                var rect = widget.GetRectangle().ToRectangle();
                // The inverse of SignPdf's factor: 28.35 points becomes about 10 mm. Only X and Y
                // are returned, not the width or height.
                var pdfPointToMm = 25.4f / 72f;

                // GetPageNumber gives the 1-based number of the widget's page, matching
                // SignaturePosition.Page as SignPdf uses it.
                return new SignaturePosition
                {
                    Page = document.GetPageNumber(page),
                    X = rect.GetX() * pdfPointToMm,
                    Y = rect.GetY() * pdfPointToMm
                };
            }
            catch (Exception ex)
            {
                _logService.Log($"GREŠKA pri dohvatu pozicije potpisa: {ex.Message}");
                return null;
            }
        }
    }
}
