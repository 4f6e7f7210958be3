/*
 * Tests SettingJson against a temporary file that each test overwrites and Dispose deletes. Null
 * entries in the JSON read back as defaults, unparsable text gives null rather than an exception,
 * and saved values read back unchanged.
 */
using System.IO;
using Ra3.IxtaTo.Client.Models;
using Xunit;

namespace Ra3.IxtaTo.Tests
{
    public sealed class SettingJsonTests : System.IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own file from
        /// GetTempFileName.
        /// </summary>
        private readonly string _path = Path.GetTempFileName();

        [Fact]
        public void NullNotificationEntriesReadBackAsDefaults()
        {
            File.WriteAllText(_path, "{\"LaunchParameter\":null,\"WhenInvited\":null,\"WhenMatchCompleted\":{\"Sound\":true,\"Notify\":false,\"BringRa3ToFront\":true}}");

            var settings = SettingJson.ReadSettings(_path)!;

            Assert.Equal("", settings.LaunchParameter);
            // Assert.Equal compares with GameNotification's Equals, so all three flags must match
            // in order.
            Assert.Equal(new SettingJson.GameNotification(false, false, false), settings.WhenInvited);
            Assert.Equal(new SettingJson.GameNotification(true, false, true), settings.WhenMatchCompleted);
        }

        [Fact]
        public void MalformedFileGivesNull()
        {
            File.WriteAllText(_path, "{ not json");

            Assert.Null(SettingJson.ReadSettings(_path));
        }

        [Fact]
        public void SavedSettingsReadBackTheSame()
        {
            var saved = new SettingJson { AllowMultipleRa3 = true, ShutdownWhenCloseWindow = false, LaunchParameter = "-win", WhenDisconnected = new(true, true, false) };

            SettingJson.SaveSettings(_path, saved);
            var read = SettingJson.ReadSettings(_path)!;

            Assert.True(read.AllowMultipleRa3);
            Assert.False(read.ShutdownWhenCloseWindow);
            Assert.Equal("-win", read.LaunchParameter);
            Assert.Equal(saved.WhenDisconnected, read.WhenDisconnected);
            // This was never set on saved, so true here is the value a property left unset reads
            // back as.
            Assert.True(read.ShowMainWindowOnStart);
        }

        public void Dispose() => File.Delete(_path);
    }
}
