// Replacement of the package HandyControl, which can't be had here: a small top-most toast at the
// bottom right of the screen.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using HandyControl.Data;

namespace HandyControl.Controls
{
    public static class Growl
    {
        /// <summary>
        /// May be called from any thread; the toast is shown on the UI thread.
        /// </summary>
        public static void InfoGlobal(GrowlInfo info)
        {
            Application.Current.Dispatcher.BeginInvoke(() =>
            {
                var panel = new StackPanel();
                var border = new Border { Child = panel, Width = 300, Padding = new Thickness(12), Background = Brushes.White, BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1) };
                // A popup rather than a window: it is top-most and never becomes the application's
                // main or last window.
                var popup = new Popup { Child = border, Placement = PlacementMode.AbsolutePoint, StaysOpen = true, AllowsTransparency = true };
                if (info.ShowCloseButton)
                {
                    var close = new Button { Content = "✕", HorizontalAlignment = HorizontalAlignment.Right };
                    close.Click += (_, _) => popup.IsOpen = false;
                    panel.Children.Add(close);
                }
                if (info.ShowDateTime)
                {
                    panel.Children.Add(new TextBlock { Text = DateTime.Now.ToString("G"), Foreground = Brushes.Gray });
                }
                panel.Children.Add(new TextBlock { Text = info.Message, TextWrapping = TextWrapping.Wrap });

                border.Measure(new Size(border.Width, double.PositiveInfinity));
                popup.HorizontalOffset = SystemParameters.WorkArea.Right - border.Width - 8;
                popup.VerticalOffset = SystemParameters.WorkArea.Bottom - border.DesiredSize.Height - 8;
                popup.IsOpen = true;

                var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(info.WaitTime) };
                timer.Tick += (_, _) =>
                {
                    timer.Stop();
                    popup.IsOpen = false;
                };
                timer.Start();
            });
        }
    }
}
