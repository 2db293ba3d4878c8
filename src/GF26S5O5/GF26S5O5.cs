/*
 * Validates the machine against SMBIOS data. PlatformCheckPlugin.IsValidSku reads the first type 1
 * table and asks the checker to match its vendor string and product strings. It also requires at
 * least one type 208 table whose second string holds an eight-digit power-on date inside a range.
 * Every failed step throws SmBiosDataMissingException instead of returning, so the "Valid" debug
 * message is logged only after all checks pass. The checker's vendor and model lists are fixed in
 * its constructor, and both classes log through the same runtime context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Intel.Unite.Common.Extensions;
using Intel.Unite.Common.Logging;
using Intel.Unite.Windows.Core.Context;
using Intel.Unite.Windows.Core.VproAndPlatformCheck;

namespace Intel.Unite.PlatformCheck
{
    class Gf26S5O5Checker : IChecker
    {
        /// <summary>
        /// The class name is used as the source tag on every log entry this checker writes.
        /// </summary>
        private readonly string _constClassName = typeof(Gf26S5O5Checker).Name;
        private readonly CoreRuntimeContext _coreRuntimeContext;

        private string Corp { get; set; }
        private string[] Products { get; set; }

        public Gf26S5O5Checker(CoreRuntimeContext coreRuntimeContext)
        {
            Corp = "DELL";
            // Each entry is passed to an ignore-case Contains extension, so it is compared against
            // whole SMBIOS strings rather than required to equal them.
            Products = new[] { "OPTIPLEX 9020M", "OPTIPLEX 7040", "OPTIPLEX 7050", "OPTIPLEX 7060", "OPTIPLEX 7460", "OPTIPLEX 7760" };
            _coreRuntimeContext = coreRuntimeContext;
        }

        public bool CheckCorporation(string corp)
        {
            return corp.Contains(Corp, StringComparison.InvariantCultureIgnoreCase);
        }

        public bool CheckProduct(List<string> products)
        {
            // True as soon as any SMBIOS string contains any listed model, and an empty list
            // yields false.
            return products.Any(x => Products.Any(y => x.Contains(y, StringComparison.InvariantCultureIgnoreCase)));
        }

        /// <summary>
        /// Each rejection path only records a reason and falls through to the single warning log at
        /// the end, and the sole true return is inside the try.
        /// </summary>
        public bool AdditionalCheck(List<string> type208Strings)
        {
            string failureReason;

            if (type208Strings == null)
            {
                failureReason = "Type 208 has no strings (null).";
            }
            else if (type208Strings.Count < 2)
            {
                failureReason = "Type 208 has less than 2 strings.";
            }
            else if (type208Strings[1].Trim().Length != 8)
            {
                failureReason = "Type 208 second string length is not 8.";
            }
            else
            {
                var powerOnDateStr = type208Strings[1].Trim();
                try
                {
                    // The trimmed string is read as four year digits, two month digits and two day
                    // digits. Non-digits make int.Parse throw, and an impossible value such as
                    // month 13 in "20171399" makes the DateTime constructor throw, and both land
                    // in the catch.
                    var powerOnDate = new DateTime(int.Parse(powerOnDateStr.Substring(0, 4)),  // Year
                                                   int.Parse(powerOnDateStr.Substring(4, 2)),  // Month
                                                   int.Parse(powerOnDateStr.Substring(6, 2))); // Day

                    // Both bounds are exclusive, and the upper one is the local clock, so a date
                    // later than now is rejected.
                    if (powerOnDate > new DateTime(2015, 08, 01) && powerOnDate < DateTime.Now)
                        return true;

                    failureReason = "Power On Date outside of valid range: " + powerOnDate;
                }
                catch (Exception exception)
                {
                    failureReason = "Exception: Failed parsing the Power On Date: " + powerOnDateStr;
                    // A parse failure is logged here with its exception and is then logged again
                    // by the general warning below.
                    _coreRuntimeContext.LogManager.LogException(_constClassName, "Exception: Failed parsing the Power On Date: " + powerOnDateStr, exception);
                }
            }

            _coreRuntimeContext.LogManager.LogMessage(LogLevel.Warning, _constClassName, "Invalid Power On Date. " + failureReason);

            return false;
        }
    }

    public class PlatformCheckPlugin : IVproAndPlatformCheckPlugin
    {
        private readonly CoreRuntimeContext _coreRuntimeContext;
        private readonly string _constClassName = typeof(PlatformCheckPlugin).Name;

        public IPluginInfo PluginInfo { get; private set; }
       
        /// <summary>
        /// The public setter lets a caller replace the checker that SearchInSmBios consults.
        /// </summary>
        public IChecker Checker { get; set; }

        public PlatformCheckPlugin(CoreRuntimeContext coreRuntimeContext)
        {
            PluginInfo = new PluginInfo
            {
                Name = @"GF26S5O5",
                Company = "Dell Inc.",
                Copyright = "",
                Description = "Dell Platform Check Plugin.",
                Id = Guid.NewGuid()
            };
            Checker = new Gf26S5O5Checker(coreRuntimeContext);
            _coreRuntimeContext = coreRuntimeContext;
        }

        /// <summary>
        /// Nothing is returned, so a failed check reaches the caller only as the exception thrown
        /// by SearchInSmBios.
        /// </summary>
        public void IsValidSku(ISmBiosManager smbios)
        {
            SearchInSmBios(smbios);
            _coreRuntimeContext.LogManager.LogMessage(LogLevel.Debug, _constClassName, PluginInfo.Name + " Platform Check (SKU) is: Valid");
        }

        private void SearchInSmBios(ISmBiosManager smbios)
        {                  
            _coreRuntimeContext.LogManager.LogMessage(LogLevel.Debug, _constClassName, "Checking Type-1 tables");

            var type1Tables = smbios.GetTablesByType(1);
            if (type1Tables.Count <= 0)
                throw new SmBiosDataMissingException("Type-1 tables not found on SMBios.");

            var firstType1Table = type1Tables[0];
            // Index 4 must exist because that byte selects the vendor string.
            if (firstType1Table.FormattedData.Length <= 4)
                throw new SmBiosDataMissingException("On first Type-1 table: formattedData (Offset) 5 not found. This is required to get the Corp-string-index.");

            // The byte is a 1-based string number, so a value of 1 selects strings[0].
            var corp = firstType1Table.strings[firstType1Table.FormattedData[4] - 1];
            if (!Checker.CheckCorporation(corp))
                throw new SmBiosDataMissingException("Corporation-Check not found.");

            _coreRuntimeContext.LogManager.LogMessage(LogLevel.Debug, _constClassName, "Corporation-Check Found: " + corp);
            
            // Checks run in the order vendor, power-on date, product, and the first failure
            // decides which exception message is thrown.
            var type208Tables = smbios.GetTablesByType(208);
            if (!CheckPowerOnDate(type208Tables))
                throw new SmBiosDataMissingException("Invalid Power-On Date.");

            if (!Checker.CheckProduct(firstType1Table.strings))
                throw new SmBiosDataMissingException("Product-Check not found.");

            _coreRuntimeContext.LogManager.LogMessage(LogLevel.Debug, _constClassName, "Product-Check Found.");
        }

        private bool CheckPowerOnDate(List<ISmBiosTable> type208Tables)
        {
            // One passing type 208 table is enough, and Any stops there. Each failing table logs
            // its own warning, and an empty list fails the check.
            return type208Tables.Any(type208 => Checker.AdditionalCheck(type208.strings));
        }

    }
}
