/*
 * One accepted platform: the expected manufacturer, product and version strings, a ComparisonType
 * for each, and whether the platform also needs the marker string in SMBIOS type 11 tables.
 */
using System;

namespace Intel.Unite.PlatformCheck
{
    internal class PlatformCheckData
    {
        public string Manufacturer { get; set; }

        public string ProductName { get; set; }

        public string Version { get; set; }

        public ComparisonType ProductComparisonType { get; set; }

        public ComparisonType VersionComparisonType { get; set; }

        public ComparisonType ManufacturerComparisonType { get; set; }

        public bool CheckForIntelUniteString { get; set; }

        /// <summary>
        /// Built-in entries are made through this constructor, and Newtonsoft.Json also uses it for
        /// JSON entries because the class has no parameterless constructor, matching JSON property
        /// names to parameter names.
        /// </summary>
        public PlatformCheckData(string manufacturer, string productName, string version, ComparisonType manufacturerComparisonType
            , ComparisonType productComparisonType, ComparisonType versionComparisonType, bool checkForIntelUniteString)
        {
            Manufacturer = manufacturer;
            ProductName = productName;
            Version = version;
            VersionComparisonType = versionComparisonType;
            ProductComparisonType = productComparisonType;
            ManufacturerComparisonType = manufacturerComparisonType;
            CheckForIntelUniteString = checkForIntelUniteString;
        }
    }
}
