/*
 * Holds the launcher's persisted options and loads and saves them as JSON with the serializer's
 * default options, so the file uses the declared property names. Reading replaces null strings and
 * null notification records so later code can dereference them, and saving overwrites the whole
 * file.
 */
using HandyControl.Data;
using System.IO;
using System.Text.Json;

namespace Ra3.IxtaTo.Client.Models
{
    public class SettingJson
    {
        /// <summary>
        /// Per-event switches: beep, show a toast, and bring the game window forward.
        /// </summary>
        public record GameNotification(bool Sound,bool Notify,bool BringRa3ToFront)
        {
        }

        public bool UseSystemRuntime { get; set; }

        public bool AllowMultipleRa3 { get; set; }

        public bool? ShutdownWhenCloseWindow { get; set; }

        /// <summary>
        /// Never null after ReadSettings; LaunchGame appends the version switch to it.
        /// </summary>
        public string LaunchParameter { get; set; } = "";

        public bool EnableNotification { get; set; }
        public bool ShowMainWindowOnStart { get; set; } = true;

        public bool ShowHpBar { get; set; }

        public bool DoubleRelay { get; set; }

        public bool ConnectToDebugServer { get; set; }

        public bool LoadOldMaps { get; set; }

        public bool ConnectToCncOnline { get; set; }

        /// <summary>
        /// All seven records default to every action off.
        /// </summary>
        public GameNotification WhenMatchCompleted { get; set; } = new GameNotification(false, false, false);
        public GameNotification WhenDisconnected { get; set; } = new GameNotification(false, false, false);
        public GameNotification WhenPrivateMessage { get; set; } = new GameNotification(false, false, false);
        public GameNotification WhenHostWantsStart { get; set; } = new GameNotification(false, false, false);
        public GameNotification WhenEnterRoom { get; set; } = new GameNotification(false, false, false);
        public GameNotification WhenRoomMessage { get; set; } = new GameNotification(false, false, false);
        public GameNotification WhenInvited { get; set; } = new GameNotification(false, false, false);

        /// <summary>
        /// Returns null for a missing or unreadable file, malformed JSON or a literal null, so
        /// callers must supply defaults. Keys absent from the file keep the initializers; the ??=
        /// lines only replace explicit nulls, so WhenInvited: null becomes (false, false, false).
        /// </summary>
        public static SettingJson? ReadSettings(string path)
        {
            try
            {
                using StreamReader sr = new StreamReader(path);
                string strjson = sr.ReadToEnd();

                if (JsonSerializer.Deserialize<SettingJson>(strjson) is SettingJson settings)
                {
                    settings.LaunchParameter ??= "";
                    settings.WhenMatchCompleted ??= new GameNotification(false, false, false);
                    settings.WhenDisconnected ??= new GameNotification(false, false, false);
                    settings.WhenPrivateMessage ??= new GameNotification(false, false, false);
                    settings.WhenHostWantsStart ??= new GameNotification(false, false, false);
                    settings.WhenEnterRoom ??= new GameNotification(false, false, false);
                    settings.WhenRoomMessage ??= new GameNotification(false, false, false);
                    settings.WhenInvited ??= new GameNotification(false, false, false);
                    return settings;
                }
            }
            catch { }
            return null;
        }
        /// <summary>
        /// StreamWriter creates or truncates the file. Any failure, including serialization, is
        /// rethrown as one IOException without the original exception attached.
        /// </summary>
        public static void SaveSettings(string path, SettingJson settingJson)
        {
            try
            {
                using StreamWriter sw = new StreamWriter(path);
                string strjson = JsonSerializer.Serialize(settingJson);
                sw.Write(strjson);
            }
            catch
            {
                throw new IOException("Cannot save settings.");
            }
        }
    }

}
