/*
 * Validates the platform SKU from SMBIOS data. IsValidSku reads the processor generation from the
 * first type-4 table and rejects anything newer than generation 7, then SearchInSmBios requires a
 * type-11 table whose strings pass the checker's product test. Every failure throws
 * SmBiosDataMissingException; success is only logged, so a normal return means the SKU is valid.
 */
using System;
using System.Linq;
using Intel.Unite.Common.Logging;
using Intel.Unite.Windows.Core.Context;
using Intel.Unite.Windows.Core.VproAndPlatformCheck;

namespace Intel.Unite.PlatformCheck
{
    public class Bdk9S4CuCheckPlugin : IVproAndPlatformCheckPlugin
    {
        private readonly CoreRuntimeContext _coreRuntimeContext;

        public IPluginInfo PluginInfo
        {
            get; private set;
        }


        public IChecker Checker { get; set; }

        private string CONST_CLASS_NAME = typeof(Bdk9S4CuCheckPlugin).Name;

        public Bdk9S4CuCheckPlugin(CoreRuntimeContext coreRuntimeContext)
        {
            // Id is a fresh Guid on each construction, so it differs between instances.
            PluginInfo = new PluginInfo
            {
                Name = "BDK9S4CU",
                Company = "Lenovo",
                Copyright = "",
                Description = "Lenovo Platform Check Plugin.",
                Id = Guid.NewGuid()
            };

            Checker = new Bdk9S4CuChecker(coreRuntimeContext);
            _coreRuntimeContext = coreRuntimeContext;
        }

        public void IsValidSku(ISmBiosManager smbios)
        {
            var MaximumProcessorGeneration = 7;
            var type4s = smbios.GetTablesByType(4);
            // Only the strings of the first type-4 table are read.
            ProcessorGenerationCheckResult result = PlatformCheckHelper.GetProcessorGeneration(type4s[0].strings);
            if (!result.Success)
                throw new SmBiosDataMissingException($"Error finding processor generation.{result.ErrorMessage}");

            // Generation 7 passes while 8 throws, leaving newer platforms to another check.
            if (result.Generation > MaximumProcessorGeneration)
                throw new SmBiosDataMissingException($"Maximum processor generation not met. Expected {MaximumProcessorGeneration}, actual {result.Generation}. This platform should be checked by another Platform check");

            // Any exception thrown here skips the Valid log below.
            SearchInSmBios(smbios);
            _coreRuntimeContext.LogManager.LogMessage(LogLevel.Info, CONST_CLASS_NAME, PluginInfo.Name + " Platform Check (SKU) is: Valid");
        }

        private void SearchInSmBios(ISmBiosManager smbios)
        {
            _coreRuntimeContext.LogManager.LogMessage(LogLevel.Info, CONST_CLASS_NAME, "No Corporation-Check required." );
            _coreRuntimeContext.LogManager.LogMessage(LogLevel.Info, CONST_CLASS_NAME,
                "Checking Type-11 tables");
            var type11s = smbios.GetTablesByType(11);
            // Having no type-11 tables and having none that match fail with different messages.
            if (type11s.Count > 0)
            {
                // One matching type-11 table is enough; Any stops at the first match.
                if (type11s.Any(type11 => Checker.CheckProduct(type11.strings)))
                {
                    _coreRuntimeContext.LogManager.LogMessage(LogLevel.Info, CONST_CLASS_NAME, "Product-Check Found.");
                }
                else
                    throw new SmBiosDataMissingException("Product-Check not found.");
            }
            else
                throw new SmBiosDataMissingException("Type-11 tables not found on SMBios.");
        }
    }
}
