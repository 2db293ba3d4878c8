// Stand-in for the Intel Unite SDK's platform-check plugin contract and processor-generation helper.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Intel.Unite.Windows.Core.VproAndPlatformCheck
{
    public interface IVproAndPlatformCheckPlugin
    {
        IPluginInfo PluginInfo { get; }
        IChecker Checker { get; set; }
        void IsValidSku(ISmBiosManager smbios);
    }

    public interface IChecker
    {
        bool CheckCorporation(string corp);
        bool CheckProduct(List<string> products);
        bool AdditionalCheck(List<string> items);
    }

    public interface IPluginInfo
    {
        string Name { get; }
    }

    public class PluginInfo : IPluginInfo
    {
        public string Name { get; set; }
        public string Company { get; set; }
        public string Copyright { get; set; }
        public string Description { get; set; }
        public Guid Id { get; set; }
    }

    public class SmBiosDataMissingException : Exception
    {
        public SmBiosDataMissingException(string message) : base(message)
        {
        }
    }

    public interface ISmBiosManager
    {
        List<ISmBiosTable> GetTablesByType(byte type);
    }

    public interface ISmBiosTable
    {
        byte[] FormattedData { get; }
        List<string> strings { get; }
    }

    public class ProcessorGenerationCheckResult
    {
        public bool Success { get; set; }
        public int Generation { get; set; }
        public string ErrorMessage { get; set; }
    }

    public static class PlatformCheckHelper
    {
        private static readonly Regex _coreModelNumber = new Regex(@"\bi[3579]-(\d{3,5})", RegexOptions.IgnoreCase);

        public static ProcessorGenerationCheckResult GetProcessorGeneration(List<string> strings)
        {
            foreach (var value in strings)
            {
                var match = _coreModelNumber.Match(value);
                if (match.Success)
                {
                    var number = match.Groups[1].Value;
                    var generation = number.Length == 3 ? 1 : number[0] == '1' ? int.Parse(number.Substring(0, 2)) : number[0] - '0';
                    return new ProcessorGenerationCheckResult { Success = true, Generation = generation };
                }
            }

            return new ProcessorGenerationCheckResult { ErrorMessage = " No Intel Core model number in: " + string.Join(", ", strings) };
        }
    }
}
