/*
 * Checks that the plugin host still exits 0 when its folder holds a .dll containing only the text
 * "MZ". The host must skip that file while a plugin accepts the seventh-generation ThinkCentre
 * table.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;
using static PlatformChecks.Tests.SmBios;

namespace PlatformChecks.Tests
{
    [Collection("ValidPlatforms")]
    public class HostTests
    {
        [Fact]
        public void HostSkipsFilesThatAreNotAssemblies()
        {
            var table = Path.GetTempFileName();
            var notAnAssembly = Path.Combine(AppContext.BaseDirectory, "NotAnAssembly.dll");
            // No end-of-table structure is needed, because the parser stops once fewer than four
            // bytes remain.
            File.WriteAllBytes(table, Processor(SeventhGeneration).Concat(OemStrings("LENOVO THINKCENTRE")).ToArray());
            File.WriteAllText(notAnAssembly, "MZ");
            try
            {
                Assert.Equal(0, PlatformCheckHost.Program.Main(new[] { table }));
            }
            finally
            {
                File.Delete(notAnAssembly);
                File.Delete(table);
            }
        }
    }
}
