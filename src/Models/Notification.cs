/*
 * Turns cross-process signals into user notifications. StartNotificationTask starts seven
 * background tasks, each creating or opening a named auto-reset event and blocking on it forever.
 * When another process sets an event, that listener's callback reads the current settings and, if
 * notifications are enabled, calls PushNotification with its text and the event's flags.
 * PushNotification can show a global toast, beep, and restore and focus the game window. Settings
 * are read on every signal, so changes take effect without restarting the listeners.
 */
using HandyControl.Controls;
using HandyControl.Data;
using PInvoke;
using System;
using System.Media;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

namespace Ra3.IxtaTo.Client.Models
{
    public class Notification
    {
        public enum NotificationType
        {
            MatchCompleted = 0,
            EnterRoom = 1,
            PrivateMessage = 2,
        }

        /// <summary>
        /// The three flags act independently; with all three false nothing visible happens.
        /// </summary>
        private static void PushNotification(string text, bool showText, bool playSound, bool switchToGameWindow)
        {
            if (showText)
            {
                // The toast stays for five seconds and can be closed earlier.
                Growl.InfoGlobal(new GrowlInfo
                {
                    Message = text,
                    ShowDateTime = true,
                    WaitTime = 5,
                    ShowCloseButton = true
                });
            }
            if (playSound)
            {
                SystemSounds.Beep.Play();
            }
            if (switchToGameWindow)
            {
                // Looks the window up by class name; if none is found, tries the same name with
                // its first character replaced by 7.
                nint hWnd = User32.FindWindow(Ra3WindowClass, null);
                if (hWnd == nint.Zero)
                {
                    hWnd = User32.FindWindow(string.Concat("7", Ra3WindowClass.AsSpan(1, Ra3WindowClass.Length - 1)),null);
                }
                if (hWnd != nint.Zero)
                {
                    // Restoring first makes a minimized window visible before it is moved to the
                    // foreground.
                    User32.ShowWindow(hWnd, User32.WindowShowStyle.SW_RESTORE);
                    User32.SetForegroundWindow(hWnd);
                    User32.BringWindowToTop(hWnd);
                }
            }
        }

        /// <summary>
        /// Window class name PushNotification searches for, used as is and with its first character
        /// swapped.
        /// </summary>
        public const string Ra3WindowClass = "41DAF790-16F5-4881-8754-59FD8CF3B8D2";

        private static void CreateEvent(string eventName, System.Action callback)
        {
            // Everyone gets full control so processes under other accounts can open and set the
            // event.
            EventWaitHandleSecurity securitySettings = new();
            var accessRule = new EventWaitHandleAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), EventWaitHandleRights.FullControl, AccessControlType.Allow);
            securitySettings.AddAccessRule(accessRule);

            // An existing event of this name is opened instead of created, and the createdNew flag
            // is ignored. Auto-reset means each set releases one wait, and several sets before the
            // wait returns merge into a single notification.
            EventWaitHandle eventHandle = EventWaitHandleAcl.Create(false, EventResetMode.AutoReset, eventName, out _, securitySettings);
            // Never returns, so each listener holds one thread-pool thread for the life of the
            // process, and the callback runs on that thread.
            while (true)
            {
                eventHandle.WaitOne();
                callback();
            }
        }

        public static void StartNotificationTask()
        {
            Task.Run(() =>
            {
                // Each event name pairs with one settings record below and one message in Chinese
                // or English, chosen by EntryPoint.UseChinese.
                CreateEvent("RA3IxtaTo!AutoMatchMatched", () =>
                {
                    if (App.ProgramSettings.EnableNotification)
                    {
                        var t = App.ProgramSettings.WhenMatchCompleted;
                        // A null record, which SetOptions can produce, counts as every action off.
                        PushNotification(EntryPoint.UseChinese ? "已成功匹配到对手！" : "AM matched!", t?.Notify ?? false, t?.Sound ?? false, t?.BringRa3ToFront ?? false);
                    }
                });
            });
            Task.Run(() =>
            {
                CreateEvent("RA3IxtaTo!PrivateMessage", () =>
                {
                    if (App.ProgramSettings.EnableNotification)
                    {
                        var t = App.ProgramSettings.WhenPrivateMessage;
                        PushNotification(EntryPoint.UseChinese ? "有人向您发送了私密聊天！" : "Someone messaged you!", t?.Notify ?? false, t?.Sound ?? false, t?.BringRa3ToFront ?? false);
                    }
                });
            });
            Task.Run(() =>
            {
                CreateEvent("RA3IxtaTo!RoomMessage", () =>
                {
                    if (App.ProgramSettings.EnableNotification)
                    {
                        var t = App.ProgramSettings.WhenRoomMessage;
                        PushNotification(EntryPoint.UseChinese ? "有人在房间里发送了消息！" : "Someone messaged in the room!", t?.Notify ?? false, t?.Sound ?? false, t?.BringRa3ToFront ?? false);
                    }
                });
            });
            Task.Run(() =>
            {
                CreateEvent("RA3IxtaTo!RoomJoin", () =>
                {
                    if (App.ProgramSettings.EnableNotification)
                    {
                        // The RoomJoin event is controlled by the WhenEnterRoom record.
                        var t = App.ProgramSettings.WhenEnterRoom;
                        PushNotification(EntryPoint.UseChinese ? "有人加入了房间！" : "Someone joined the room!", t?.Notify ?? false, t?.Sound ?? false, t?.BringRa3ToFront ?? false);
                    }
                });
            });
            Task.Run(() =>
            {
                CreateEvent("RA3IxtaTo!HostWantStart", () =>
                {
                    if (App.ProgramSettings.EnableNotification)
                    {
                        var t = App.ProgramSettings.WhenHostWantsStart;
                        PushNotification(EntryPoint.UseChinese ? "有人希望开始游戏！" : "Someone wants to start the game!", t?.Notify ?? false, t?.Sound ?? false, t?.BringRa3ToFront ?? false);
                    }
                });
            });
            Task.Run(() =>
            {
                CreateEvent("RA3IxtaTo!Invitation", () =>
                {
                    if (App.ProgramSettings.EnableNotification)
                    {
                        var t = App.ProgramSettings.WhenInvited;
                        PushNotification(EntryPoint.UseChinese ? "收到游戏邀请！" : "New game invitation!", t?.Notify ?? false, t?.Sound ?? false, t?.BringRa3ToFront ?? false);
                    }
                });
            });
            Task.Run(() =>
            {
                CreateEvent("RA3IxtaTo!Disconnected", () =>
                {
                    if (App.ProgramSettings.EnableNotification)
                    {
                        var t = App.ProgramSettings.WhenDisconnected;
                        PushNotification(EntryPoint.UseChinese ? "您已与服务器断开连接！" : "Disconnected!", t?.Notify ?? false, t?.Sound ?? false, t?.BringRa3ToFront ?? false);
                    }
                });
            });
        }
    }
}
