// Replacement of the package Ra3.Tools, which can't be had here: a Red Alert 3 install and its
// launch, with the members this project calls.
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace Ra3.Tools
{
    public class Instance
    {
        public string GamePath { get; }

        public string LaunchParamter { get; set; } = string.Empty;

        /// <summary>
        /// An empty path reads the install folder from the registry.
        /// </summary>
        public Instance(string gamePath)
        {
            GamePath = string.IsNullOrEmpty(gamePath) ? ReadInstallDir() : gamePath;
        }

        private static string ReadInstallDir()
        {
            using var localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
            using var key = localMachine.OpenSubKey(@"SOFTWARE\Electronic Arts\Electronic Arts\Red Alert 3");
            return key?.GetValue("Install Dir") as string ?? string.Empty;
        }

        public bool IsRA3PathValid()
        {
            return File.Exists(Path.Combine(GamePath, "RA3.exe")) && File.Exists(Path.Combine(GamePath, "Data", "ra3_1.12.game"));
        }

        public void Launch(bool waitForExit)
        {
            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = Path.Combine(GamePath, "RA3.exe"),
                Arguments = LaunchParamter,
                WorkingDirectory = GamePath,
            });
            if (waitForExit)
            {
                process?.WaitForExit();
            }
        }
    }
}
