using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace Ra3.IxtaTo.Shared
{
    /// <summary>
    /// Keeps the client and the game's live content up to date from the version file on the
    /// update server.
    /// </summary>
    public class Updater
    {
        public enum UpdateKind
        {
            NoUpdate,
            LiveContentUpdateOnly,
            LauncherUpdate,
        }

        /// <summary>
        /// The version file's content. LiveContentUrl is relative to the address that answered.
        /// </summary>
        public class ClientVersion
        {
            public string? LauncherVersion { get; set; }
            public string? LiveContentVersion { get; set; }
            public string? LiveContentUrl { get; set; }
            public string? ChangelogCN { get; set; }
        }

        /// <summary>
        /// The file in the live content folder that records the version extracted there.
        /// </summary>
        public const string LiveContentVersionFileName = "LiveContentVersion.txt";

        private static readonly HttpClient Http = new();

        private readonly string[] _updateCheckUrls;
        private readonly string _logFolderPath;
        private readonly string _tempFolderPath;
        private readonly string _liveContentPath;
        private readonly string _launcherFolder;
        private readonly string _launcherFileNameFormat;
        private readonly string _programFolderPath;
        private readonly Version _programVersion;
        private Uri? _answeredUrl;

        /// <summary>
        /// Null until a check succeeds.
        /// </summary>
        public ClientVersion? VersionData { get; private set; }

        public Updater(string updateCheckUrl, string updateCheckUrlBackup, string logFolderPath, string tempFolderPath, string liveContentPath, string launcherFolder, string launcherFileNameFormat, string programFolderPath, Version programVersion)
        {
            _updateCheckUrls = new[] { updateCheckUrl, updateCheckUrlBackup };
            _logFolderPath = logFolderPath;
            _tempFolderPath = tempFolderPath;
            _liveContentPath = liveContentPath;
            _launcherFolder = launcherFolder;
            _launcherFileNameFormat = launcherFileNameFormat;
            _programFolderPath = programFolderPath;
            _programVersion = programVersion;
            Directory.CreateDirectory(tempFolderPath);
        }

        /// <summary>
        /// Tries the first address, then the backup. When neither answers it gives NoUpdate and
        /// does not throw.
        /// </summary>
        public async Task<UpdateKind> CheckUpdateKindAsync()
        {
            foreach (var url in _updateCheckUrls)
            {
                try
                {
                    if (JsonSerializer.Deserialize<ClientVersion>(await Http.GetStringAsync(url)) is ClientVersion data)
                    {
                        VersionData = data;
                        _answeredUrl = new Uri(url);
                        if (Version.TryParse(data.LauncherVersion, out var launcherVersion) && launcherVersion > _programVersion)
                        {
                            return UpdateKind.LauncherUpdate;
                        }
                        return data.LiveContentVersion != ReadLiveContentVersion() ? UpdateKind.LiveContentUpdateOnly : UpdateKind.NoUpdate;
                    }
                }
                catch
                {
                    // The next address is tried.
                }
            }
            return UpdateKind.NoUpdate;
        }

        private string? ReadLiveContentVersion()
        {
            var path = Path.Combine(_liveContentPath, LiveContentVersionFileName);
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }

        /// <summary>
        /// Downloads the live content zip, replaces the live content folder with its files and
        /// records its version there.
        /// </summary>
        public async Task UpdateLiveContentAsync(IProgress<int?> percentage, IProgress<string?> message)
        {
            var data = VersionData ?? throw new InvalidOperationException("No version data: check for updates first.");
            var zipPath = await DownloadAsync(data.LiveContentUrl ?? throw new InvalidOperationException("The version file names no live content."), percentage, message);

            message.Report("Extracting");
            if (Directory.Exists(_liveContentPath))
            {
                Directory.Delete(_liveContentPath, true);
            }
            ZipFile.ExtractToDirectory(zipPath, _liveContentPath);
            File.WriteAllText(Path.Combine(_liveContentPath, LiveContentVersionFileName), data.LiveContentVersion);
            message.Report("Done");
        }

        /// <summary>
        /// Downloads the installer of the new launcher and starts it elevated. Returns once it has
        /// started; declining elevation throws.
        /// </summary>
        public async Task UpdateLauncherAsync(IProgress<int?> percentage, IProgress<string?> message)
        {
            var data = VersionData ?? throw new InvalidOperationException("No version data: check for updates first.");
            var installerPath = await DownloadAsync($"{_launcherFolder}/{string.Format(_launcherFileNameFormat, data.LauncherVersion)}", percentage, message);

            message.Report("Starting installer");
            Process.Start(new ProcessStartInfo
            {
                FileName = installerPath,
                UseShellExecute = true,
                Verb = "runas",
                Arguments = $"/DIR=\"{Path.TrimEndingDirectorySeparator(_programFolderPath)}\" /LOG=\"{Path.Combine(_logFolderPath, Path.GetFileNameWithoutExtension(installerPath) + ".log")}\"",
            })?.Dispose();
        }

        /// <summary>
        /// Downloads under a temporary name and renames when complete, so a complete file already in
        /// the temp folder is used again.
        /// </summary>
        private async Task<string> DownloadAsync(string relativeUrl, IProgress<int?> percentage, IProgress<string?> message)
        {
            var url = new Uri(_answeredUrl!, relativeUrl);
            var path = Path.Combine(_tempFolderPath, Path.GetFileName(url.LocalPath));
            if (File.Exists(path))
            {
                percentage.Report(100);
                return path;
            }

            message.Report("Downloading " + url);
            var partPath = path + ".part";
            using (var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
            {
                response.EnsureSuccessStatusCode();
                var length = response.Content.Headers.ContentLength;
                await using var source = await response.Content.ReadAsStreamAsync();
                await using var target = File.Create(partPath);
                var buffer = new byte[81920];
                long read = 0;
                int count;
                while ((count = await source.ReadAsync(buffer)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, count));
                    read += count;
                    percentage.Report(length > 0 ? (int)(read * 100 / length) : null);
                }
            }
            File.Move(partPath, path, true);
            return path;
        }
    }
}
