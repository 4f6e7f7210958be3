using System;
using System.Globalization;
using System.Linq;
using Ra3.IxtaTo.Client.Models;
using Ra3.IxtaTo.Shared;

namespace Ra3.IxtaTo.Client;

public static class EntryPoint
{
    public static bool UseChinese => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "zh";

    public static readonly Injector Injector = new();

    [STAThread]
    public static void Main(string[] args)
    {
        // App's paths (Settings.json, logs, temp, contents) resolve against the current directory,
        // and a start from the Run key begins elsewhere.
        Environment.CurrentDirectory = AppContext.BaseDirectory;

        // The elevated copy started by SystemLaunchTask.RestartAppInRegistrationMode.
        if (args.Contains("--register-LaunchAtStartup"))
        {
            SystemLaunchTask.SetLaunchAtStartup(App.StartupTaskName, true, Environment.ProcessPath);
            return;
        }
        if (args.Contains("--remove-LaunchAtStartup"))
        {
            SystemLaunchTask.SetLaunchAtStartup(App.StartupTaskName, false);
            return;
        }

        Notification.StartNotificationTask();
        _ = ClientSettingToGame.SendSettingToGameTask();
        new App().Run();
    }
}
