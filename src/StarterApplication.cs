/*
 * Decides at launch whether to run the locally installed Java-based compiler directly or to hand
 * off to a freshly downloaded updater. RunAsync runs a fixed sequence: remove a leftover updater
 * executable, make sure a logging configuration exists, require the compiler configuration file,
 * refuse a second running instance, then compare remote and local versions. If the runtime or the
 * compiler needs an update, the updater is downloaded, copied to a fixed path and started, and
 * this process returns without waiting for it. Otherwise the user picks a compile mode and the
 * compiler runs until it exits. If the update check fails, the existing installation is started
 * when there is one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Obdalor.CobolCompiler.Update;

namespace Obdalor.CobolCompiler.Starter
{
    internal sealed class StarterApplication
    {
        private static readonly Logger Logger = new Logger(nameof(StarterApplication));
        private readonly AppConfig config;
        /// <summary>
        /// Extra arguments passed on to both the updater and the compiler; the compiler start drops
        /// any "--jit" among them.
        /// </summary>
        private readonly IList<string> javaArguments;

        public StarterApplication(AppConfig config, IList<string> javaArguments)
        {
            this.config = config;
            this.javaArguments = javaArguments;
        }

        public async Task RunAsync(StarterArguments options)
        {
            await DeleteStaleUpdaterAsync().ConfigureAwait(false);
            try
            {
                // A failure here aborts the whole start, because the compiler is later launched
                // with this logging configuration path.
                EnsureLoggingConfiguration();
            }
            catch (Exception ex)
            {
                Logger.Error("Die Loggingkonfiguration konnte nicht bereitgestellt werden.", ex);
                MessageBox.Show(
                    "Die Loggingkonfiguration konnte nicht bereitgestellt werden: " + ex.Message,
                    "Cobol-Compiler-Logging",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                return;
            }

            // Unlike the logging configuration, this file is never created automatically; the user
            // must supply it.
            if (!File.Exists(config.CompilerConfigurationPath))
            {
                MessageBox.Show(
                    "Im Basisverzeichnis fehlt die Datei properties.prop. " +
                    "Bitte erstellen Sie diese zuerst, zum Beispiel als Kopie der properties.prop.example, und passen Sie die Einstellungen an.",
                    "Cobol-Compiler-Konfiguration fehlt",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            if (ProcessDetector.IsCompilerRunning(config))
            {
                MessageBox.Show(
                    "Der Cobol-Compiler läuft in diesem Verzeichnis bereits.",
                    "Cobol-Compiler",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            // Created outside the try block so the catch block can still consult IsInstalled when
            // fetching or comparing versions throws.
            var checker = new VersionChecker(config, options.IgnoredJreVersion, options.IgnoredCompilerVersion);
            // Skips the version check entirely, including the remote fetch, and goes straight to
            // mode selection.
            if (options.StartWithoutUpdate)
            {
                StartCompilerSafely();
                return;
            }

            try
            {
                await checker.FetchRemoteVersionsAsync().ConfigureAwait(false);
                checker.ReadLocalVersions();

                if (checker.JreNeedsUpdate() || checker.CompilerNeedsUpdate())
                {
                    // IsInstalled becomes the updater's onlyUpdate flag. The method returns
                    // without starting the compiler, leaving the rest to the updater process.
                    await DownloadAndStartUpdaterAsync(checker.Remote.Updater, checker.IsInstalled).ConfigureAwait(false);
                    return;
                }

                StartCompilerSafely();
            }
            catch (Exception ex)
            {
                Logger.Error("Die Updateprüfung ist fehlgeschlagen.", ex);
                // A failed check is not fatal when an installation exists; only a fresh machine
                // without the compiler gets an error box.
                if (checker.IsInstalled)
                {
                    Logger.Warn("Starte die vorhandene Installation ohne Update.");
                    StartCompilerSafely();
                    return;
                }

                MessageBox.Show(
                    "Der Cobol-Compiler ist nicht installiert und das Update konnte nicht geladen werden: " + ex.Message,
                    "Cobol-Compiler",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Returns normally both on cancel and on failure: errors are logged and shown to the user
        /// but not rethrown to RunAsync.
        /// </summary>
        private void StartCompilerSafely()
        {
            CompileMode? selectedMode = CompileModeDialog.SelectMode();
            if (!selectedMode.HasValue)
            {
                Logger.Info("Start des Cobol-Compilers wurde abgebrochen.");
                return;
            }

            try
            {
                StartCompilerAndWait(selectedMode.Value);
            }
            catch (Exception ex)
            {
                Logger.Error("Der Cobol-Compiler konnte nicht gestartet werden.", ex);
                MessageBox.Show(
                    "Der Cobol-Compiler konnte nicht gestartet werden: " + ex.Message,
                    "Cobol-Compiler-Start fehlgeschlagen",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Downloads to a temporary location, copies the file over any existing updater, and always
        /// deletes the download's directory, even if the copy fails. The next launch removes the
        /// copied updater again through DeleteStaleUpdaterAsync.
        /// </summary>
        private async Task DownloadAndStartUpdaterAsync(ArtifactInfo updater, bool onlyUpdate)
        {
            var downloader = new Downloader();
            string path = await downloader.DownloadAsync(updater).ConfigureAwait(false);
            try
            {
                File.Copy(path, config.UpdaterExecutablePath, true);
            }
            finally
            {
                TryDeleteDirectory(Path.GetDirectoryName(path));
            }

            var arguments = new List<string>();
            if (onlyUpdate)
            {
                // Added only when an installation already exists.
                arguments.Add("--update");
            }

            arguments.Add("--basePath");
            arguments.Add(config.BasePath);
            arguments.AddRange(javaArguments);

            var startInfo = new ProcessStartInfo
            {
                FileName = config.UpdaterExecutablePath,
                Arguments = ArgumentEscaper.Build(arguments),
                WorkingDirectory = config.BasePath,
                UseShellExecute = false
            };

            Logger.Info("Starte Cobol-Compiler-Updater: " + startInfo.FileName + " " + startInfo.Arguments);
            // Logging is closed before the updater is started, so nothing in this process should
            // log after this line. The started process is neither awaited nor disposed, so the
            // method finishes as soon as it is launched.
            Update.Logging.Close();
            Process.Start(startInfo);
        }

        /// <summary>
        /// Each missing file raises a FileNotFoundException, which StartCompilerSafely catches and
        /// shows to the user.
        /// </summary>
        private void StartCompilerAndWait(CompileMode mode)
        {
            if (!File.Exists(config.JavaExecutablePath))
            {
                throw new FileNotFoundException("Die lokale Java-Runtime wurde nicht gefunden.", config.JavaExecutablePath);
            }

            if (!File.Exists(config.CompilerJarPath))
            {
                throw new FileNotFoundException("Der Cobol-Compiler wurde nicht gefunden.", config.CompilerJarPath);
            }

            if (!File.Exists(config.CompilerConfigurationPath))
            {
                throw new FileNotFoundException("Die Konfiguration des Cobol-Compilers wurde nicht gefunden.", config.CompilerConfigurationPath);
            }

            // The log4j option precedes -jar so it reaches the JVM as a system property;
            // everything after the jar path goes to the compiler.
            var arguments = new List<string>
            {
                "-Dlog4j.configurationFile=" + config.LoggingConfigurationPath,
                "-jar",
                config.CompilerJarPath
            };

            if (mode == CompileMode.Jit)
            {
                arguments.Add("--jit");
            }

            // The selected mode alone decides on JIT: a passed "--jit" in any casing is dropped.
            // Example: javaArguments ["--JIT", "-v"] with Single gives "... -jar <jar> -v".
            foreach (string argument in javaArguments)
            {
                if (!string.Equals(argument, "--jit", StringComparison.OrdinalIgnoreCase))
                {
                    arguments.Add(argument);
                }
            }

            var startInfo = new ProcessStartInfo
            {
                FileName = config.JavaExecutablePath,
                Arguments = ArgumentEscaper.Build(arguments),
                WorkingDirectory = config.BasePath,
                UseShellExecute = false,
                CreateNoWindow = false
            };

            Logger.Info("Starte Cobol-Compiler: " + startInfo.FileName + " " + startInfo.Arguments);
            // Process.Start may return null, which is turned into an exception here. Waiting keeps
            // the starter alive for the whole compiler run so the exit code can be logged.
            using (Process process = Process.Start(startInfo) ?? throw new InvalidOperationException("Der Java-Prozess wurde nicht erzeugt."))
            {
                process.WaitForExit();
                Logger.Info("Cobol-Compiler ExitCode: " + process.ExitCode);
            }
        }

        /// <summary>
        /// Copies the default file only when no logging configuration exists, so an existing one is
        /// never overwritten. If the target appears between the check and the copy, File.Copy
        /// throws, and RunAsync reports the failure.
        /// </summary>
        private void EnsureLoggingConfiguration()
        {
            if (File.Exists(config.LoggingConfigurationPath))
            {
                return;
            }

            if (!File.Exists(config.DefaultLoggingConfigurationPath))
            {
                throw new FileNotFoundException("Die Standardkonfiguration für das Logging wurde nicht gefunden.", config.DefaultLoggingConfigurationPath);
            }

            File.Copy(config.DefaultLoggingConfigurationPath, config.LoggingConfigurationPath, false);
            Logger.Info("Standard-Loggingkonfiguration angelegt: " + config.LoggingConfigurationPath);
        }

        private async Task DeleteStaleUpdaterAsync()
        {
            if (!File.Exists(config.UpdaterExecutablePath))
            {
                return;
            }

            // Up to 10 attempts with 250 ms between them, at most nine waits or about 2.25 s. On
            // the tenth IOException or UnauthorizedAccessException the filters no longer match, so
            // the general catch logs a warning and startup continues with the old file in place.
            for (int attempt = 1; attempt <= 10; attempt++)
            {
                try
                {
                    File.Delete(config.UpdaterExecutablePath);
                    Logger.Info("Veralteten Updater gelöscht: " + config.UpdaterExecutablePath);
                    return;
                }
                catch (IOException) when (attempt < 10)
                {
                    await Task.Delay(250).ConfigureAwait(false);
                }
                catch (UnauthorizedAccessException) when (attempt < 10)
                {
                    await Task.Delay(250).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Logger.Warn("Der alte Updater konnte nicht gelöscht werden: " + ex.Message);
                    return;
                }
            }
        }

        private static void TryDeleteDirectory(string path)
        {
            if (string.IsNullOrEmpty(path) || !Directory.Exists(path))
            {
                return;
            }

            // Best effort: any failure while deleting the temporary directory is swallowed.
            try { Directory.Delete(path, true); } catch { }
        }
    }

    /// <summary>
    /// Jit adds "--jit" to the compiler arguments; Single adds nothing.
    /// </summary>
    internal enum CompileMode
    {
        Single,
        Jit
    }
}
