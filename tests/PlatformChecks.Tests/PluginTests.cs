/*
 * Exercises four platform-check plugins by building raw SMBIOS tables with the SmBios helpers and
 * passing them to IsValidSku. A call that returns is an acceptance. Each refusal goes through
 * Refuses, which expects SmBiosDataMissingException with the given reason in its message, so the
 * wording of each reason is part of what is tested. The extern aliases tell apart two referenced
 * assemblies that both declare Intel.Unite.PlatformCheck.PlatformCheckPlugin.
 */
extern alias CYTALIN;
extern alias GF26S5O5;
using Intel.Unite.PlatformCheck;
using Intel.Unite.Windows.Core.Context;
using Xunit;
using static PlatformChecks.Tests.SmBios;

namespace PlatformChecks.Tests
{
    public class PluginTests
    {
        [Fact]
        public void Bdk9S4CuAcceptsThinkCentreUpToSeventhGeneration()
        {
            // SeventhGeneration holds i5-7500T. The four-digit 7500 does not start with 1, so its
            // first digit gives generation 7, which the test expects to pass as the upper bound.
            new Bdk9S4CuCheckPlugin(new CoreRuntimeContext()).IsValidSku(Tables(Processor(SeventhGeneration), OemStrings("Lenovo ThinkCentre M710q")));
        }

        [Fact]
        public void Bdk9S4CuRefusesNewerProcessorsAndOtherProducts()
        {
            var plugin = new Bdk9S4CuCheckPlugin(new CoreRuntimeContext());
            // i7-8665U gives generation 8, one above that bound.
            Refuses(plugin, "Maximum processor generation not met", Processor(EighthGeneration), OemStrings("LENOVO THINKCENTRE"));
            // A Celeron name has no i3, i5, i7 or i9 model number, so no generation is found and
            // that is the reason given.
            Refuses(plugin, "Error finding processor generation", Processor("Intel(R) Celeron(R) CPU J1900"), OemStrings("LENOVO THINKCENTRE"));
            Refuses(plugin, "Product-Check not found", Processor(SeventhGeneration), OemStrings("LENOVO THINKPAD"));
            Refuses(plugin, "Type-11 tables not found", Processor(SeventhGeneration));
        }

        [Fact]
        public void Gf26S5O5AcceptsListedOptiPlexPoweredOnSinceAugust2015()
        {
            // The date string in the type-208 structure reads year, month, day, here 1 May 2017.
            new GF26S5O5::Intel.Unite.PlatformCheck.PlatformCheckPlugin(new CoreRuntimeContext())
                .IsValidSku(Tables(SystemInformation("Dell Inc.", "OptiPlex 7050", "1.0"), Structure(208, new byte[0], "x", "20170501")));
        }

        [Fact]
        public void Gf26S5O5RefusesOtherMakersProductsAndPowerOnDates()
        {
            var plugin = new GF26S5O5::Intel.Unite.PlatformCheck.PlatformCheckPlugin(new CoreRuntimeContext());
            var poweredOn = Structure(208, new byte[0], "x", "20170501");
            Refuses(plugin, "Corporation-Check not found", SystemInformation("HP", "OptiPlex 7050", "1.0"), poweredOn);
            Refuses(plugin, "Product-Check not found", SystemInformation("Dell Inc.", "OptiPlex 3050", "1.0"), poweredOn);
            // 20150731 is the day before August 2015. The next line shows that an unreadable date
            // such as 2017AB01 gets the same reason, as does a missing type-208 structure.
            Refuses(plugin, "Invalid Power-On Date", SystemInformation("Dell Inc.", "OptiPlex 7050", "1.0"), Structure(208, new byte[0], "x", "20150731"));
            Refuses(plugin, "Invalid Power-On Date", SystemInformation("Dell Inc.", "OptiPlex 7050", "1.0"), Structure(208, new byte[0], "x", "2017AB01"));
            Refuses(plugin, "Invalid Power-On Date", SystemInformation("Dell Inc.", "OptiPlex 7050", "1.0"));
        }

        [Fact]
        public void Hson0MmiAcceptsHpWithIntelUniteFeatureByte()
        {
            new Hson0MmiPlugin(new CoreRuntimeContext()).IsValidSku(Tables(SystemInformation("HP", "HP EliteDesk 800 G4", "1.0"), OemStrings("ABS 70/71 79 7A 7B 7C", "FBYTE#3X476J6S6b7B7He7")));
        }

        [Fact]
        public void Hson0MmiRefusesOtherMakersAndMissingFeatureByte()
        {
            var plugin = new Hson0MmiPlugin(new CoreRuntimeContext());
            // Each refusal changes one thing from the accepted HP table: the manufacturer, the
            // feature-byte string (twice), or the OEM strings as a whole.
            Refuses(plugin, "Corporation-Check not found", SystemInformation("Dell Inc.", "HP EliteDesk 800 G4", "1.0"), OemStrings("FBYTE#e7"));
            Refuses(plugin, "Product-Check not found", SystemInformation("HP", "HP EliteDesk 800 G4", "1.0"), OemStrings("FBYTE#3X476J6S6b7B7H7M"));
            Refuses(plugin, "Product-Check not found", SystemInformation("HP", "HP EliteDesk 800 G4", "1.0"), OemStrings("FBYTE#3e7"));
            Refuses(plugin, "Type-11 tables not found", SystemInformation("HP", "HP EliteDesk 800 G4", "1.0"));
        }

        [Fact]
        public void CytaLinAcceptsFujitsuWithListedChassis()
        {
            // Type 3 is the SMBIOS chassis structure. The test expects YMBB-1234 to pass as a
            // listed chassis while YM7A fails, and a non-Fujitsu manufacturer is refused even with
            // a YMBB chassis.
            new CYTALIN::Intel.Unite.PlatformCheck.PlatformCheckPlugin(new CoreRuntimeContext())
                .IsValidSku(Tables(SystemInformation("FUJITSU", "ESPRIMO Q957", "1.0"), Structure(3, new byte[] { 1 }, "Fujitsu", "YMBB-1234")));
        }

        [Fact]
        public void CytaLinRefusesOtherMakersAndChassis()
        {
            var plugin = new CYTALIN::Intel.Unite.PlatformCheck.PlatformCheckPlugin(new CoreRuntimeContext());
            Refuses(plugin, "Corporation-Check not found", SystemInformation("LENOVO", "ESPRIMO Q957", "1.0"), Structure(3, new byte[] { 1 }, "YMBB"));
            Refuses(plugin, "Product-Check not found", SystemInformation("FUJITSU", "ESPRIMO Q957", "1.0"), Structure(3, new byte[] { 1 }, "YM7A"));
            Refuses(plugin, "Type-3 tables not found", SystemInformation("FUJITSU", "ESPRIMO Q957", "1.0"));
        }

        [Fact]
        public void Xs3Da1HgAcceptsListedIntelBoardUpToSeventhGeneration()
        {
            // i5-5300U gives generation 5. In each type-2 baseboard structure, field bytes 1 and 2
            // name the manufacturer and product strings. The test expects the plugin to look past
            // the non-Intel first board, and to accept a product written with a lowercase i and a
            // trailing space.
            new Xs3Da1HgPlugin(new CoreRuntimeContext()).IsValidSku(Tables(Processor("Intel(R) Core(TM) i5-5300U CPU"),
                Structure(2, new byte[] { 1, 2 }, "Other Inc.", "Other Board"), Structure(2, new byte[] { 1, 2 }, "Intel Corporation", "NUC5i5MYBE ")));
        }

        [Fact]
        public void Xs3Da1HgRefusesNewerProcessorsAndOtherBoards()
        {
            var plugin = new Xs3Da1HgPlugin(new CoreRuntimeContext());
            Refuses(plugin, "Maximum processor generation not met", Processor(EighthGeneration), Structure(2, new byte[] { 1, 2 }, "Intel Corporation", "NUC5I5MYBE"));
            Refuses(plugin, "Product-Check not found", Processor(SeventhGeneration), Structure(2, new byte[] { 1, 2 }, "Intel Corporation", "NUC7I5BNB"));
            Refuses(plugin, "Corporation-Check not found", Processor(SeventhGeneration), Structure(2, new byte[] { 1, 2 }, "ASUSTeK", "NUC5I5MYBE"));
            // One field byte makes the formatted data 5 bytes long, so index 5 is missing and the
            // refusal names that offset instead of the board.
            Refuses(plugin, "formattedData (Offset) 5 or 6 not found", Processor(SeventhGeneration), Structure(2, new byte[] { 1 }, "Intel Corporation"));
            Refuses(plugin, "Type-2 tables not found", Processor(SeventhGeneration));
        }
    }
}
