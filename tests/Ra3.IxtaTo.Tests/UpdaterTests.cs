/*
 * Runs Updater against a local HttpListener inside a fresh temp folder that serves as the logs,
 * temp, contents and program folder. The listener serves the bytes stored in _files under a URL
 * path and answers 404 for any other path. Each test fills _files and builds an Updater with a
 * first and a backup address. It then checks the update kind, VersionData, extraction, fallback to
 * the backup and failure cases. Dispose closes the listener, which ends the serving loop, and
 * deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Ra3.IxtaTo.Shared;
using Xunit;

namespace Ra3.IxtaTo.Tests
{
    public sealed class UpdaterTests : IDisposable
    {
        /// <summary>
        /// Each test gets its own folder, so a zip downloaded by one test is never reused by
        /// another through DownloadAsync's existing-file shortcut.
        /// </summary>
        private readonly string _root = Directory.CreateTempSubdirectory("ra3ixtato-updater").FullName;
        private readonly HttpListener _listener = new();
        private readonly Dictionary<string, byte[]> _files = new();
        private readonly string _address;

        public UpdaterTests()
        {
            var port = FreePort();
            _address = $"http://127.0.0.1:{port}/";
            _listener.Prefixes.Add(_address);
            _listener.Start();
            // The serving loop is not awaited; it runs in the background until Dispose closes the
            // listener.
            _ = ServeAsync();
        }

        private static int FreePort()
        {
            // Port 0 lets the system pick a free port, which is read back and then released for
            // the HttpListener to bind.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch
                {
                    // GetContextAsync throws once the listener is closed, and returning here ends
                    // the loop.
                    return;
                }
                if (_files.TryGetValue(context.Request.Url!.AbsolutePath, out var body))
                {
                    // Sending a length gives DownloadAsync a ContentLength, so it reports
                    // percentages instead of null.
                    context.Response.ContentLength64 = body.Length;
                    await context.Response.OutputStream.WriteAsync(body);
                }
                else
                {
                    // A 404 makes GetStringAsync throw in CheckUpdateKindAsync, so that address is
                    // skipped; in DownloadAsync, EnsureSuccessStatusCode throws instead.
                    context.Response.StatusCode = 404;
                }
                context.Response.Close();
            }
        }

        private void ServeVersion(string launcherVersion)
        {
            _files["/clientversion.json"] = System.Text.Encoding.UTF8.GetBytes(
                $"{{\"LauncherVersion\":\"{launcherVersion}\",\"LiveContentVersion\":\"2026.12.1\",\"LiveContentUrl\":\"contents/2026.12.1.zip\",\"ChangelogCN\":\"x\"}}");
        }

        private Updater NewUpdater(string first, string backup) => new(first, backup,
            Path.Combine(_root, "logs"), Path.Combine(_root, "temp"), Path.Combine(_root, "contents"),
            "launcher", "RA3IxtaTo_Setup_{0}.exe", _root, new Version(1, 0, 0, 0));

        private static byte[] Zip(string name, string content)
        {
            using var stream = new MemoryStream();
            // The archive is disposed before ToArray so its central directory is written;
            // MemoryStream.ToArray still works after the archive has closed the stream.
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Create))
            using (var writer = new StreamWriter(archive.CreateEntry(name).Open()))
            {
                writer.Write(content);
            }
            return stream.ToArray();
        }

        [Fact]
        public async Task LiveContentUpdateExtractsTheZipAndTheNextCheckFindsNothing()
        {
            ServeVersion("1.0.0.0");
            _files["/contents/2026.12.1.zip"] = Zip("Data/mod.big", "content");
            var updater = NewUpdater(_address + "clientversion.json", _address + "missing.json");
            // No version file exists here, so ReadLiveContentVersion gives null, which differs
            // from the served version and yields LiveContentUpdateOnly. old.big shows that the
            // folder is replaced, not merged.
            Directory.CreateDirectory(Path.Combine(_root, "contents"));
            File.WriteAllText(Path.Combine(_root, "contents", "old.big"), "old");

            Assert.Equal(Updater.UpdateKind.LiveContentUpdateOnly, await updater.CheckUpdateKindAsync());
            await updater.UpdateLiveContentAsync(new Progress<int?>(), new Progress<string?>());

            Assert.Equal("content", File.ReadAllText(Path.Combine(_root, "contents", "Data", "mod.big")));
            Assert.False(File.Exists(Path.Combine(_root, "contents", "old.big")));
            // The second check reads the version file that the update just wrote, which now
            // matches the served one.
            Assert.Equal(Updater.UpdateKind.NoUpdate, await updater.CheckUpdateKindAsync());
        }

        [Fact]
        public async Task NewerLauncherVersionGivesLauncherUpdate()
        {
            ServeVersion("1.2.0.0");
            // The first address answers, so the backup is never tried.
            var updater = NewUpdater(_address + "clientversion.json", _address + "clientversion.json");

            Assert.Equal(Updater.UpdateKind.LauncherUpdate, await updater.CheckUpdateKindAsync());
            Assert.Equal("1.2.0.0", updater.VersionData?.LauncherVersion);
        }

        [Fact]
        public async Task BackupAddressAnswersWhenTheFirstFails()
        {
            ServeVersion("1.0.0.0");
            _files["/contents/2026.12.1.zip"] = Zip("a.txt", "a");
            // The first address gives 404, which is caught, and the check moves on to the backup.
            var updater = NewUpdater(_address + "missing.json", _address + "clientversion.json");

            Assert.Equal(Updater.UpdateKind.LiveContentUpdateOnly, await updater.CheckUpdateKindAsync());
            // The zip is fetched relative to the backup, the address that answered.
            await updater.UpdateLiveContentAsync(new Progress<int?>(), new Progress<string?>());
            Assert.True(File.Exists(Path.Combine(_root, "contents", "a.txt")));
        }

        [Fact]
        public async Task NeitherAddressAnsweringGivesNoUpdate()
        {
            var updater = NewUpdater(_address + "missing.json", _address + "gone.json");

            Assert.Equal(Updater.UpdateKind.NoUpdate, await updater.CheckUpdateKindAsync());
            // VersionData is set only when a version file parses, so it stays null here.
            Assert.Null(updater.VersionData);
        }

        [Fact]
        public async Task MissingZipMakesTheLiveContentUpdateThrow()
        {
            ServeVersion("1.0.0.0");
            var updater = NewUpdater(_address + "clientversion.json", _address + "clientversion.json");
            // The result is ignored; the check is needed only to set VersionData and the answering
            // address, which the update requires.
            await updater.CheckUpdateKindAsync();

            // No zip is served, so the 404 makes EnsureSuccessStatusCode throw; ThrowsAnyAsync
            // also accepts derived exception types such as HttpRequestException.
            await Assert.ThrowsAnyAsync<Exception>(() => updater.UpdateLiveContentAsync(new Progress<int?>(), new Progress<string?>()));
        }

        public void Dispose()
        {
            _listener.Close();
            Directory.Delete(_root, true);
        }
    }
}
