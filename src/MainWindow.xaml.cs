/*
 * Hosts a WebView2 that loads the local frontend page and gives its script a HostObject, then
 * publishes the control through static properties. Closing the window either shuts the application
 * down or only hides it, as a setting says; the first close with no choice saved asks the user.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Ra3.IxtaTo.Client.Models;

namespace Ra3.IxtaTo.Client;

/// <summary>
/// Shows the page in frontend/index.html, whose buttons call HostObject.
/// </summary>
public partial class MainWindow : Window
{
    public static bool IsWebViewInitialized { get; private set; }

    public static WebView2? WebViewInstance { get; private set; }

    public MainWindow()
    {
        InitializeComponent();
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        var environment = await CoreWebView2Environment.CreateAsync(null, App.WebViewDataFolderPath);
        await WebView.EnsureCoreWebView2Async(environment);
        WebView.CoreWebView2.AddHostObjectToScript("hostObject", new HostObject());
        WebView.CoreWebView2.Navigate(new Uri(Path.Combine(App.FrontendFolderPath, "index.html")).AbsoluteUri);
        // These two are set only after navigation has started, so code that sees
        // IsWebViewInitialized true also finds WebViewInstance ready.
        WebViewInstance = WebView;
        IsWebViewInitialized = true;
    }

    private void Window_Closing(object? sender, CancelEventArgs e)
    {
        // Null means the user has not chosen yet, so the question is asked only until an answer is
        // stored.
        if (App.ProgramSettings.ShutdownWhenCloseWindow == null)
        {
            App.ProgramSettings.ShutdownWhenCloseWindow = MessageBox.Show(
                EntryPoint.UseChinese ? "关闭窗口时是否退出战网客户端？\r\n选择“否”将最小化到托盘。" : "Exit the client when this window is closed?\r\nChoose 'No' to keep it in the tray.",
                EntryPoint.UseChinese ? "红警3战网客户端" : "RA3IxtaTo Client",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) == MessageBoxResult.Yes;
        }

        if (App.ProgramSettings.ShutdownWhenCloseWindow == true)
        {
            Application.Current.Shutdown();
        }
        else
        {
            // Cancelling keeps the window object alive, so it can be shown again from the tray.
            e.Cancel = true;
            Hide();
        }
    }
}
