/*
 * Decides whether the JRE or the compiler needs an update by comparing a downloaded key=value
 * manifest with the installation's local version file. FetchRemoteVersionsAsync must succeed
 * before either NeedsUpdate check, because both index the remote map. ReadLocalVersions is
 * optional. Downloader saves a manifest-named artifact into a fresh temporary folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace Obdalor.CobolCompiler.Update
{
    // Both version files hold key=value lines: "jre", "compiler" and, on the server, "updater",
    // an address that may be relative to the manifest's.
    internal sealed class VersionChecker
    {
        private readonly AppConfig config;
        private readonly string ignoredJreVersion;
        private readonly string ignoredCompilerVersion;
        /// <summary>
        /// Null until FetchRemoteVersionsAsync has parsed the manifest.
        /// </summary>
        private Dictionary<string, string> remote;
        /// <summary>
        /// Starts empty, which NeedsUpdate reads as no version installed.
        /// </summary>
        private Dictionary<string, string> local = new Dictionary<string, string>();

        public VersionChecker(AppConfig config, string ignoredJreVersion, string ignoredCompilerVersion)
        {
            this.config = config;
            this.ignoredJreVersion = ignoredJreVersion;
            this.ignoredCompilerVersion = ignoredCompilerVersion;
        }

        public RemoteVersions Remote { get; private set; }

        // Right even before ReadLocalVersions has run.
        public bool IsInstalled => File.Exists(config.JavaExecutablePath) && File.Exists(config.CompilerJarPath);

        public async Task FetchRemoteVersionsAsync()
        {
            using (var client = new WebClient())
            {
                remote = Parse(await client.DownloadStringTaskAsync(config.UpdateUri).ConfigureAwait(false));
                // The updater entry is resolved against the manifest's address, so Updater.exe
                // beside C:\srv\versions.properties becomes C:\srv\Updater.exe. A manifest without
                // the key throws KeyNotFoundException.
                Remote = new RemoteVersions { Updater = new ArtifactInfo(new Uri(config.UpdateUri, remote["updater"])) };
            }
        }

        // Without the file the installed versions are unknown, so every offered version is new.
        public void ReadLocalVersions()
        {
            if (File.Exists(config.LocalVersionsPath))
            {
                local = Parse(File.ReadAllText(config.LocalVersionsPath));
            }
        }

        public bool JreNeedsUpdate() => NeedsUpdate("jre", ignoredJreVersion);

        public bool CompilerNeedsUpdate() => NeedsUpdate("compiler", ignoredCompilerVersion);

        private bool NeedsUpdate(string key, string ignored)
        {
            local.TryGetValue(key, out string installed);
            // An incomplete installation always needs an update. Otherwise an update is needed
            // when the offered version differs from both the installed and the ignored one. For
            // example, installed 1 and ignored 2 give false for remote 2 and true for remote 3.
            return !IsInstalled || (remote[key] != installed && remote[key] != ignored);
        }

        private static Dictionary<string, string> Parse(string text)
        {
            var values = new Dictionary<string, string>();
            foreach (string line in text.Split('\n'))
            {
                int separator = line.IndexOf('=');
                // Skips lines with no '=' or a leading one. Later duplicates overwrite earlier
                // ones, and Trim removes spaces and the \r of \r\n endings.
                if (separator > 0)
                {
                    values[line.Substring(0, separator).Trim()] = line.Substring(separator + 1).Trim();
                }
            }

            return values;
        }
    }

    internal sealed class RemoteVersions
    {
        public ArtifactInfo Updater { get; set; }
    }

    internal sealed class ArtifactInfo
    {
        public ArtifactInfo(Uri uri)
        {
            Uri = uri;
        }

        public Uri Uri { get; }
    }

    internal sealed class Downloader
    {
        // Into a new temporary directory, which the caller deletes.
        public async Task<string> DownloadAsync(ArtifactInfo artifact)
        {
            // A random subfolder lets the file keep its name from the address's last segment
            // without clashing with other downloads.
            string directory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            string path = Path.Combine(directory, Path.GetFileName(artifact.Uri.LocalPath));
            using (var client = new WebClient())
            {
                await client.DownloadFileTaskAsync(artifact.Uri, path).ConfigureAwait(false);
            }

            return path;
        }
    }
}
