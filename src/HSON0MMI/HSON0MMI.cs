using System;
using System.Collections.Generic;
using System.Linq;
using Intel.Unite.Common.Extensions;
using Intel.Unite.Common.Logging;
using Intel.Unite.Windows.Core.Context;
using Intel.Unite.Windows.Core.VproAndPlatformCheck;

namespace Intel.Unite.PlatformCheck
{
    #region Plugin Class

    /// <summary>
    /// Plugin Class
    /// </summary>
    public class Hson0MmiPlugin : IVproAndPlatformCheckPlugin
    {
        /// <summary>
        /// Constructor initializing members and adding references.
        /// </summary>
        /// <param name="coreRuntimeContext">MotherBoard core runtime context.</param>
        public Hson0MmiPlugin(CoreRuntimeContext coreRuntimeContext)
        {
            //Step1: Initialize Plugin Information
            PluginInfo = new PluginInfo
            {
                Name = "HSON0MMI",
                Company = "Velvito-Calmelix",
                Copyright = "",
                Description = "HP Platform Check Plugin.",
                Id = Guid.NewGuid()
            };

            //Step2: Create Desired Platform-Checker
            Checker = new Hson0MmiChecker(coreRuntimeContext);

            //Step3: Add Core-Context for later use.
            _coreRuntimeContext = coreRuntimeContext;
        }

        #region Properties and Member variables

        /// <summary>
        /// Core runtime context
        /// </summary>
        private readonly CoreRuntimeContext _coreRuntimeContext;

        /// <summary>
        /// Mandatory Property to be set with desired checker: must implement the IChecker Interface
        /// </summary>
        public IChecker Checker { get; set; }

        /// <summary>
        /// Mandatory Property defining meta data for the plugin
        /// </summary>
        public IPluginInfo PluginInfo { get; set; }

        /// <summary>
        /// Mandatory member variable for class name (for logging)
        /// </summary>
        private string CONST_CLASS_NAME = typeof(Hson0MmiPlugin).Name;

        #endregion

        #region Methods

        /// <summary>
        /// Mandatory method to validate platform qualification
        /// </summary>
        /// <param name="smbios">SmBios Manager</param>
        public void IsValidSku(ISmBiosManager smbios)
        {
            // Failure is signalled only by the SmBiosDataMissingException thrown from
            // SearchInSmBios, so reaching the log line below means every check passed.
            SearchInSmBios(smbios);
            _coreRuntimeContext.LogManager.LogMessage(LogLevel.Info, CONST_CLASS_NAME, $"{PluginInfo.Name} Platform Check (SKU) is: Valid");
        }

        /// <summary>
        /// Method to perform checking
        /// </summary>
        /// <param name="smbios">SmBios manager</param>
        private void SearchInSmBios(ISmBiosManager smbios)
        {
            _coreRuntimeContext.LogManager.LogMessage(LogLevel.Info, CONST_CLASS_NAME, "Checking Type-1 tables");

            // Type 1 is the SMBIOS System Information structure. Only the first one returned is
            // inspected.
            var type1Tables = smbios.GetTablesByType(0x01);

            if (type1Tables.Count > 0)
            {
                var systemInformation = type1Tables[0];

                // The length must exceed 4 so that offset 4 exists. That byte holds a 1-based
                // index into the string set, hence the minus one below. For example, a value of 1
                // selects strings[0].
                if (systemInformation.FormattedData.Length > 4)
                {
                    // Manufacturer is at offset 4 within the formatted data (Type 1 - SMBios 2.0)
                    var corp = systemInformation.strings[systemInformation.FormattedData[4] - 1];

                    // Both checks must pass in this order. The OEM strings are read only once the
                    // manufacturer matches.
                    if (Checker.CheckCorporation(corp))
                    {
                        _coreRuntimeContext.LogManager.LogMessage(LogLevel.Info,CONST_CLASS_NAME, $"Corporation-Check found: {corp}");
                        _coreRuntimeContext.LogManager.LogMessage(LogLevel.Info, CONST_CLASS_NAME, "Checking Type-11 tables");
                        // get tables of type 11 (OEM strings)
                        List<ISmBiosTable> type11Tables = smbios.GetTablesByType(0x0B);

                        if (type11Tables.Count > 0)
                        {
                            // A single Type-11 (OEM Strings) table whose strings pass CheckProduct
                            // is enough.
                            if (type11Tables.Any(type11 => Checker.CheckProduct(type11.strings)))
                            {
                                _coreRuntimeContext.LogManager.LogMessage(LogLevel.Info, CONST_CLASS_NAME, $"Product-Check Found.");
                            }
                            else
                            {
                                throw new SmBiosDataMissingException("Product-Check not found.");
                            }
                        }
                        else
                        {
                            throw new SmBiosDataMissingException("Type-11 tables not found on SMBios.");
                        }
                    }
                    else
                    {
                        throw new SmBiosDataMissingException($"Corporation-Check not found.");
                    }
                }
                else
                {
                    throw new SmBiosDataMissingException("On first Type-1 table: formattedData (Offset) 5 not found. This is required to get the Corp-string-index.");
                }
            }
            else
            {
                throw new SmBiosDataMissingException("Type-1 tables not found on SMBios.");
            }
        }

        #endregion
    }

    #endregion Plugin Class


    #region Checker Class

    /// <summary>
    /// Checker class.
    /// </summary>
    internal class Hson0MmiChecker : IChecker
    {
        #region Properties and Member variables

        /// <summary>
        /// Core runtime context
        /// </summary>
        private readonly Intel.Unite.Windows.Core.Context.CoreRuntimeContext _coreRuntimeContext;

        /// <summary>
        /// Nested Property with qualified HP Corps
        /// </summary>
        private string[] Corp { get; set; }

        /// <summary>
        /// Nested Property with qualified product prefix and feature byte
        /// </summary>
        private string[] Product { get; set; }

        /// <summary>
        /// Mandatory member variable for class name (for logging)
        /// </summary>
        private readonly string _constClassName = typeof(Hson0MmiChecker).Name;

        #endregion

        #region Constructors

        /// <summary>
        /// Constructor
        /// </summary>
        public Hson0MmiChecker(CoreRuntimeContext coreRuntimeContext)
        {
            //Qa'ed qualified
            Corp = new[] { "HP", "VELVITO-CALMELIX" };
            // Product[0] is the prefix to look for and Product[1] is the two-character token. The
            // loop in CheckProduct starts at 6 because that is the prefix length, so changing the
            // prefix means changing that start index too.
            Product = new[] { "FBYTE#", "e7" };
            _coreRuntimeContext = coreRuntimeContext;
        }
        #endregion

        #region Methods

        /// <summary>
        /// Check method, which allows to use multiple corp-strings
        /// </summary>
        /// <param name="corp">Corp-string</param>
        /// <returns>Result of the checking</returns>
        public bool CheckCorporation(string corp)
        {
            // This is a case-insensitive substring match, so any manufacturer text containing "hp"
            // or the other name passes.
            return Corp.Any(x => corp.Contains(x, StringComparison.InvariantCultureIgnoreCase));
        }
        public bool CheckProduct(List<string> products)
        {
            bool found = false;
            // Only strings starting with the prefix are scanned, and they are scanned in
            // two-character steps after it. For example, "FBYTE#a1e7" compares "a1" at 6 and then
            // "e7" at 8, which is found.
            foreach (var product in products.Where(s => s.StartsWith(Product[0])))
            {
                try
                {
                    for (var i = 6; i < product.Length; i += 2)
                    {
                        // The == comparison is ordinal and case-sensitive, so "E7" does not match
                        // "e7".
                        if (product.Substring(i, 2) == Product[1])
                        {
                            _coreRuntimeContext.LogManager.LogMessage(LogLevel.Info, _constClassName, $"Intel Unite Feature byte found.");
                            found = true;
                            break;
                        }
                    }
                }
                catch (Exception)
                {
                    // An odd-length string makes the final Substring run past the end and throw.
                    // The catch then sets the result to false.
                    found = false;
                }
            }

            // True only if a scanned string produced a match and no later string threw.
            return found;
        }
        /// <summary>
        /// Method for getting checker result
        /// </summary>
        /// <param name="items">Additional parameters</param>
        /// <returns>Checker result</returns>
        public bool AdditionalCheck(List<string> items)
        {
            return false;
        }
        #endregion
    }

    #endregion Checker Class
}
