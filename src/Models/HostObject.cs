/*
 * Bridges the launcher's web page to native actions. HostObject is COM-visible so page script in
 * the WebView can call the IHostObject methods, and two static helpers push progress updates back
 * into the page. Most methods hand off to App, SettingJson or SystemLaunchTask. LaunchGame also
 * saves settings and validates the game path, running an elevated repair through the diagnosis
 * tool when the path is invalid. Otherwise it appends the version switch and starts the game. The
 * most recently constructed instance is reachable through HostObjectInstance.
 */
using Microsoft.Win32;
using Ra3.IxtaTo.Client.Properties;
using System;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace Ra3.IxtaTo.Client.Models
{
    public interface IHostObject
    {
        public void LaunchGame();
        public void LaunchDiagnosis();
        public string GetOptions();
        public void SetOptions(string json);

        public bool GetLaunchAtStartup();
        public void SetLaunchAtStartup(bool value);

        public void CheckUpdate();
        public void FixResource();
        public void DeleteTemp();
    }
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class HostObject : IHostObject
    {
        public static HostObject HostObjectInstance;

        /// <summary>
        /// Runs the script on the UI thread and only once the WebView is ready; script failures are
        /// swallowed. The outer await finishes once the async lambda has started and reached its
        /// first await, not when the script completes. The invariant culture writes 0.5 as 0.5
        /// rather than 0,5, which JavaScript would read as two arguments.
        /// </summary>
        public static async Task EnableProgressBarAndSet(float value)
        {
            await Application.Current.Dispatcher.InvokeAsync(async () =>
            {
                if (MainWindow.IsWebViewInitialized && MainWindow.WebViewInstance != null)
                {
                    try
                    {
                        await MainWindow.WebViewInstance.ExecuteScriptAsync($"window.updateProgress.setUpdating(true);window.updateProgress.setProgress({value.ToString(CultureInfo.InvariantCulture)});");
                    }
                    catch { }
                }
            });
        }

        /// <summary>
        /// Same dispatch and readiness check as EnableProgressBarAndSet; it switches the page's
        /// updating state off.
        /// </summary>
        public static async Task DisableProgressBar()
        {
            await Application.Current.Dispatcher.InvokeAsync(async () =>
            {
                if (MainWindow.IsWebViewInitialized && MainWindow.WebViewInstance != null)
                {
                    try
                    {
                        await MainWindow.WebViewInstance.ExecuteScriptAsync("window.updateProgress.setUpdating(false);");
                    }
                    catch { }
                }
            });
        }

        public HostObject()
        {
            // Each construction overwrites the static reference, so it points at the latest
            // instance.
            HostObjectInstance = this;
        }

        public void LaunchGame()
        {
            // Saving comes first, so a save failure throws an IOException out of this method
            // before anything starts. A new RA3 instance is created on every call, including the
            // recursive one below.
            SettingJson.SaveSettings(App.ProgramSettingsPath, App.ProgramSettings);
            App.RA3Instance = new(string.Empty);

            // On an empty or invalid path this call only offers a repair and returns without
            // launching; the game starts only through the recursive call after a confirmed repair.
            if (string.IsNullOrWhiteSpace(App.RA3Instance.GamePath) || !App.RA3Instance.IsRA3PathValid())
            {
                if (MessageBox.Show(
                    EntryPoint.UseChinese ? "找不到红警3！您需要修复游戏的注册表：\n\n【点击“确定”并选择您安装的红警3的游戏程序 “RA3.exe” 】\n\n如仍未修复成功，请访问官网寻求帮助。" : "Cannot find RA3! Please select your RA3.exe in the next page.", 
                    EntryPoint.UseChinese ? "注册表修复" : "Fix Registry", 
                    MessageBoxButton.OK, 
                    MessageBoxImage.Warning) == MessageBoxResult.OK)
                {

                    if (BrowseGamePath() is string fixedRa3_1_12Path)
                    {
                        if (new Version(FileVersionInfo.GetVersionInfo(App.DiagnosisToolPath).FileVersion ?? "1.0.0.0") >= new Version("1.3.0.1"))
                        {
                            ProcessStartInfo startInfo = new()
                            {
                                UseShellExecute = true,
                                FileName = App.DiagnosisToolPath,
                                Verb = "runas",
                                Arguments = $"--fix=\"{fixedRa3_1_12Path}\""
                            };

                            // Starts the tool elevated and waits for it to finish, so the path
                            // is fixed before success is reported. Declining the elevation prompt
                            // throws.
                            Process.Start(startInfo)?.WaitForExit();

                            if (MessageBox.Show(
                                "修复成功，是否继续启动游戏？",
                                "注册表修复",
                                MessageBoxButton.YesNo,
                                MessageBoxImage.Question) == MessageBoxResult.Yes)
                            {
                                // Recursion repeats the whole check, so if the path is still
                                // invalid the repair prompt appears again.
                                LaunchGame();
                            }
                        }
                        else
                        {
                            MessageBox.Show("您的诊断工具版本过低，请重新安装战网客户端！");
                        }
                    }
                }
                return;
            }

            App.RA3Instance.LaunchParamter = App.ProgramSettings.LaunchParameter;
            // The version switch is added only once: an empty parameter becomes " -runver 1.12",
            // "-win" becomes "-win -runver 1.12", and a parameter already containing it is left as
            // is.
            if (!App.RA3Instance.LaunchParamter.Contains("-runver 1.12"))
            {
                App.RA3Instance.LaunchParamter += " -runver 1.12";
            }
            App.RA3Instance.Launch(waitForExit: true);

            // Reached only after Launch returns; it minimizes the launcher window.
            if (Application.Current.MainWindow != null)
                Application.Current.MainWindow.WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// Returns the folder of the chosen file, accepted only if it holds Data\ra3_1.12.game; for
        /// C:\Games\RA3\RA3.exe it checks C:\Games\RA3\Data\ra3_1.12.game. Cancelling and choosing
        /// a wrong folder both show the same error and return null.
        /// </summary>
        private static string? BrowseGamePath(Window? owner = null)
        {
            OpenFileDialog ofd = new OpenFileDialog { DefaultExt = "RA3.exe", Filter = Resources.RA3AllFiles };
            if (ofd.ShowDialog(owner) == true)
            {
                string? gamePath = System.IO.Directory.GetParent(ofd.FileName)?.FullName;
                if (gamePath == null || !System.IO.File.Exists(System.IO.Path.Combine(gamePath, "Data", "ra3_1.12.game")))
                {
                    System.Windows.MessageBox.Show("您选择了错误的红警3目录！");
                    return null;
                }
                return gamePath;
            }
            else
            {
                System.Windows.MessageBox.Show("您选择了错误的红警3目录！");
                return null;
            }
        }

        public void LaunchDiagnosis()
        {
            // Started elevated through the shell and not waited on; declining the elevation prompt
            // throws to the caller.
            Process.Start(new ProcessStartInfo { UseShellExecute = true, FileName = App.DiagnosisToolPath, Verb = "runas" });
        }
        public string GetOptions()
        {
            // camelCase matches the shape SetOptions accepts back from the page, while the
            // settings file itself uses the declared property names.
            return JsonSerializer.Serialize(App.ProgramSettings, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase });
        }
        public void SetOptions(string json)
        {
            // The parsed object replaces the settings wholesale: keys missing from the JSON get
            // the class initializer values and explicit nulls are kept, unlike ReadSettings, which
            // replaces null notification records. A literal null leaves settings untouched;
            // malformed JSON throws to the caller.
            if (JsonSerializer.Deserialize<SettingJson>(json, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase }) is SettingJson options)
            {
                App.ProgramSettings = options;
                SettingJson.SaveSettings(App.ProgramSettingsPath, options);
            }
        }

        /// <summary>
        /// IsLaunchAtStartup first waits until no other copy of the executable is running, so it
        /// reflects a change made by the elevated copy once that copy exits.
        /// </summary>
        public bool GetLaunchAtStartup() => SystemLaunchTask.IsLaunchAtStartup(App.StartupTaskName);
        public void SetLaunchAtStartup(bool value)
        {
            // Writing the machine-wide Run key needs elevation, so this starts an elevated copy of
            // the app with a registration flag rather than writing the key here.
            SystemLaunchTask.RestartAppInRegistrationMode(value);
        }

        /// <summary>
        /// async void: the page call returns at once and never observes completion or exceptions of
        /// the update check.
        /// </summary>
        public async void CheckUpdate()
        {
            await App.TryUpdate(true);
        }

        /// <summary>
        /// Also async void, so the caller does not wait for the repair to finish.
        /// </summary>
        public async void FixResource()
        {
            await App.FixResource();
        }

        public void DeleteTemp()
        {
            App.DeleteTemp();
        }

    }
}
