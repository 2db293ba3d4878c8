/*
 * Decides from SMBIOS data whether this platform is a supported SKU. IsValidSku first reads the
 * processor generation from the first type-4 table and rejects any generation above 7. It then
 * calls SearchInSmBios, which walks the type-2 baseboard tables and asks Checker to match their
 * manufacturer and product strings. Every failure is raised as SmBiosDataMissingException; a
 * normal return means the platform is valid. The constructor builds the default checker, which the
 * public Checker property can replace before any check runs.
 */
using System;
using System.Collections.Generic;
using Intel.Unite.Common.Logging;
using Intel.Unite.Windows.Core.Context;
using Intel.Unite.Windows.Core.VproAndPlatformCheck;

namespace Intel.Unite.PlatformCheck
{
    public class Xs3Da1HgPlugin : IVproAndPlatformCheckPlugin
    {
        private readonly CoreRuntimeContext _coreRuntimeContext;
        public IPluginInfo PluginInfo { get; private set; }
        public IChecker Checker { get; set; }

        /// <summary>
        /// The class name, used as the log source in every message.
        /// </summary>
        private string CONST_CLASS_NAME = typeof(Xs3Da1HgPlugin).Name;

        public Xs3Da1HgPlugin(CoreRuntimeContext coreRuntimeContext)
        {
            // Id is a new Guid for each instance, so it differs between constructions.
            PluginInfo = new PluginInfo
            {
                Name = "XS3DA1HG",
                Company = "Intel Corporation",
                Copyright = "",
                Description = "Intel Platform Check Plugin.",
                Id = Guid.NewGuid()
            };

            Checker = new Xs3Da1HgChecker(coreRuntimeContext);
            _coreRuntimeContext = coreRuntimeContext;
        }

        public void IsValidSku(ISmBiosManager smbios)
        {
            const int maxProcessorGeneration = 7;
            const byte processorInformationTypeNumber = 4;
            var processorInformationTables =
                smbios.GetTablesByType(processorInformationTypeNumber); // SMBios type 4 table

            // Only the first type-4 table is read, so at least one must exist.
            var processorGenerationResult = PlatformCheckHelper.GetProcessorGeneration(
                processorInformationTables[0].strings);
            if (!processorGenerationResult.Success)
            {
                throw new SmBiosDataMissingException($"Error finding processor generation." +
                                                     $"{processorGenerationResult.ErrorMessage}");
            }

            // For example, generation 8 throws here, while 7 or lower continues to the baseboard
            // search.
            if (processorGenerationResult.Generation > maxProcessorGeneration)
            {
                throw new SmBiosDataMissingException("Maximum processor generation not met. Expected " +
                                                     $"{maxProcessorGeneration}, actual {processorGenerationResult.Generation}." +
                                                     $" This platform should be checked by another Platform check");
            }


            // The success message below is logged only when the search returns without throwing.
            SearchInSmBios(smbios);
            _coreRuntimeContext.LogManager.LogMessage(LogLevel.Debug,CONST_CLASS_NAME,$"{PluginInfo.Name} Platform Check (SKU) is: Valid");
        }

        private void SearchInSmBios(ISmBiosManager smbios)
        {
            _coreRuntimeContext.LogManager.LogMessage(LogLevel.Debug, CONST_CLASS_NAME, "Checking Type-2 tables");
            const byte baseBoardInformationTypeNumber = 2;
            var baseboardtables = smbios.GetTablesByType(baseBoardInformationTypeNumber); //SMBios type 2 table
            // With no type-2 tables at all, the else branch throws at once.
            if (baseboardtables.Count > 0)
            {
                var index = 1;
                // Holds the message from the most recent failing table; a match clears it.
                string exceptionstring = string.Empty;
                foreach (var smBiosTable in baseboardtables)
                {
                    try
                    {
                        // Offsets 4 and 5 are read below, so the formatted data needs at least 6
                        // bytes.
                        if (smBiosTable.FormattedData.Length >= 6)
                        {
                            // SMBIOS string fields are 1-based indexes into the string set, so a
                            // byte value of 1 selects strings[0].
                            var manufacturer = smBiosTable.strings[smBiosTable.FormattedData[4] - 1];//Corporation
                            if (Checker.CheckCorporation(manufacturer))
                            {
                                _coreRuntimeContext.LogManager.LogMessage(LogLevel.Debug, CONST_CLASS_NAME, $"Corporation-Check found: {manufacturer}");
                                // The product string is trimmed and wrapped in a list because
                                // CheckProduct takes a list.
                                var products = new List<string> {smBiosTable.strings[smBiosTable.FormattedData[5] - 1].Trim()};
                                if (Checker.CheckProduct(products))
                                {
                                    _coreRuntimeContext.LogManager.LogMessage(LogLevel.Debug, CONST_CLASS_NAME, $"Product-Check Found.");
                                    // Clearing the message means failures on earlier tables do not
                                    // fail the search once a later table matches.
                                    exceptionstring = string.Empty;
                                    break;
                                }
                                else
                                {
                                    // Like the other throws in this try, this one is caught below,
                                    // so the loop moves on to the next table.
                                    throw new SmBiosDataMissingException("Product-Check not found.");
                                }
                            }
                            else
                            {
                                throw new SmBiosDataMissingException($"Corporation-Check not found.");
                            }
                        }
                        else
                        {
                            throw new SmBiosDataMissingException($"On the {index} Type-2 table: formattedData (Offset) 5 or 6 not found. These are required to get the Corp-string-index and Product-string-index respectively.");
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception is caught here, including a bad string index. Only the
                        // latest message is kept.
                        exceptionstring = ex.Message;
                    }
                    index++;
                }

                // This is reached without a break only when no table matched, and then the last
                // table's message is rethrown.
                if(!string.IsNullOrEmpty(exceptionstring))
                throw new SmBiosDataMissingException(exceptionstring);
            }
            else
            {
                throw new SmBiosDataMissingException("Type-2 tables not found on SMBios.");
            }
        }
    }
}
