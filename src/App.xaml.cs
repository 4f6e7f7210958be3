/*
 * App is the tray-resident WPF application that owns the shared paths, settings and updater, and
 * supervises the game from the background. The constructor wires the tray icon to the system light
 * or dark theme. Application_Startup then loops forever: it waits for the injector to report that
 * no RA3 is running, reads crash markers from the native log, and runs an update check when the
 * user asked for it, after a crash, or once more than an hour has passed. TryUpdate and
 * FixResource share one static task slot, so overlapping callers await a single check or repair.
 * Message boxes go through a replaceable delegate, and helpers delete folders and reveal files in
 * Explorer.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using Ra3.IxtaTo.Client.Models;
using Ra3.Tools;
using HandyControl.Data;
using NLog;
using NotifyIcon = HandyControl.Controls.NotifyIcon;
using Updater = Ra3.IxtaTo.Shared.Updater;
using NoRa3Type = Ra3.IxtaTo.Shared.Injector.NoRa3Type;
using Config = NLog.Config;
using System.Threading;
using System.Linq;
using System.Reflection;
using System.Windows.Media.Imaging;
using static Ra3.IxtaTo.Client.EntryPoint;

namespace Ra3.IxtaTo.Client;

/// <inheritdoc cref="Application" />
public partial class App : Application
{
    /// <summary>
    /// An event shared by Client and Dispatcher. If Client is detected creating game data, Dispatcher should wait for this event to signal before dispatching.
    /// <para>如果客户端检测到自己正在创建游戏数据，调度器就要等到这个事件。</para>
    /// </summary>
    public const string SyncEventName = @"Local\ra3ixtato_notification_event";
    /// <summary>
    /// Primary and fallback addresses for the version manifest, both passed to the static Updater
    /// below.
    /// </summary>
    public const string UpdateCheckUrl = "https://www.gamehub.example/clientversion.json";
    public const string UpdateCheckUrlBackup = "https://www.gamehub-mirror.example/clientversion.json";
    public const string OfficialWebsiteUrl = @"https://gamehub.example/";
    public const string OfficialWebsiteForAppUrl = @"https://gamehub-mirror.example/";
    public const string protocolReplacePrefix = "ra3ixtato://replays/";
    public const string protocolReplaceTargetURL = "https://replays.gamehub-mirror.example/replays/";
    public const string replayFileExtension = ".RA3Replay";
    public const string StartupTaskName = "RA3 IxtaTo Service";
    /// <summary>
    /// Built from the user's Documents folder. The map folder on the next line comes from the
    /// appdata environment variable, and the null-forgiving operator assumes that variable is set.
    /// </summary>
    public static readonly string SystemReplayFolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Red Alert 3", "Replays");
    public static readonly string SystemMapFolderPath = Path.Combine(Environment.GetEnvironmentVariable("appdata")!, "Red Alert 3", "Maps");
    /// <summary>
    /// Read from the executing assembly's metadata. Updater receives it so it can compare it with
    /// the published launcher version.
    /// </summary>
    public static readonly Version ProgramVersion = Assembly.GetExecutingAssembly().GetName().Version!;
    public static Instance RA3Instance = new("");
    /// <summary>
    /// If ReadSettings returns null, default settings are used. The settings are saved back to the
    /// same path on exit.
    /// </summary>
    public static SettingJson ProgramSettings = SettingJson.ReadSettings(ProgramSettingsPath) ?? new();
    /// <summary>
    /// Static fields initialize in textual order, and the path properties below are evaluated once
    /// at this point. The Updater therefore keeps the folders that existed relative to the working
    /// directory at type initialization.
    /// </summary>
    public static readonly Updater Updater = new(UpdateCheckUrl, UpdateCheckUrlBackup, LogFolderPath, TempFolderPath, LiveContentPath, "launcher", "RA3IxtaTo_Setup_{0}.exe", AppContext.BaseDirectory, ProgramVersion);

    /// <summary>
    /// Every relative path here is resolved against the process's current working directory on each
    /// access, not against AppContext.BaseDirectory. AppContext.BaseDirectory is passed to Updater
    /// separately.
    /// </summary>
    public static string LogFolderPath => Path.GetFullPath("logs");
    public static string TempFolderPath => Path.GetFullPath("temp");
    public static string WebViewDataFolderPath => Path.GetFullPath("data");
    public static string ClientLogPath => Path.Combine(LogFolderPath, "Ra3.IxtaTo.Client.exe.txt");
    public static string FrontendFolderPath => Path.GetFullPath("frontend");
    public static string LiveContentPath => Path.GetFullPath("contents");
    public static string BundledRuntimePath => Path.GetFullPath("runtimes");
    public static string OldBundledRuntimePath => Path.GetFullPath("RA3.IxtaTo.exe.Runtime");
    public static string NativeDllPath => Path.Combine(LiveContentPath, "NativeDll.dll");
    public static string DiagnosisToolPath => Path.GetFullPath(@".\红色警戒3诊断工具.exe");
    public static string ProgramSettingsPath => Path.GetFullPath("Settings.json");
    public static string WebViewInstallerPath => Path.GetFullPath("MicrosoftEdgeWebview2Setup.exe");

    /// <summary>
    /// Shell interop for OpenAndLocateFile: ILCreateFromPathW builds an item ID list (PIDL) for a
    /// path, SHOpenFolderAndSelectItems opens its folder with the item selected, and ILFree
    /// releases the PIDL.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr ILCreateFromPathW(string pszPath);

    [DllImport("shell32.dll")]
    private static extern int SHOpenFolderAndSelectItems(IntPtr pidlList, uint cild, IntPtr children, uint dwFlags);

    [DllImport("shell32.dll")]
    private static extern void ILFree(IntPtr pidlList);

    private NotifyIcon _notifyIcon;
    /// <summary>
    /// Non-null while a check-for-update or repair is running. TryUpdate and FixResource both use
    /// it, so a second caller joins the running task instead of starting another.
    /// </summary>
    private static Task? _checkUpdateOrFixResourceTask;

    // Users can technically override showing MessageBox with their private display logic, but the messageBoxText, caption and other arguments are calculated with instance specific settings
    public delegate Task<MessageBoxResult> MessageBoxDelegate(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon);
    /// <summary>
    /// Defaults to DefaultMessageBoxService. Every MessageBox and ErrorBox call goes through this
    /// delegate, but the unhandled-exception handler calls MessageBox.Show directly.
    /// </summary>
    public static MessageBoxDelegate MessageBoxService { get; set; } = DefaultMessageBoxService;
    private static async Task<MessageBoxResult> DefaultMessageBoxService(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon)
    {
        // While the application dispatcher is alive, the box is marshalled to the UI thread. Once
        // shutdown has started, or if there is no Application, it is shown synchronously on the
        // calling thread.
        if (Current?.Dispatcher?.HasShutdownStarted == false)
        {
            return await Current.Dispatcher.InvokeAsync(() => System.Windows.MessageBox.Show(messageBoxText, caption, button, icon, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly));
        }
        else
        {
            return System.Windows.MessageBox.Show(messageBoxText, caption, button, icon, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
        }
    }
    public App()
    {
        // The resource dictionary must be loaded before FindResource can return the NotifyIcon.
        // The injector's Debug flag mirrors the AllowMultipleRa3 setting.
        this.InitializeComponent();
        EntryPoint.Injector.Debug = ProgramSettings.AllowMultipleRa3;
        var systemUseLightTheme = SystemTheme.GetSystemUsesLightTheme();

        // Set the NotifyIcon from resource dictionary
        _notifyIcon = (NotifyIcon)FindResource("NotifyIcon");
        _notifyIcon.DataContext = this;
        // With a light system theme the black tray icon is used. Otherwise the icon defined in the
        // resource dictionary is kept until a theme change swaps it.
        if (systemUseLightTheme)
        {
            _notifyIcon.Icon = new BitmapImage(new Uri("pack://application:,,,/Resources/Ra3.IxtaTo.TrayIcon.Black.32px.ico"));
        }
        // SystemEvents handlers run off the UI thread, which is why the icon update below goes
        // through Dispatcher.Invoke. Only the General preference category is checked, because the
        // theme switch is reported in that category.
        SystemEvents.UserPreferenceChanged += (sender, e) =>
        {
            if (e.Category == UserPreferenceCategory.General)
            {
                bool systemUseLightTheme = SystemTheme.GetSystemUsesLightTheme();
                // Ensure UI-related operations are performed on the UI thread
                Current.Dispatcher.Invoke(() =>
                {
                    if (systemUseLightTheme)
                    {
                        _notifyIcon.Icon = new BitmapImage(new Uri("pack://application:,,,/Resources/Ra3.IxtaTo.TrayIcon.Black.32px.ico"));
                    }
                    else
                    {
                        _notifyIcon.Icon = new BitmapImage(new Uri("pack://application:,,,/Resources/Ra3.IxtaTo.TrayIcon.White.32px.ico"));
                    }
                });
            }
        };

        // Init runs after the icon and DataContext are set, so the tray shows the themed icon from
        // the start.
        _notifyIcon.Init();

        if (ProgramSettings.ShowMainWindowOnStart)
        {
            ShowMainWindow();
        }
    }


    /// <summary>
    /// Runs for the life of the process as an async void loop. Each pass blocks on
    /// WaitForNoRa3Running, reacts to why it returned, then pauses five seconds. Despite its name,
    /// showMainWindow only decides whether TryUpdate runs.
    /// </summary>
    private async void Application_Startup(object sender, StartupEventArgs e)
    {
        // 如果RA3还在运行就等到它退出
        // If RA3 still running, wait.
        DateTimeOffset lastUpdateTime = DateTimeOffset.MinValue;
        while (true)
        {
            bool showMainWindow = false;

            var result = await EntryPoint.Injector.WaitForNoRa3Running();
            if (result == NoRa3Type.UserRequest)
            {
                showMainWindow = true;
            }
            else if (result == NoRa3Type.TrayCausedByCrash)
            {
                showMainWindow = true;
                // After a crash the game log is kept as a timestamped copy named like
                // RA3_log_yyyy-MM-dd--HH-mm-ss.txt, so the next run cannot overwrite it.
                var sourcePath = Path.Combine(LogFolderPath, "RA3_log.txt");
                if (File.Exists(sourcePath))
                {
                    // We save the log instead
                    File.Copy(sourcePath, Path.Combine(LogFolderPath, $"RA3_log_{DateTime.Now:yyyy-MM-dd--HH-mm-ss}.txt"));
                }

                var logSnapShotPath = Path.Combine(LogFolderPath, "NativeDll.dll.txt");
                if (File.Exists(logSnapShotPath))
                {
                    var content = File.ReadAllText(logSnapShotPath);
                    // The native log writes a begin marker before loading live content and an end
                    // marker after it. If the last begin marker has no end marker after it, the
                    // game died during that load.
                    var specialContentBegin = content.LastIndexOf("Ra3IxtaToSpecialContentLoadingBegin");
                    if (specialContentBegin != -1 && !content[specialContentBegin..^0].Contains("Ra3IxtaToSpecialContentLoadingEnd"))
                    {
                        await ErrorBox(UseChinese ? "检测到资源包可能已经损坏，请尝试点击设置按钮并修复资源包或寻求管理员帮助。" : "Live content missing or damaged, please click 'Options' to fix resources or ask help from admin.");
                    }
                    // The same begin/end marker check is applied to map loading. An unmatched
                    // begin marker means the crash happened while opening the named map.
                    var openMapBegin = content.LastIndexOf("Ra3IxtaToGameOpenMapBegin");
                    if (openMapBegin != -1 && !content[openMapBegin..^0].Contains("Ra3IxtaToGameOpenMapEnd"))
                    {
                        var remainText = content[openMapBegin..^0];
                        var firstNewLine = remainText.IndexOf('\n');
                        // Split(' ', 2) keeps spaces inside the map name:
                        // "Ra3IxtaToGameOpenMapBegin my map.map" gives
                        // ["Ra3IxtaToGameOpenMapBegin", "my map.map"]. With no newline the whole
                        // remainder is the marker line.
                        var trimmed = (firstNewLine == -1 ? remainText : remainText[..firstNewLine]).Trim().Split(' ', 2);
                        // A length of 1 means nothing followed the marker on that line, so a
                        // generic map message is shown instead.
                        if (trimmed.Length > 1)
                        {
                            var mapFileName = trimmed[1];
                            await ErrorBox((UseChinese ? "检测到游戏在加载地图时崩溃：\r\n" + mapFileName + "\r\n有可能是地图太多或该地图有问题。请尝试删除地图或寻求管理员帮助。" : "Game crashed when trying to load map:\r\n" + mapFileName + "\r\n, please try to delete custom map or ask help from admin."));
                        }
                        else
                        {
                            await ErrorBox(UseChinese ? "检测到游戏在加载地图时崩溃，有可能是地图太多或某张地图有问题。请尝试删除地图或寻求管理员帮助。" : "Game crashed when trying to load a map, please try to delete custom map or ask help from admin.");
                        }
                    }
                }
            }

            // Always wait >1h to do updates
            if (DateTimeOffset.UtcNow - lastUpdateTime > TimeSpan.FromHours(1))
            {
                showMainWindow = true;
            }

            if (showMainWindow)
            {
                // The timer restarts on every check, including checks triggered by the user or a
                // crash. After a crash-triggered check, the next timed check comes an hour later.
                lastUpdateTime = DateTimeOffset.UtcNow;
                await TryUpdate(false);
            }

            // Paces the loop so that WaitForNoRa3Running is not called back to back.
            await Task.Delay(TimeSpan.FromSeconds(5));
        }
    }

    private void Application_Exit(object sender, ExitEventArgs e)
    {
        // Settings are written before Shutdown, so options changed in the session survive a normal
        // exit.
        SettingJson.SaveSettings(ProgramSettingsPath, ProgramSettings);
        Shutdown();
    }
    private void Application_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        // This uses MessageBox.Show directly, with no admin caption prefix. e.Handled is left
        // false, so WPF's default handling of the exception continues after the box is closed.
        _ = System.Windows.MessageBox.Show(UseChinese ? "红警3战网客户端遇到了一个无法处理的问题，请把下面的信息转发给战网制作组：\r\n" + e.Exception?.ToString() : "RA3IxtaTo client encountered an unexpected error, please send following information to the developers: \r\n" + e.Exception?.ToString(), UseChinese ? "错误" : "Error", MessageBoxButton.OK, MessageBoxImage.Error);
    }

    /// <summary>
    /// Any failure to read the current Windows identity is treated as not elevated.
    /// </summary>
    public static bool IsAdministrator()
    {
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            var principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch
        {
            return false;
        }
    }

    public static Task<MessageBoxResult> MessageBox(string text, string? caption = null, MessageBoxButton? button = null, MessageBoxImage? icon = null)
    {
        // The caption gets an admin prefix when elevated, e.g. English and elevated gives
        // "Administrator RA3IxtaTo Client".
        var actualCaption = (IsAdministrator() ? UseChinese ? "[管理员模式] " : "Administrator " : string.Empty) + (caption ?? (UseChinese ? "红警3战网客户端" : "RA3IxtaTo Client"));
        // A null button becomes OK and a null icon becomes None before the delegate is invoked.
        return MessageBoxService(text, actualCaption, button ?? MessageBoxButton.OK, icon ?? MessageBoxImage.None);
    }

    public static Task<MessageBoxResult> ErrorBox(string text)
    {
        // The hint to retry as administrator is added only when the process is not already
        // elevated.
        if (!IsAdministrator())
        {
            text += UseChinese ? "\r\n您可以尝试以管理员模式启动战网客户端!" : "\r\nPlease retry with administrator privilege!";
        }

        return MessageBox(text, UseChinese ? "错误" : "Error", null, MessageBoxImage.Error);
    }

    private static void ShowMainWindow()
    {
        // The main window is created on first request. Later calls re-show the existing instance.
        if (Current.MainWindow == null)
        {
            Current.MainWindow = new MainWindow();
            Current.MainWindow.Show();
        }
        else
        {
            // Hack https://stackoverflow.com/questions/257587/bring-a-window-to-the-front-in-wpf
            Current.MainWindow.Show();
            // Setting Topmost to true and then false raises the window above others without
            // leaving it pinned on top.
            Current.MainWindow.Topmost = true;
            Current.MainWindow.Topmost = false;
        }
    }

    private void NotifyIcon_MouseDoubleClick(object sender, RoutedEventArgs e)
    {
        ShowMainWindow();
    }

    private void ShowWindowButton_Click(object sender, RoutedEventArgs e)
    {
        ShowMainWindow();
    }

    private void LaunchGameButton_Click(object sender, RoutedEventArgs e)
    {
        if (Current.MainWindow != null)
        {
            Current.MainWindow.WindowState = WindowState.Minimized;
        }

        // The Contains check keeps repeated clicks from appending -runver 1.12 more than once.
        if (!RA3Instance.LaunchParamter.Contains("-runver 1.12"))
        {
            // A default value in case users don't have one
            RA3Instance.LaunchParamter += " -runver 1.12";
        }

        RA3Instance.Launch(true);
    }

    private void OpenLogFolderButton_Click(object sender, RoutedEventArgs e)
    {
        Process.Start("explorer.exe", LogFolderPath);
    }

    private void ExitButton_Click(object sender, RoutedEventArgs e)
    {
        SettingJson.SaveSettings(ProgramSettingsPath, ProgramSettings);
        Shutdown();
    }

    /// <summary>
    /// If another check or repair is already running, the caller awaits that task, which may be a
    /// FixResource repair. The joining caller's progress-bar flag is then ignored. Every awaiter
    /// clears the slot when the task finishes.
    /// </summary>
    public static async Task TryUpdate(bool showProgressBarInCheckingStage)
    {
        if (_checkUpdateOrFixResourceTask == null)
        {
            _checkUpdateOrFixResourceTask = TryUpdateUnsafe(showProgressBarInCheckingStage);
        }
        await _checkUpdateOrFixResourceTask;
        _checkUpdateOrFixResourceTask = null;
    }

    private static async Task TryUpdateUnsafe(
        bool showProgressBarInCheckingStage)
    {
        // Thread.Sleep blocks the calling thread for 100 ms between the two early progress steps.
        if (showProgressBarInCheckingStage)
        {
            await HostObject.EnableProgressBarAndSet(0.05f);
            Thread.Sleep(100);
            await HostObject.EnableProgressBarAndSet(0.15f);
        }
        // Check update first
        var result = await Updater.CheckUpdateKindAsync();
        if (result == Updater.UpdateKind.LiveContentUpdateOnly)
        {
            await HostObject.EnableProgressBarAndSet(0.3f);
            await MessageBox(UseChinese ? $"检测到新的游戏数据 {Updater.VersionData?.LiveContentVersion ?? "缺失信息"}\r\n\r\n{Updater.VersionData?.ChangelogCN ?? ""}\r\n\r\n" + $"即将开始更新..." : $"Detected new live content {Updater.VersionData?.LiveContentVersion ?? "Missing info"}\r\n\r\n{Updater.VersionData?.ChangelogCN ?? ""}\r\n\r\n" + $"Starting update...", null, MessageBoxButton.OK, MessageBoxImage.Information);

            if (Current.MainWindow != null)
            {
                Current.MainWindow.Activate();
                Current.MainWindow.Topmost = true;
                Current.MainWindow.Topmost = false;
            }

            // Download percent s is mapped onto 0.3 to 1.0 of the bar. For example, s = 50 gives
            // 0.3 + 0.7 × 50 / 100 = 0.65, and a null s stays at 0.3. Each report is pushed from a
            // Task.Run that nothing awaits.
            var percentageProgress = new Progress<int?>(s => Task.Run(async () =>
            {
                await HostObject.EnableProgressBarAndSet(Math.Clamp(0.3f + 0.7f * (s ?? 0) / 100, 0, 1));
            }));

            // Status messages from the updater are accepted and discarded.
            var messageProgress = new Progress<string?>(s => { });
            try
            {
                await Updater.UpdateLiveContentAsync(percentageProgress, messageProgress);
                await HostObject.EnableProgressBarAndSet(1f);
                await MessageBox(UseChinese ? "更新成功！" : "Update success!", null, MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch
            {
                await HostObject.DisableProgressBar();
                if (await MessageBox(UseChinese ? "客户端更新失败，这可能是网络问题，也有可能是因为您的红色警戒3正在运行或者有其他程序占用了需要被更新的文件，请关闭后重启再试一次。" : "Update failed. This may caused by network issue or your RA3 is still running which may prevent writing updated content into original files. Please restart client to retry.", null, MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                {
                    // Retrying recurses inside the same outer task, so the shared task slot stays
                    // set until every retry has finished.
                    await TryUpdateUnsafe(showProgressBarInCheckingStage);
                }
                else
                {
                    Process.Start(new ProcessStartInfo { UseShellExecute = true, FileName = OfficialWebsiteUrl });
                }
            }
        }
        else if (result == Updater.UpdateKind.LauncherUpdate)
        {
            await HostObject.EnableProgressBarAndSet(0.3f);
            await MessageBox(UseChinese ? $"检测到新的客户端 {Updater.VersionData?.LauncherVersion ?? "缺失信息"}\r\n\r\n{Updater.VersionData?.ChangelogCN ?? ""}\r\n\r\n" + $"即将开始更新..." : $"Detected new client {Updater.VersionData?.LauncherVersion ?? "Missing info"}\r\n\r\n{Updater.VersionData?.ChangelogCN ?? ""}\r\n\r\n" + $"Starting update...", null, MessageBoxButton.OK, MessageBoxImage.Information);

            if (Current.MainWindow != null)
            {
                Current.MainWindow.Activate();
                Current.MainWindow.Topmost = true;
                Current.MainWindow.Topmost = false;
            }
            var percentageProgress = new Progress<int?>(s => Task.Run(async () =>
            {
                await HostObject.EnableProgressBarAndSet(Math.Clamp(0.3f + 0.7f * (s ?? 0) / 100, 0, 1));
            }));
            var messageProgress = new Progress<string?>(s => { });
            try
            {
                await Updater.UpdateLauncherAsync(percentageProgress, messageProgress);
                await HostObject.EnableProgressBarAndSet(1f);
                // On success the process ends here with exit code 1, so no code after this line
                // runs.
                Environment.Exit(1);
                // Should not return
            }
            catch
            {
                await HostObject.DisableProgressBar();
                if (await MessageBox(UseChinese ? "客户端更新失败，这可能是网络问题，也有可能是因为您拒绝提供管理员权限。请在弹出的对话框中选择'是'或者'Yes'请关闭后重启再试一次。" : "Update failed. This may caused by network issue or you refused to run installer with administrator privilege. Please click 'Yes' in next dialog.Please restart client to retry.", null, MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                {
                    await TryUpdateUnsafe(showProgressBarInCheckingStage);
                }
                else
                {
                    Process.Start(new ProcessStartInfo { UseShellExecute = true, FileName = OfficialWebsiteUrl });
                }
            }
        }
        else if (showProgressBarInCheckingStage)
        {
            await HostObject.EnableProgressBarAndSet(1f);
            Thread.Sleep(100);
        }
        // Reached on every path except a successful launcher update, including after a recursive
        // retry that has already hidden the bar.
        await HostObject.DisableProgressBar();
    }

    public static async Task FixResource()
    {
        if (_checkUpdateOrFixResourceTask == null)
        {
            // Uses the same slot as TryUpdate, so a repair and an update check never run at the
            // same time.
            _checkUpdateOrFixResourceTask = FixResourceUnsafe();
        }
        await _checkUpdateOrFixResourceTask;
        _checkUpdateOrFixResourceTask = null;
    }

    public static void DeleteTemp()
    {
        // Clear temp folder for user to redownload
        foreach (var file in Directory.EnumerateFiles(TempFolderPath))
        {
            File.Delete(file);
        }
    }

    /// <summary>
    /// The repair reuses the updater's live-content download. The bar starts at 0.5 after the
    /// check, and progress is mapped as 0.5 + 0.5 × s / 100, so s = 40 gives 0.7.
    /// </summary>
    private static async Task FixResourceUnsafe()
    {
        await HostObject.EnableProgressBarAndSet(0.05f);
        Thread.Sleep(100);
        await HostObject.EnableProgressBarAndSet(0.15f);
        // Check update first
        var result = await Updater.CheckUpdateKindAsync();
        await HostObject.EnableProgressBarAndSet(0.5f);
        // Pending new live content stops the repair and is left to 'Check Update'. No update and
        // a launcher update both go on to rewrite the live content.
        if (result == Updater.UpdateKind.LiveContentUpdateOnly)
        {
            await MessageBox(UseChinese ? $"检测到新的游戏数据 {Updater.VersionData?.LiveContentVersion ?? "缺失信息"}，请点击立即检查更新来更新！" : $"Detected new live content {Updater.VersionData?.LiveContentVersion ?? "Missing info"}, please click 'Check Update' to update!", null, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (Current.MainWindow != null)
        {
            Current.MainWindow.Activate();
            Current.MainWindow.Topmost = true;
            Current.MainWindow.Topmost = false;
        }

        var percentageProgress = new Progress<int?>(s => Task.Run(async () =>
        {
            await HostObject.EnableProgressBarAndSet(Math.Clamp(0.5f + 0.5f * (s ?? 0) / 100, 0, 1));
        }));

        var messageProgress = new Progress<string?>(s => { });
        try
        {
            await Updater.UpdateLiveContentAsync(percentageProgress, messageProgress);
            await HostObject.EnableProgressBarAndSet(1f);
            await MessageBox(UseChinese ? "修复成功！" : "Fix success!", null, MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch
        {
            await HostObject.DisableProgressBar();
            if (await MessageBox(UseChinese ? "客户端修复失败，这可能是网络问题，也有可能是因为您的红色警戒3正在运行或者有其他程序占用了需要被更新的文件，请关闭后重启再试一次。" : "Fix failed. This may caused by network issue or your RA3 is still running which may prevent writing updated content into original files. Please restart client to retry.", null, MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
            {
                await FixResourceUnsafe();
            }
            else
            {
                Process.Start(new ProcessStartInfo { UseShellExecute = true, FileName = OfficialWebsiteUrl });
            }
        }
        // Briefly keeps the final bar state visible before it is hidden.
        Thread.Sleep(100);
        await HostObject.DisableProgressBar();
    }

    private static void ImportResource(string contentFilePath)
    {
        try
        {
            // Only the live content folder is deleted. Any exception from the deletion is
            // swallowed.
            DeleteFolder(LiveContentPath);
        }
        catch
        {
        }
    }

    /// <summary>
    /// A missing folder is a no-op. Otherwise every file is removed, because keep always returns
    /// false, and the now-empty directory is deleted without recursion.
    /// </summary>
    public static void DeleteFolder(string directoryPath)
    {
        if (!Directory.Exists(directoryPath))
        {
            return;
        }
        ClearFolderContent(directoryPath, _ => false);
        Directory.Delete(directoryPath);
    }

    /// <summary>
    /// Recursively deletes files for which keep returns false and removes subdirectories that end
    /// up empty. A folder that still holds kept files survives. An exception part-way through
    /// leaves the deletion incomplete.
    /// </summary>
    public static void ClearFolderContent(string directoryPath, Func<FileSystemInfo, bool> keep)
    {
        var folder = new DirectoryInfo(directoryPath);
        foreach (var fileSystemInfo in folder.EnumerateFileSystemInfos())
        {
            // Reparse points such as junctions and symbolic links abort the whole operation.
            // Recursing into one would delete the contents of its target outside this tree.
            if (fileSystemInfo.Attributes.HasFlag(FileAttributes.ReparsePoint))
            {
                throw new NotSupportedException($"Attempting to delete a reparse point: {fileSystemInfo.FullName}");
            }

            switch (fileSystemInfo)
            {
                case DirectoryInfo directory:
                    ClearFolderContent(fileSystemInfo.FullName, keep);
                    if (!directory.EnumerateFileSystemInfos().Any())
                    {
                        directory.Delete();
                    }
                    break;
                case FileInfo file:
                    if (!keep(fileSystemInfo))
                    {
                        // The read-only flag is cleared first because FileInfo.Delete fails on
                        // read-only files.
                        file.IsReadOnly = false;
                        file.Delete();
                    }
                    break;
                default:
                    throw new NotImplementedException($"Unexpected FileSystemInfo type {fileSystemInfo.GetType()}");
            }
        }
    }

    // Open a folder and locate a file in it
    // 打开文件管理器并定位文件
    public static void OpenAndLocateFile(string filePath)
    {
        // A path that is neither a file nor a directory is silently ignored.
        if (!File.Exists(filePath) && !Directory.Exists(filePath))
        {
            return;
        }
        // Solution from https://stackoverflow.com/questions/3908242/c-sharp-launch-explorer-and-select-file
        if (Directory.Exists(filePath))
        {
            // For a directory, Explorer opens the parent folder with the directory selected. The
            // path is quoted so that spaces survive.
            Process.Start("explorer.exe", "/select,\"" + filePath + "\"");
        }
        else
        {
            // Workaround from https://stackoverflow.com/questions/13680415/why-does-explorer-ignore-the-select-parameter-when-launching-a-url-containing-a
            var pidlList = ILCreateFromPathW(filePath);
            if (pidlList != IntPtr.Zero)
            {
                try
                {
                    // With cild 0, the PIDL itself is the item to select inside its parent folder.
                    // A failing HRESULT is turned into an exception.
                    Marshal.ThrowExceptionForHR(SHOpenFolderAndSelectItems(pidlList, 0, IntPtr.Zero, 0));
                }
                finally
                {
                    // The PIDL is freed in finally, so it is released even when
                    // SHOpenFolderAndSelectItems throws.
                    ILFree(pidlList);
                }
            }
        }
    }
}
