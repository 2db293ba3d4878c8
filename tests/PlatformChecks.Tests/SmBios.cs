/*
 * Builds raw SMBIOS tables in memory for the plugin tests. Structure lays out one structure, and
 * the typed helpers supply the field bytes their SMBIOS type uses. Tables joins the structures,
 * appends the type-127 end marker and parses the bytes with SmBiosManager.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Intel.Unite.Windows.Core.VproAndPlatformCheck;
using Xunit;

namespace PlatformChecks.Tests
{
    internal static class SmBios
    {
        public const string SeventhGeneration = "Intel(R) Core(TM) i5-7500T CPU @ 2.70GHz";
        public const string EighthGeneration = "Intel(R) Core(TM) i7-8665U CPU @ 1.90GHz";

        public static ISmBiosManager Tables(params byte[][] structures)
        {
            return new SmBiosManager(structures.SelectMany(structure => structure).Concat(Structure(127, new byte[0])).ToArray());
        }

        public static byte[] Structure(byte type, byte[] fields, params string[] strings)
        {
            // Processor(SeventhGeneration) gives 4, 5, 0, 0, field 1, the 40 characters, their 0
            // and the closing 0, for 47 bytes in all.
            var bytes = new List<byte> { type, (byte)(4 + fields.Length), 0, 0 };
            bytes.AddRange(fields);
            foreach (var value in strings)
            {
                bytes.AddRange(Encoding.ASCII.GetBytes(value));
                bytes.Add(0);
            }

            bytes.Add(0);
            // A structure without strings still ends in two zero bytes, which the parser steps
            // over together. For example, Structure(127, new byte[0]) is 127, 4, 0, 0, 0, 0.
            if (strings.Length == 0)
            {
                bytes.Add(0);
            }

            return bytes.ToArray();
        }

        public static byte[] SystemInformation(string manufacturer, string product, string version)
        {
            return Structure(1, new byte[] { 1, 2, 3 }, manufacturer, product, version);
        }

        public static byte[] Processor(string version)
        {
            return Structure(4, new byte[] { 1 }, version);
        }

        public static byte[] OemStrings(params string[] strings)
        {
            return Structure(11, new byte[] { (byte)strings.Length }, strings);
        }

        public static void Refuses(IVproAndPlatformCheckPlugin plugin, string reason, params byte[][] structures)
        {
            // Assert.Throws also fails on a subclass, so the plugin must throw exactly this type.
            var exception = Assert.Throws<SmBiosDataMissingException>(() => plugin.IsValidSku(Tables(structures)));
            Assert.Contains(reason, exception.Message);
        }
    }
}
