/*
 * Runs every platform-check plugin found beside the executable against one raw SMBIOS table, and
 * exits 0 if any of them accepts the machine. All plugins share one SmBiosManager. A plugin
 * accepts by returning from IsValidSku and refuses by throwing, and each verdict is printed with
 * the plugin's name.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Intel.Unite.Windows.Core.Context;
using Intel.Unite.Windows.Core.VproAndPlatformCheck;

namespace PlatformCheckHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Without an argument, reads the table Linux exposes for the running machine.
            var smbios = new SmBiosManager(File.ReadAllBytes(args.Length > 0 ? args[0] : "/sys/firmware/dmi/tables/DMI"));
            var pluginTypes = Directory.GetFiles(AppContext.BaseDirectory, "*.dll")
                .SelectMany(file =>
                {
                    try
                    {
                        return Assembly.LoadFrom(file).GetTypes();
                    }
                    catch (Exception exception) when (exception is BadImageFormatException || exception is ReflectionTypeLoadException)
                    {
                        // A file that is not a .NET assembly, or whose types fail to load, adds no
                        // types instead of ending the scan.
                        return Type.EmptyTypes;
                    }
                })
                .Where(type => !type.IsAbstract && typeof(IVproAndPlatformCheckPlugin).IsAssignableFrom(type));
            var valid = false;
            foreach (var pluginType in pluginTypes)
            {
                var plugin = (IVproAndPlatformCheckPlugin)Activator.CreateInstance(pluginType, new CoreRuntimeContext());
                try
                {
                    plugin.IsValidSku(smbios);
                    Console.WriteLine($"{plugin.PluginInfo.Name}: Valid");
                    valid = true;
                }
                catch (Exception exception)
                {
                    Console.WriteLine($"{plugin.PluginInfo.Name}: Not valid: {exception.Message}");
                }
            }

            // The exit code is also 1 when no plugin was found.
            return valid ? 0 : 1;
        }
    }
}
