/*
 * Tests GeneratorPlatformCheckPlugin against its built-in platforms and against a list it
 * downloads. A collection fixture prepares that download once: an encrypted JSON list packed into
 * a cabinet, signed with a fresh self-signed certificate, and served from a free loopback port
 * named in ZENVOZA_DOWNLOAD_URL. The fixture also points TMPDIR at its own folder, so
 * Path.GetTempPath returns that folder, where the test expects the downloaded cabinet, until
 * Dispose restores the old value.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Intel.Unite.PlatformCheck;
using Intel.Unite.Windows.Core.Context;
using Intel.Unite.Windows.Core.VproAndPlatformCheck;
using Xunit;
using static PlatformChecks.Tests.SmBios;

namespace PlatformChecks.Tests
{
    public sealed class ValidPlatformsServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        /// <summary>
        /// Read by the field initializer, before the constructor changes TMPDIR. If the variable
        /// was unset, restoring null removes it again.
        /// </summary>
        private readonly string _previousTempFolder = Environment.GetEnvironmentVariable("TMPDIR");

        public ValidPlatformsServer()
        {
            TempFolder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            var cabFolder = Directory.CreateDirectory(Path.Combine(TempFolder, "cab")).FullName;
            using (var rsa = RSA.Create(2048))
            {
                var request = new CertificateRequest("CN=ZENVOZA test", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                // The certificate carries the code-signing key usage and is valid from a day
                // before to a day after its creation.
                request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.3") }, false));
                using (var certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1)))
                {
                    Thumbprint = certificate.Thumbprint;
                    File.WriteAllText(Path.Combine(cabFolder, "cert.pem"), certificate.ExportCertificatePem());
                    File.WriteAllText(Path.Combine(cabFolder, "key.pem"), rsa.ExportPkcs8PrivateKeyPem());
                }
            }

            var json = "[{\"Manufacturer\":\"Contoso\",\"ProductName\":\"Z8\",\"Version\":\"A1\",\"ManufacturerComparisonType\":3,\"ProductComparisonType\":3,\"VersionComparisonType\":3}]";
            // PBKDF2 yields 48 bytes from the thumbprint: the first 32 are the AES-256 key and the
            // last 16 are the CBC IV. Reading the list therefore needs the signer's thumbprint.
            var keyAndIv = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(Thumbprint), Encoding.UTF8.GetBytes("ZenvoZaCheckPlugin"), 1000, HashAlgorithmName.SHA1, 48);
            using (var aes = Aes.Create())
            {
                aes.Key = keyAndIv[..32];
                File.WriteAllBytes(Path.Combine(cabFolder, "ValidPlatforms.json"), aes.EncryptCbc(Encoding.UTF8.GetBytes(json), keyAndIv[32..]));
            }

            // gcab packs the list without folder names and osslsigncode signs the cabinet. Run
            // fails the fixture if either tool exits non-zero.
            Run(cabFolder, "gcab", "-c", "-n", "unsigned.cab", "ValidPlatforms.json");
            Run(cabFolder, "osslsigncode", "sign", "-certs", "cert.pem", "-key", "key.pem", "-in", "unsigned.cab", "-out", "signed.cab");
            Cab = File.ReadAllBytes(Path.Combine(cabFolder, "signed.cab"));

            // Port 0 lets the OS pick a free port, and stopping this listener frees that port for
            // HttpListener.
            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            var url = $"http://127.0.0.1:{((IPEndPoint)port.LocalEndpoint).Port}/";
            port.Stop();
            _listener.Prefixes.Add(url);
            _listener.Start();
            Task.Run(Serve);
            Environment.SetEnvironmentVariable("ZENVOZA_DOWNLOAD_URL", url + "27715/eng/ValidPlatforms.cab");
            Environment.SetEnvironmentVariable("TMPDIR", TempFolder);
        }

        public string TempFolder { get; }
        public string Thumbprint { get; }
        public byte[] Cab { get; }

        public void Dispose()
        {
            _listener.Close();
            Environment.SetEnvironmentVariable("TMPDIR", _previousTempFolder);
            Directory.Delete(TempFolder, true);
        }

        /// <summary>
        /// Answers every request, whatever its path, with the same signed cabinet until Close stops
        /// the listener.
        /// </summary>
        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                var context = await _listener.GetContextAsync();
                await context.Response.OutputStream.WriteAsync(Cab);
                context.Response.Close();
            }
        }

        private static void Run(string folder, string program, params string[] arguments)
        {
            var startInfo = new ProcessStartInfo(program, arguments) { WorkingDirectory = folder, RedirectStandardOutput = true };
            using (var process = Process.Start(startInfo))
            {
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
            }
        }
    }

    /// <summary>
    /// One ValidPlatformsServer serves every class in this collection; it is created before their
    /// first test and disposed after the last. Tests in one collection do not run in parallel.
    /// </summary>
    [CollectionDefinition("ValidPlatforms")]
    public class ValidPlatformsCollection : ICollectionFixture<ValidPlatformsServer>
    {
    }

    [Collection("ValidPlatforms")]
    public class ZenvoZaTests
    {
        private readonly ValidPlatformsServer _server;

        public ZenvoZaTests(ValidPlatformsServer server)
        {
            _server = server;
        }

        [Fact]
        public void AcceptsBuiltInPlatformsFromEighthGeneration()
        {
            var plugin = new GeneratorPlatformCheckPlugin(new CoreRuntimeContext());
            plugin.IsValidSku(Tables(Processor(EighthGeneration), SystemInformation("LENOVO", "10V8CTO1WW", "ThinkCentre M920q")));
            // i7-10710U has five digits starting with 1, so the first two give generation 10. The
            // next test shows the same NUC refused without the IntelUnite OEM string.
            plugin.IsValidSku(Tables(Processor("Intel(R) Core(TM) i7-10710U CPU"), SystemInformation("Intel Corporation", "NUC7i7DNHE", "J83500-204"), OemStrings("IntelUnite")));
        }

        [Fact]
        public void RefusesOlderProcessorsUnlistedPlatformsAndNucsWithoutIntelUniteString()
        {
            var plugin = new GeneratorPlatformCheckPlugin(new CoreRuntimeContext());
            // i5-7500T gives generation 7, below the eighth-generation minimum that the test name
            // states.
            Refuses(plugin, "Minimum processor generation not met", Processor(SeventhGeneration), SystemInformation("LENOVO", "10V8", "M920"));
            Refuses(plugin, "IntelUnite not found in type11 tables", Processor(EighthGeneration), SystemInformation("Intel Corporation", "NUC7i7DNHE", "J83500-204"));
            // An unlisted Lenovo model is refused even with the IntelUnite string.
            Refuses(plugin, "Data not found in type1 tables", Processor(EighthGeneration), SystemInformation("LENOVO", "10V9", "M720"), OemStrings("IntelUnite"));
        }

        [Fact]
        public void LoadsDownloadedPlatformsOnlyWhenSignedByTrustedCertificate()
        {
            // Removes cabinets left by earlier plugins, so the single cabinet found next must come
            // from constructing this plugin.
            foreach (var cachedCab in Directory.GetFiles(_server.TempFolder, "*ValidPlatforms.cab"))
            {
                File.Delete(cachedCab);
            }

            var machine = new[] { Processor(EighthGeneration), SystemInformation("Contoso", "Z8 Tower", "A1 rev") };
            var plugin = new GeneratorPlatformCheckPlugin(new CoreRuntimeContext());
            Assert.Equal(_server.Cab, File.ReadAllBytes(Assert.Single(Directory.GetFiles(_server.TempFolder, "*ValidPlatforms.cab"))));
            // The test expects the downloaded Contoso entry to be ignored while the server's
            // thumbprint is not among the trusted ones.
            Assert.Throws<SmBiosDataMissingException>(() => plugin.IsValidSku(Tables(machine)));

            // Sets the private static ValidCertificates, and the value stays set for the rest of
            // the test run. The test expects the lower-case thumbprint still to match.
            typeof(GeneratorPlatformCheckPlugin).GetProperty("ValidCertificates", BindingFlags.NonPublic | BindingFlags.Static)
                .SetValue(null, new Collection<string> { _server.Thumbprint.ToLowerInvariant() });
            // The new plugin is expected to match Z8 Tower and A1 rev against the downloaded entry
            // for Z8 and A1.
            new GeneratorPlatformCheckPlugin(new CoreRuntimeContext()).IsValidSku(Tables(machine));
        }
    }
}
