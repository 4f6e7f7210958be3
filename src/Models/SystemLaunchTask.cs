/*
 * Manages a launch-at-startup entry in the machine-wide Run key. SetLaunchAtStartup writes or
 * deletes the value and needs write access to HKLM, which RestartAppInRegistrationMode obtains by
 * starting an elevated copy of the app with a flag. IsLaunchAtStartup waits for such copies to
 * exit before reading the key.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;

namespace Ra3.IxtaTo.Client.Models
{
    public static class SystemLaunchTask
    {
        private static readonly string _keyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";

        public static void SetLaunchAtStartup(string value, bool state, string? path = null)
        {
            try
            {
                if (state)
                {
                    // With a null or nonexistent path nothing is written and no error is shown.
                    if (File.Exists(path))
                    {
                        using var localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default);
                        // Opens the key writable, creating it if it is absent.
                        var registryKey = localMachine.OpenSubKey(_keyPath, true) ?? localMachine.CreateSubKey(_keyPath, true);
                        registryKey.SetValue(value, path!);
                        registryKey.Close();
                    }
                }
                else
                {
                    using var localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default);
                    using var registryKey = localMachine.OpenSubKey(_keyPath, true);
                    // DeleteValue throws when the value does not exist, which ends in the error
                    // box below.
                    registryKey?.DeleteValue(value);
                }
            }
            catch (Exception e)
            {
                App.ErrorBox(e.Message);
            }
        }

        public static bool IsLaunchAtStartup(string value)
        {
            using var localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default);
            using var registryKey = localMachine.OpenSubKey(_keyPath);
            // Polls every 500 ms until exactly one process carries this executable's name; it
            // always sleeps at least once and keeps waiting while another copy stays open.
            do
            {
                Thread.Sleep(500);
            }
            while (!haveOnlyCurrentProcess());
            return registryKey != null && registryKey.GetValueNames().Contains(value);

            bool haveOnlyCurrentProcess()
            {
                return Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Environment.ProcessPath) ?? "Ra3.IxtaTo.Client.exe").Length == 1;
            }
        }

        public static void RestartAppInRegistrationMode(bool state)
        {
            ProcessStartInfo startInfo = new()
            {
                FileName = Environment.ProcessPath ?? "Ra3.IxtaTo.Client.exe",
                UseShellExecute = true,
                Arguments = state ? "--register-LaunchAtStartup" : "--remove-LaunchAtStartup",
                WorkingDirectory = Environment.CurrentDirectory,
                Verb = "runas"
            };

            // Returns right after starting; declining the UAC prompt throws a Win32Exception to
            // the caller.
            Process.Start(startInfo);
        }

    }

}
