// Stand-in for WiX DTF's Microsoft.Deployment.Compression.Cab, which calls Windows' cabinet.dll: extracts with Debian's cabextract.
using System.Diagnostics;
using System.IO;

namespace Microsoft.Deployment.Compression.Cab
{
    public class CabInfo
    {
        private readonly FileInfo _file;

        public CabInfo(string path)
        {
            _file = new FileInfo(path);
        }

        public void UnpackFile(string fileName, string destFileName)
        {
            var folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            try
            {
                var startInfo = new ProcessStartInfo("cabextract", $"-q -F \"{fileName}\" -d \"{folder}\" \"{_file.FullName}\"")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true
                };
                using (var process = Process.Start(startInfo))
                {
                    process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    if (process.ExitCode != 0)
                    {
                        throw new IOException($"cabextract could not read {_file.FullName}.");
                    }
                }

                var unpackedFile = Path.Combine(folder, fileName);
                if (File.Exists(unpackedFile))
                {
                    File.Copy(unpackedFile, destFileName, true);
                }
            }
            finally
            {
                if (Directory.Exists(folder))
                {
                    Directory.Delete(folder, true);
                }
            }
        }

        public void Refresh()
        {
            _file.Refresh();
        }
    }
}
