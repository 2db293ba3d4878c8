/*
 * Decides whether the host is an accepted platform from its SMBIOS tables. IsValidSku requires
 * processor generation 8 or later, then matches the system manufacturer, product and version
 * against built-in entries plus entries merged at construction from a signed, encrypted CAB cached
 * in the temp folder. The constructor then downloads a fresh CAB over that cache, so new entries
 * count from a later construction. On a miss, IsValidSku retries the cached CAB alone, fetches a
 * new copy for next time, and rethrows. ValidCertificates is static, so its value is shared by
 * every instance.
 */
using Intel.Unite.Common.Extensions;
using Intel.Unite.Common.Logging;
using Intel.Unite.Windows.Core.Context;
using Intel.Unite.Windows.Core.VproAndPlatformCheck;
using Microsoft.Deployment.Compression.Cab;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace Intel.Unite.PlatformCheck
{
    public class GeneratorPlatformCheckPlugin : IVproAndPlatformCheckPlugin
    {
        #region Fields

        /// <summary>
        /// UTF-8 bytes of this value are the PBKDF2 salt in AesDecrypt.
        /// </summary>
        private const string Salt = "ZenvoZaCheckPlugin";

        /// <summary>
        /// Sole entry put into ValidCertificates, which SignatureValidation.IsCertificateValid
        /// receives when a cached CAB is checked.
        /// </summary>
        private const string Sha2CertificateName = "AC03A276AF1F750B758208BC254A2838D92E7D63";

        /// <summary>
        /// ZENVOZA_DOWNLOAD_URL overrides the base address; because the default ends in a file
        /// segment, resolving the relative name ValidPlatforms.cab against it replaces that segment
        /// with the same name, while a base ending in a slash gets the name appended.
        /// </summary>
        private static readonly string DownloadUrl = Environment.GetEnvironmentVariable("ZENVOZA_DOWNLOAD_URL") ?? "https://downloadmirror.example/27715/eng/ValidPlatforms.cab";

        /// <summary>
        /// Built-in entries followed by any merged from the cached CAB at construction; searched by
        /// the one-argument SearchInSmBios.
        /// </summary>
        private readonly Collection<PlatformCheckData> _validPlatforms;

        private readonly CoreRuntimeContext _coreRuntimeContext;
        private readonly string _constClassName = nameof(GeneratorPlatformCheckPlugin);

        #endregion

        #region Properties

        /// <summary>
        /// Static, so an assignment by any instance holds for all; the two cache readers reset it
        /// to the single Sha2CertificateName entry.
        /// </summary>
        private static Collection<string> ValidCertificates { get; set; }

        public IPluginInfo PluginInfo { get; private set; }
        public IChecker Checker { get; set; }

        #endregion

        #region Constructor

        public GeneratorPlatformCheckPlugin(CoreRuntimeContext coreRuntimeContext)
        {
            // Id is a new Guid on every construction, so it does not identify the plugin across
            // runs.
            PluginInfo = new PluginInfo
            {
                Name = "ZENVOZA",
                Company = "Example Vendor",
                Copyright = "",
                Description = "Generator Processor Platform Check Plugin.",
                Id = Guid.NewGuid(),
            };

            Checker = new ZenvoZaChecker(coreRuntimeContext);
            _coreRuntimeContext = coreRuntimeContext;

            _validPlatforms = new Collection<PlatformCheckData>();
            // Every built-in field matches case-insensitively as a substring, so a host product
            // string like ABC123X matches an expected abc123.
            const ComparisonType defaultComparisonType = (ComparisonType.IgnoreCase | ComparisonType.UseContains);

            // The first three entries require the marker string in a type 11 table; the last three
            // match without it.
            _validPlatforms.Add(new PlatformCheckData("Intel Corporation", "NUC7i7DN", "J83500", defaultComparisonType, defaultComparisonType, defaultComparisonType, true));
            _validPlatforms.Add(new PlatformCheckData("Intel Corporation", "NUC7i7DN", "J85069", defaultComparisonType, defaultComparisonType, defaultComparisonType, true));
            _validPlatforms.Add(new PlatformCheckData("Intel Corporation", "NUC7i7DN", "J85489", defaultComparisonType, defaultComparisonType, defaultComparisonType, true));
            _validPlatforms.Add(new PlatformCheckData("LENOVO", "10V7", "M910", defaultComparisonType, defaultComparisonType, defaultComparisonType, false));
            _validPlatforms.Add(new PlatformCheckData("LENOVO", "10V8", "M920", defaultComparisonType, defaultComparisonType, defaultComparisonType, false));
            _validPlatforms.Add(new PlatformCheckData("LENOVO", "10R4", "M910", defaultComparisonType, defaultComparisonType, defaultComparisonType, false));
            // Runs after the built-in entries are added, so merged entries are appended after
            // them; cache and download errors are logged rather than thrown.
            DownloadPlatformChecks();
        }

        #endregion

        #region Validation

        /// <summary>
        /// Returns normally when the host is accepted and throws SmBiosDataMissingException when it
        /// is not; the processor check comes first and has no online retry.
        /// </summary>
        public void IsValidSku(ISmBiosManager smbios)
        {
            #region Check for valid processor type.

            // Example: generation 7 fails with "Expected 8, actual 7"; 8 or higher passes.
            int validGeneration = 8;
            // Type 4 is the SMBIOS processor table; only the first one's strings are inspected.
            List<ISmBiosTable> tables = smbios.GetTablesByType(4);
            ProcessorGenerationCheckResult result = PlatformCheckHelper.GetProcessorGeneration(tables[0].strings);
            if (!result.Success)
                throw new SmBiosDataMissingException($"Error finding processor generation.{result.ErrorMessage}");

            if (result.Generation < validGeneration)
                throw new SmBiosDataMissingException($"Minimum processor generation not met. Expected {validGeneration}, actual {result.Generation}");

            _coreRuntimeContext.LogManager.LogMessage(LogLevel.Info, _constClassName, $"Valid processor generation found {result.Generation}");

            #endregion

            #region Validate platform.
            try
            {
                SearchInSmBios(smbios);
            }
            catch (SmBiosDataMissingException)
            {
                // The cached CAB is consulted only after the built-in search misses; if it misses
                // too, the exception from the built-in search is the one rethrown.
                if(!IsValidOnlinePlatformCheck(smbios))
                    throw;
            }
            
            #endregion

            _coreRuntimeContext.LogManager.LogMessage(LogLevel.Info, _constClassName, $"{PluginInfo.Name} Platform Check (SKU) is: Valid");
        }

        private void SearchInSmBios(ISmBiosManager smbios)
        {
            SearchInSmBios(smbios, _validPlatforms);
        }

        /// <summary>
        /// firstValue is the host's SMBIOS text and secondValue the expected value, so UseContains
        /// asks whether the expected value appears within the host's. Only IgnoreCase and
        /// UseContains are read; any other flag set, such as Wildcard alone, gives exact ordinal
        /// equality. Example: IgnoreCase|UseContains with "Model X910q" and "x910" returns true;
        /// None returns false.
        /// </summary>
        private bool CompareValues(string firstValue, string secondValue, ComparisonType comparisonType)
        {
            if (comparisonType.HasFlag(ComparisonType.IgnoreCase))
            {
                if (comparisonType.HasFlag(ComparisonType.UseContains))
                {
                    return firstValue.Contains(secondValue, StringComparison.OrdinalIgnoreCase);
                }
                return string.Compare(firstValue, secondValue, StringComparison.OrdinalIgnoreCase) == 0;
            }

            if (comparisonType.HasFlag(ComparisonType.UseContains))
            {
                return firstValue.Contains(secondValue, StringComparison.Ordinal);
            }
            return string.Compare(firstValue, secondValue, StringComparison.Ordinal) == 0;
        }
        #endregion

        #region Online check
        /// <summary>
        /// Searches only the cached CAB's entries, not the built-in list; a download starts only
        /// after that miss and its file is read on a later call, so this call still returns false.
        /// </summary>
        private bool IsValidOnlinePlatformCheck(ISmBiosManager smbios)
        {
            const string onlineCabFileName = "ValidPlatforms.cab";
            
            string localCabFileName = $@"{Path.GetTempPath()}\{onlineCabFileName}";
            

            // Set before LoadFile because the signature check reads it.
            ValidCertificates = new Collection<string> { Sha2CertificateName };
            Collection<PlatformCheckData> collection = LoadFile(localCabFileName);
            if (IsValidPlatform(collection, smbios))
                return true;

            CabDownload(onlineCabFileName, localCabFileName);
            return false;
        }

        /// <summary>
        /// Returns the decrypted entries of a signed cached CAB, or an empty collection when the
        /// file is absent, fails the signature check, or any step throws; exceptions are logged as
        /// warnings.
        /// </summary>
        private Collection<PlatformCheckData> LoadFile(string file)
        {
            Collection<PlatformCheckData> collection = new Collection<PlatformCheckData>();
            try
            {
                if (File.Exists(file))
                {
                    string hash;
                    if (
                        SignatureValidation.IsCertificateValid(file, ValidCertificates,
                            out hash))
                    {
                        string sourceFile = $@"{Path.GetTempPath()}\ValidPlatforms.json";
                        ReadCab(file, sourceFile);

                        byte[] bytesToBeDecrypted = File.ReadAllBytes(sourceFile);
                        // The hash reported by the signature check, as UTF-8 bytes, is the
                        // password for key derivation, so a CAB with a different hash produces a
                        // different key.
                        byte[] actualKey = Encoding.UTF8.GetBytes(hash);
                        byte[] bytesDecrypted = AesDecrypt(bytesToBeDecrypted, actualKey);

                        string json = Encoding.UTF8.GetString(bytesDecrypted);

                        Collection<PlatformCheckData> actualCollection = JsonConvert.DeserializeObject<Collection<PlatformCheckData>>(json);
                        foreach (PlatformCheckData platformCheckData in actualCollection)
                        {
                            collection.Add(platformCheckData);
                        }

                        File.Delete(sourceFile);
                    }
                }
            }
            catch (Exception ex)
            {
                _coreRuntimeContext.LogManager.LogMessage(LogLevel.Warning, _constClassName, $"Error in local cache check. {ex.Message}");
            }
            return collection;
        }

        /// <summary>
        /// Turns the SmBiosDataMissingException from SearchInSmBios into false; other exception
        /// types still propagate.
        /// </summary>
        private bool IsValidPlatform(Collection<PlatformCheckData> collection, ISmBiosManager smbios)
        {
            try
            {
                SearchInSmBios(smbios, collection);
                return true;
            }
            catch (SmBiosDataMissingException)
            {
                return false;
            }
        }
        
        /// <summary>
        /// Uses the ten-second TimedOutWebClient and writes the result over the cached CAB; a
        /// failed download is logged and leaves the existing file untouched.
        /// </summary>
        private void CabDownload(string onlineCabFileName, string localCabFileName)
        {
            try
            {
                TimedOutWebClient wc = new TimedOutWebClient { BaseAddress = DownloadUrl };
                byte[] data = wc.DownloadData(onlineCabFileName);
                File.WriteAllBytes(localCabFileName, data);
            }
            catch (Exception ex)
            {
                _coreRuntimeContext.LogManager.LogMessage(LogLevel.Warning, _constClassName, $"Error in online check. {ex.Message}");
            }
        }
        #endregion

        #region Download valid platformData types
        /// <summary>
        /// Merges the cached CAB into _validPlatforms, then replaces the cache with a fresh
        /// download that a later construction reads. Unlike CabDownload it uses a plain WebClient,
        /// so no ten-second timeout is set.
        /// </summary>
        private void DownloadPlatformChecks()
        {
            const string onlineCabFileName = "ValidPlatforms.cab";

            string localCabFileName = $@"{Path.GetTempPath()}\ValidPlatforms.cab";
            try
            {
                if (File.Exists(localCabFileName))
                {
                    string hash;
                    if (
                        SignatureValidation.IsCertificateValid(localCabFileName, ValidCertificates,
                            out hash))
                    {
                        string sourceFile = $@"{Path.GetTempPath()}\ValidPlatforms.json";
                        ReadCab(localCabFileName, sourceFile);

                        byte[] bytesToBeDecrypted = File.ReadAllBytes(sourceFile);
                        byte[] actualKey = Encoding.UTF8.GetBytes(hash);
                        byte[] bytesDecrypted = AesDecrypt(bytesToBeDecrypted, actualKey);

                        string json = Encoding.UTF8.GetString(bytesDecrypted);

                        Collection<PlatformCheckData> toDeserialize = JsonConvert.DeserializeObject<Collection<PlatformCheckData>>(json);
                        foreach (PlatformCheckData platformCheckData in toDeserialize)
                        {
                            _validPlatforms.Add(platformCheckData);
                        }

                        File.Delete(sourceFile);
                    }
                }

                ValidCertificates = new Collection<string> { Sha2CertificateName };
                try
                {
                    System.Net.WebClient wc = new System.Net.WebClient { BaseAddress = DownloadUrl };
                    byte[] data = wc.DownloadData(onlineCabFileName);
                    File.WriteAllBytes(localCabFileName, data);
                }
                catch (Exception ex)
                {
                    _coreRuntimeContext.LogManager.LogMessage(LogLevel.Warning, _constClassName, $"Error in online check. {ex.Message}");
                }
            }
            catch (Exception ex)
            {
                _coreRuntimeContext.LogManager.LogMessage(LogLevel.Warning, _constClassName, $"Error in online check. {ex.Message}");
            }
        }
        #endregion

        /// <summary>
        /// Accepts when any type 1 table matches any entry in platformData on all three fields,
        /// logging and returning; otherwise throws SmBiosDataMissingException, including when no
        /// type 4 table exists.
        /// </summary>
        private void SearchInSmBios(ISmBiosManager smbios, Collection<PlatformCheckData> platformData)
        {
            List<ISmBiosTable> type11Tables = smbios.GetTablesByType(11);
            List<ISmBiosTable> type1Tables = smbios.GetTablesByType(1);
            List<ISmBiosTable> type4Tables = smbios.GetTablesByType(4);

            if (type4Tables == null || type4Tables.Count == 0)
                throw new SmBiosDataMissingException("type4 tables not found.");

            ProcessorGenerationCheckResult processorGenerationCheckResult = PlatformCheckHelper.GetProcessorGeneration(type4Tables[0].strings);

            // Set when any type 11 (OEM strings) table holds the marker, compared
            // case-insensitively; it gates entries with CheckForIntelUniteString.
            bool intelUniteStringFound = false;
            foreach (ISmBiosTable table in type11Tables)
            {
                foreach (string value in table.strings)
                {
                    if (value.Contains("IntelUnite", StringComparison.OrdinalIgnoreCase))
                    {
                        intelUniteStringFound = true;
                    }
                }
            }

            foreach (ISmBiosTable table in type1Tables)
            {
                foreach (PlatformCheckData platform in platformData)
                {
                    // Any exception for one entry, such as a bad string index, counts as no match
                    // for that entry and the search moves on.
                    try
                    {
                        if (platform.CheckForIntelUniteString && !intelUniteStringFound)
                            continue;

                        // Bytes 0x04, 0x05 and 0x06 of the type 1 (system information) structure
                        // are 1-based indexes into its string set, hence the - 1: an index of 2
                        // reads strings[1]. An index of 0 means no string and yields -1, which
                        // throws and is swallowed above.
                        string manufacturer = table.strings[table.FormattedData[0x04] - 1];
                        string sku = table.strings[table.FormattedData[0x05] - 1];
                        string version = table.strings[table.FormattedData[0x06] - 1];

                        // All three fields must match; && stops at the first mismatch.
                        bool valid = (CompareValues(manufacturer, platform.Manufacturer, platform.ManufacturerComparisonType)
                                      && CompareValues(sku, platform.ProductName, platform.ProductComparisonType)
                                      && CompareValues(version, platform.Version, platform.VersionComparisonType));

                        if (valid)
                        {
                            _coreRuntimeContext.LogManager.LogMessage(LogLevel.Info, _constClassName, "Valid platform check found.");
                            return;
                        }
                    }
                    catch (Exception)
                    {

                    }
                }
            }

            // This message is chosen whenever the marker is absent, even if the entries that
            // failed did not require it.
            if (!intelUniteStringFound)
                throw new SmBiosDataMissingException("IntelUnite not found in type11 tables.");

            throw new SmBiosDataMissingException("Data not found in type1 tables.");
        }

        #region helper methods

        /// <summary>
        /// Derives key and IV from one PBKDF2 stream (Rfc2898DeriveBytes, 1000 iterations, Salt):
        /// the first 32 bytes become the AES-256 key and the next 16 the IV, so swapping the two
        /// GetBytes calls changes both. Decrypts in CBC mode with the default PKCS7 padding.
        /// </summary>
        public static byte[] AesDecrypt(byte[] bytesToBeDecrypted, byte[] passwordBytes)
        {
            byte[] decryptedBytes;
            byte[] saltBytes = Encoding.UTF8.GetBytes(Salt);

            using (MemoryStream ms = new MemoryStream())
            {
                using (RijndaelManaged aes = new RijndaelManaged())
                {
                    aes.KeySize = 256;
                    aes.BlockSize = 128;

                    Rfc2898DeriveBytes key = new Rfc2898DeriveBytes(passwordBytes, saltBytes, 1000);
                    aes.Key = key.GetBytes(aes.KeySize / 8);
                    aes.IV = key.GetBytes(aes.BlockSize / 8);
                    aes.Mode = CipherMode.CBC;

                    // The decryptor writes plaintext into ms; Close flushes the final block and
                    // strips padding, which must happen before ms.ToArray().
                    using (CryptoStream cs = new CryptoStream(ms, aes.CreateDecryptor(), CryptoStreamMode.Write))
                    {
                        cs.Write(bytesToBeDecrypted, 0, bytesToBeDecrypted.Length);
                        cs.Close();
                    }
                    decryptedBytes = ms.ToArray();
                }
            }
            return decryptedBytes;
        }

        /// <summary>
        /// Extracts only the ValidPlatforms.json entry of the CAB to sourceFile.
        /// </summary>
        private static void ReadCab(string sourceCab, string sourceFile)
        {
            CabInfo info = new CabInfo(sourceCab);
            info.UnpackFile("ValidPlatforms.json", sourceFile);
            info.Refresh();
        }

        #endregion
    }
}
