/*
 * Tests the CertificateServer HTTP API end to end through an in-memory TestServer: echo and
 * request logging, listing machine certificates, loading a PFX, CORS preflight, and signing a
 * generated two-page PDF and then verifying it. xUnit builds one ServerFixture for the ApiTests
 * class, and all of its tests share that host and client. Before the host is built, the fixture
 * puts its own LogService into a private static field of Program, so every line the server logs
 * also lands in the fixture's Log list. The helpers send JSON and read bodies by blocking on
 * .Result. Tests that touch LocalMachine stores add their certificate and remove it in finally, so
 * the process needs write access to those stores.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using CertificateServer.Services;
using Microsoft.AspNetCore.TestHost;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CertificateServer.Tests
{
    // Web server kako ga Program.Main sastavlja: LogService postoji prije izgradnje hosta
    public class ServerFixture : IDisposable
    {
        public List<string> Log { get; } = new List<string>();
        public TestServer Server { get; }
        public HttpClient Client { get; }

        public ServerFixture()
        {
            var logService = new LogService();
            // Requests may log from server threads while a test reads the list, so writes and the
            // reads in EchoAnswersAndIsLogged lock the same List object.
            logService.SetLogAction(message => { lock (Log) Log.Add(message); });
            // This must run before CreateHostBuilder so the host picks up this LogService. If the
            // field were renamed, GetField would return null and SetValue would throw a
            // NullReferenceException.
            typeof(Program).GetField("_logService", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, logService);
            Server = new TestServer(Program.CreateHostBuilder(new string[0]));
            Client = Server.CreateClient();
        }

        public void Dispose()
        {
            Client.Dispose();
            Server.Dispose();
        }
    }

    public class ApiTests : IClassFixture<ServerFixture>
    {
        private const string PfxPassword = "lozinka";
        /// <summary>
        /// Read once, when the type is first used, from the test output directory. A missing
        /// test.pfx makes the type initializer throw, which fails every test in the class.
        /// </summary>
        private static readonly byte[] PfxBytes = TestFile("test.pfx");

        private readonly ServerFixture _fixture;

        public ApiTests(ServerFixture fixture)
        {
            _fixture = fixture;
        }

        private static byte[] TestFile(string name) => File.ReadAllBytes(
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name));

        /// <summary>
        /// Newtonsoft keeps the anonymous type's property names as written, so the camelCase names
        /// in the callers are the JSON names the API receives.
        /// </summary>
        private HttpResponseMessage Post(string path, object body) => _fixture.Client.PostAsync(path,
            new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json")).Result;

        private static string Body(HttpResponseMessage response) => response.Content.ReadAsStringAsync().Result;

        private HttpResponseMessage LoadPfx(byte[] content) =>
            Post("/api/CertFromFile", new { fileContent = Convert.ToBase64String(content), password = PfxPassword });

        /// <summary>
        /// iTextSharp's Document() defaults to A4 pages (595 x 842 points).
        /// VerifyReportsDocumentChangedAfterSigning relies on that 842 appearing in the file.
        /// </summary>
        private static byte[] TwoPagePdf()
        {
            using var stream = new MemoryStream();
            var document = new iTextSharp.text.Document();
            iTextSharp.text.pdf.PdfWriter.GetInstance(document, stream);
            document.Open();
            document.Add(new iTextSharp.text.Paragraph("Prva stranica"));
            document.NewPage();
            document.Add(new iTextSharp.text.Paragraph("Druga stranica"));
            document.Close();
            return stream.ToArray();
        }

        private byte[] SignedPdf(string thumbprint = null)
        {
            // With no thumbprint, the PFX is loaded first so the server has a certificate with a
            // private key to sign with. A caller that passes a thumbprint must already have made
            // that certificate available to the server.
            thumbprint ??= (string)JObject.Parse(Body(LoadPfx(PfxBytes)))["thumbprint"];
            var response = Post("/api/Signature", new
            {
                pdfContent = Convert.ToBase64String(TwoPagePdf()),
                certificateThumbprint = thumbprint,
                position = new { page = 1, x = 20, y = 20 },
                signatureInfo = new { reason = "Odobrenje", location = "Zagreb", contact = "ivan@primjer.example" }
            });
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // The signed PDF comes back as a base64 string in the response body.
            return Convert.FromBase64String(Body(response));
        }

        private JObject Verify(byte[] pdf)
        {
            var response = Post("/api/VerifySignature", new { pdfContent = Convert.ToBase64String(pdf) });
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return JObject.Parse(Body(response));
        }

        [Fact]
        public void EchoAnswersAndIsLogged()
        {
            var response = _fixture.Client.GetAsync("/api/Echo").Result;

            Assert.Equal("CertificateServer je aktivan", Body(response));
            lock (_fixture.Log)
            {
                Assert.Contains("Zahtjev: GET /api/Echo", _fixture.Log);
                Assert.Contains(_fixture.Log, line => line.StartsWith("Odgovor: 200 ("));
            }
        }

        [Fact]
        public void CertificatesListsMachineStore()
        {
            // Exporting as Cert drops the private key, so only the public certificate is added to
            // the machine store.
            var cert = new X509Certificate2(new X509Certificate2(PfxBytes, PfxPassword).Export(X509ContentType.Cert));
            using var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            store.Add(cert);
            try
            {
                var list = JArray.Parse(Body(_fixture.Client.GetAsync("/api/Certificates").Result));

                Assert.Contains(list, c => (string)c["thumbprint"] == cert.Thumbprint
                    && (string)c["subjectName"] == cert.SubjectName.Name);
            }
            finally
            {
                store.Remove(cert);
            }
        }

        [Fact]
        public void CertFromFileLoadsPfx()
        {
            var response = LoadPfx(PfxBytes);

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            var info = JObject.Parse(Body(response));
            Assert.Equal(new X509Certificate2(PfxBytes, PfxPassword).SubjectName.Name, (string)info["subjectName"]);
            Assert.True((bool)info["hasPrivateKey"]);
        }

        [Fact]
        public void CertFromFileRejectsBadInput()
        {
            var invalidBase64 = Post("/api/CertFromFile", new { fileContent = "nije base64!", password = PfxPassword });
            // A DER certificate without a key is sent as if it were PFX content. The server must
            // answer 400 with its own message, not fail while loading.
            var withoutKey = LoadPfx(new X509Certificate2(PfxBytes, PfxPassword).Export(X509ContentType.Cert));

            Assert.Equal(HttpStatusCode.BadRequest, invalidBase64.StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, withoutKey.StatusCode);
            Assert.Equal("Nije pronađen certifikat s privatnim ključem", Body(withoutKey));
        }

        [Fact]
        public void CorsAllowsOnlyListedOrigins()
        {
            HttpResponseMessage Preflight(string origin)
            {
                var request = new HttpRequestMessage(HttpMethod.Options, "/api/Signature");
                request.Headers.Add("Origin", origin);
                request.Headers.Add("Access-Control-Request-Method", "POST");
                return _fixture.Client.SendAsync(request).Result;
            }

            var allowed = Preflight("http://localhost:3000");
            // An origin outside the allowed list gets no Access-Control-Allow-Origin header, so a
            // browser would block the cross-origin POST.
            var foreign = Preflight("http://drugi.example");

            Assert.Equal("http://localhost:3000", allowed.Headers.GetValues("Access-Control-Allow-Origin").Single());
            Assert.False(foreign.Headers.Contains("Access-Control-Allow-Origin"));
        }

        [Fact]
        public void SignThenVerify()
        {
            var result = Verify(SignedPdf());

            Assert.Equal(1, (int)result["totalSignatures"]);
            var signature = result["signatures"][0];
            Assert.True((bool)signature["isValid"]);
            Assert.True((bool)signature["validationDetails"]["documentIntegrity"]);
            var info = signature["signatureInfo"];
            Assert.Equal("Odobrenje", (string)info["reason"]);
            Assert.Equal("Zagreb", (string)info["location"]);
            Assert.False(string.IsNullOrEmpty((string)info["signingTime"]));
            Assert.Equal(1, (int)info["position"]["page"]);
            // The signature was placed at x = 20, y = 20. The 19 to 21 range allows for float
            // rounding between the requested position and the rectangle read back from the widget.
            Assert.InRange((float)info["position"]["x"], 19f, 21f);
            Assert.InRange((float)info["position"]["y"], 19f, 21f);
        }

        [Fact]
        public void VerifyReportsDocumentChangedAfterSigning()
        {
            // Izmjena visine stranice unutar potpisanog dijela datoteke
            var signed = Encoding.GetEncoding("ISO-8859-1").GetString(SignedPdf());
            // Swapping four characters for four keeps every byte offset in the file, so the
            // signature's byte range still parses and only the digest check fails. If " 842" is
            // not found, IndexOf returns -1 and Substring throws.
            var index = signed.IndexOf(" 842");
            var changed = signed.Substring(0, index) + " 841" + signed.Substring(index + 4);

            // ISO-8859-1 maps each byte to exactly one char and back, so the binary PDF survives
            // the string round trip apart from the edited digit.
            var details = Verify(Encoding.GetEncoding("ISO-8859-1").GetBytes(changed))["signatures"][0]["validationDetails"];

            Assert.False((bool)details["documentIntegrity"]);
            Assert.Equal("Dokument je modificiran nakon potpisivanja", (string)details["errorMessage"]);
        }

        [Fact]
        public void VerifyBuildsChainFromEmbeddedCertificates()
        {
            // Međucertifikat je samo u potpisu, korijenski je pouzdan na računalu
            var leaf = new X509Certificate2(TestFile("chain.pfx"), PfxPassword);
            var root = new X509Certificate2(TestFile("root.cer"));
            ((SignatureService)_fixture.Server.Host.Services.GetService(typeof(SignatureService))).CacheCertificate(
                leaf, new X509Certificate2Collection { leaf, new X509Certificate2(TestFile("intermediate.cer")) });
            using var store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            store.Add(root);
            try
            {
                var details = Verify(SignedPdf(leaf.Thumbprint))["signatures"][0]["validationDetails"]["certificate"];

                // Three certificates: the leaf, the intermediate from the signature, and the root
                // from the LocalMachine Root store.
                Assert.Equal(3, (int)details["chainLength"]);
            }
            finally
            {
                store.Remove(root);
            }
        }

        [Fact]
        public void VerifyUnsignedAndInvalidInput()
        {
            var invalidBase64 = Post("/api/VerifySignature", new { pdfContent = "nije base64!" });

            // An unsigned PDF is still answered with 200 (Verify asserts OK) and reports zero
            // signatures. Only undecodable input gives 400.
            Assert.Equal(0, (int)Verify(TwoPagePdf())["totalSignatures"]);
            Assert.Equal(HttpStatusCode.BadRequest, invalidBase64.StatusCode);
        }
    }
}
