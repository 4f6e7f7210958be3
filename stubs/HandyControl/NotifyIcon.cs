// Replacement of the package HandyControl, which can't be had here: a tray icon, put in the tray
// through Windows Forms' NotifyIcon, usable from XAML.
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PInvoke;

[assembly: XmlnsDefinition("https://handyorg.github.io/handycontrol", "HandyControl.Controls")]

namespace HandyControl.Controls
{
    public class NotifyIcon : FrameworkElement
    {
        public static readonly DependencyProperty IconProperty = DependencyProperty.Register(
            nameof(Icon), typeof(ImageSource), typeof(NotifyIcon), new PropertyMetadata(null, (d, _) => ((NotifyIcon)d).UpdateTrayIcon()));

        public static readonly RoutedEvent MouseDoubleClickEvent = EventManager.RegisterRoutedEvent(
            nameof(MouseDoubleClick), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(NotifyIcon));

        private System.Windows.Forms.NotifyIcon? _trayIcon;
        private Popup? _contextPopup;

        public ImageSource? Icon
        {
            get => (ImageSource?)GetValue(IconProperty);
            set => SetValue(IconProperty, value);
        }

        /// <summary>
        /// Shown at the mouse on a right click.
        /// </summary>
        public UIElement? ContextContent { get; set; }

        public event RoutedEventHandler MouseDoubleClick
        {
            add => AddHandler(MouseDoubleClickEvent, value);
            remove => RemoveHandler(MouseDoubleClickEvent, value);
        }

        /// <summary>
        /// Puts the icon in the tray until the application exits.
        /// </summary>
        public void Init()
        {
            _trayIcon = new System.Windows.Forms.NotifyIcon();
            _trayIcon.MouseDoubleClick += (_, _) => RaiseEvent(new RoutedEventArgs(MouseDoubleClickEvent, this));
            _trayIcon.MouseUp += (_, e) =>
            {
                if (e.Button == System.Windows.Forms.MouseButtons.Right)
                {
                    ShowContextContent();
                }
            };
            UpdateTrayIcon();
            _trayIcon.Visible = true;
            Application.Current.Exit += (_, _) => _trayIcon.Dispose();
        }

        private void UpdateTrayIcon()
        {
            if (_trayIcon == null || Icon is not BitmapSource source)
            {
                return;
            }
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(source));
            using var stream = new MemoryStream();
            encoder.Save(stream);
            using var bitmap = new System.Drawing.Bitmap(stream);
            _trayIcon.Icon = System.Drawing.Icon.FromHandle(bitmap.GetHicon());
        }

        private void ShowContextContent()
        {
            if (ContextContent == null)
            {
                return;
            }
            if (_contextPopup == null)
            {
                _contextPopup = new Popup
                {
                    Child = new Border { Child = ContextContent, Background = SystemColors.MenuBrush, BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1) },
                    Placement = PlacementMode.MousePoint,
                    StaysOpen = false,
                };
                // A click on one of its buttons closes the menu.
                _contextPopup.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler((_, _) => _contextPopup.IsOpen = false));
            }
            _contextPopup.IsOpen = true;
            // The popup closes on a click elsewhere only while this process has the foreground.
            if (PresentationSource.FromVisual(_contextPopup.Child) is HwndSource source)
            {
                User32.SetForegroundWindow(source.Handle);
            }
        }
    }
}
