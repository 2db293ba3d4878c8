// Stand-in for the Intel Unite host's Authenticode check of a downloaded file: reads and verifies its signature with Debian's osslsigncode.
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography.Pkcs;

namespace Intel.Unite.Windows.Core.VproAndPlatformCheck
{
    public static class SignatureValidation
    {
        public static bool IsCertificateValid(string file, Collection<string> validCertificates, out string hash)
        {
            hash = null;
            if (validCertificates == null)
            {
                return false;
            }

            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            try
            {
                var signatureFile = Path.Combine(folder, "signature.der");
                if (RunOsslSignCode("extract-signature", "-in", file, "-out", signatureFile) != 0)
                {
                    return false;
                }

                var signedCms = new SignedCms();
                signedCms.Decode(File.ReadAllBytes(signatureFile));
                var certificate = signedCms.SignerInfos[0].Certificate;
                if (!validCertificates.Any(thumbprint => string.Equals(thumbprint, certificate.Thumbprint, StringComparison.OrdinalIgnoreCase)))
                {
                    return false;
                }

                var certificateFile = Path.Combine(folder, "signer.pem");
                File.WriteAllText(certificateFile, "-----BEGIN CERTIFICATE-----\n" + Convert.ToBase64String(certificate.RawData) + "\n-----END CERTIFICATE-----\n");
                if (RunOsslSignCode("verify", "-in", file, "-CAfile", certificateFile) != 0)
                {
                    return false;
                }

                hash = certificate.Thumbprint;
                return true;
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        private static int RunOsslSignCode(params string[] arguments)
        {
            var startInfo = new ProcessStartInfo("osslsigncode", string.Join(" ", arguments.Select(argument => $"\"{argument}\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (var process = Process.Start(startInfo))
            {
                var error = process.StandardError.ReadToEndAsync();
                process.StandardOutput.ReadToEnd();
                error.Wait();
                process.WaitForExit();
                return process.ExitCode;
            }
        }
    }
}
