using System;
using System.Collections.Generic;
using System.Linq;
using Intel.Unite.Common.Extensions;
using Intel.Unite.Common.Logging;
using Intel.Unite.Windows.Core.Context;
using Intel.Unite.Windows.Core.VproAndPlatformCheck;

/// <summary>
/// The namespace that contain all Classes for the Plugin
/// </summary>
namespace Intel.Unite.PlatformCheck
{
    /// <summary>
    /// Used to check if this computer is a product of the expected manufacturer
    /// </summary>
    /// <seealso cref="Intel.Unite.Windows.Core.VproAndPlatformCheck.IChecker" />
    internal class PlatformChecker : IChecker
    {
        /// <summary>
        /// _coreRuntimeContext object
        /// </summary>
        private readonly CoreRuntimeContext _coreRuntimeContext;

        /// <summary>
        /// Gets or sets the corp.
        /// </summary>
        /// <value>
        /// The corp.
        /// </value>
        private string Corp { get; set; }

        /// <summary>
        /// Gets or sets the products.
        /// </summary>
        /// <value>
        /// The products.
        /// </value>
        private string[] Products { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="PlatformChecker"/> class.
        /// </summary>
        /// <param name="coreRuntimeContext">The Core runtime context.</param>
        public PlatformChecker(CoreRuntimeContext coreRuntimeContext)
        {
            // These values are fixed here and have no setter outside this class.
            Corp = "FUJITSU";
            Products = new[] { "YM9B", "YMBB" };
            _coreRuntimeContext = coreRuntimeContext;
        }

        ///<inheritdoc />
        public bool CheckCorporation(string corp)
        {
            // Substring match ignoring case, so surrounding text in the manufacturer string still
            // passes.
            return corp.Contains(Corp, StringComparison.InvariantCultureIgnoreCase);
        }

        ///<inheritdoc />
        public bool CheckProduct(List<string> products)
        {
            // A match is a case-insensitive substring test, so any string containing a code
            // passes; an empty list returns false.
            return products.Any(x => Products.Any(y => x.Contains(y, StringComparison.InvariantCultureIgnoreCase)));
        }

        ///<inheritdoc />
        public bool AdditionalCheck(List<string> items)
        {
            // Returns false for every input.
            return false;
        }
    }

    /// <summary>
    /// The Class that exist to define all that is required to have a PlatformCheck Plugin
    /// </summary>
    /// <seealso cref="Intel.Unite.Windows.Core.VproAndPlatformCheck.IVproAndPlatformCheckPlugin" />
    public class PlatformCheckPlugin : IVproAndPlatformCheckPlugin
    {
        /// <summary>
        /// CONST_CLASS_NAME string
        /// </summary>
        private string CONST_CLASS_NAME = typeof(PlatformCheckPlugin).Name;

        /// <summary>
        /// _coreRuntimeContext object
        /// </summary>
        private readonly CoreRuntimeContext _coreRuntimeContext;

        ///<inheritdoc />
        public IPluginInfo PluginInfo { get; private set; }

        /// <summary> <see cref="IVproAndPlatformCheckPlugin.Checker" /> </summary>
        public IChecker Checker { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="PlatformCheckPlugin"/> class.
        /// </summary>
        /// <param name="coreRuntimeContext">The Core runtime context.</param>
        public PlatformCheckPlugin(CoreRuntimeContext coreRuntimeContext)
        {
            // A new Guid is generated on each construction, so the Id differs between instances.
            PluginInfo = new PluginInfo { Name = "CYTALIN", Company = "Contoso", Copyright = "", Description = "Contoso Platform Check Plugin.", Id = System.Guid.NewGuid() };

            Checker = new PlatformChecker(coreRuntimeContext);

            _coreRuntimeContext = coreRuntimeContext;
        }

        ///<inheritdoc />
        public void IsValidSku(ISmBiosManager smbios)
        {
            // Returning normally means the SKU is valid; every failed check surfaces as an
            // SmBiosDataMissingException thrown from the search, so the log line below is reached
            // only when all checks pass.
            SearchInSmBios(smbios);

            _coreRuntimeContext.LogManager.LogMessage(LogLevel.Verbose, CONST_CLASS_NAME, PluginInfo.Name + " Platform Check (SKU) is: Valid");
        }

        /// <summary>
        /// Search in smbios manager
        /// </summary>
        /// <param name="smbios">smbios object</param>
        private void SearchInSmBios(ISmBiosManager smbios)
        {
            _coreRuntimeContext.LogManager.LogMessage(LogLevel.Verbose, CONST_CLASS_NAME, "Checking Type-1 tables");
            var type1 = smbios.GetTablesByType(1);
            if (type1.Count > 0)
            {
                // Only the first Type-1 table is examined, even when several are present.
                var type1Table = type1[0];
                // The length must exceed 4 so that offset 4 exists before it is read.
                if (type1Table.FormattedData.Length > 4)
                {
                    // Offset 4 of an SMBIOS Type-1 table holds a 1-based string number, so 1 maps
                    // to strings[0]; the value must lie between 1 and the string count.
                    var getCorpString = type1Table.strings[type1Table.FormattedData[4] - 1];//Type-1 d04
                    if (Checker.CheckCorporation(getCorpString))
                    {
                        _coreRuntimeContext.LogManager.LogMessage(LogLevel.Verbose, CONST_CLASS_NAME, "Corporation-Check found: " + getCorpString);

                        _coreRuntimeContext.LogManager.LogMessage(LogLevel.Verbose, CONST_CLASS_NAME, "Checking Type-3 tables");
                        var type3 = smbios.GetTablesByType(3);

                        if (type3.Count > 0)
                        {
                            // Passes if any Type-3 table has any string containing one of the
                            // product codes.
                            if (type3.Any(type3Table => Checker.CheckProduct(type3Table.strings)))
                            {
                                _coreRuntimeContext.LogManager.LogMessage(LogLevel.Verbose, CONST_CLASS_NAME, "Product-Check Found.");
                            }
                            else
                            {
                                throw new SmBiosDataMissingException("Product-Check not found.");
                            }
                        }
                        else
                        {
                            throw new SmBiosDataMissingException("Type-3 tables not found on SMBios.");
                        }
                    }
                    else
                    {
                        throw new SmBiosDataMissingException("Corporation-Check not found.");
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
    }
}
