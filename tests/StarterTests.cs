/*
 * Runs the starter end to end in a fresh temporary base directory, with executables copied from
 * the test output and a manifest read through a file address. Run drives Program.Run on the test
 * thread while a second thread answers each window and records its title. The tests then check
 * those titles, the log and argument files read back from the base directory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Obdalor.CobolCompiler.Starter;
using Obdalor.CobolCompiler.Update;
using Xunit;

namespace Obdalor.CobolCompiler.Tests
{
    // Each test has its own base directory, with the stand-ins and a file:// manifest.
    public sealed class StarterTests : IDisposable
    {
        /// <summary>
        /// The space in the folder name forces quoting of every base path passed on a command line.
        /// </summary>
        private readonly string basePath = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "Cobol Starter " + Path.GetRandomFileName())).FullName;
        private readonly AppConfig config;

        public StarterTests()
        {
            // Fetching fails until Serve creates the server folder this address points into.
            config = new AppConfig(basePath, new Uri(Path.Combine(basePath, "server", "versions.properties")));
            File.WriteAllText(config.DefaultLoggingConfigurationPath, "default");
            File.WriteAllText(config.CompilerConfigurationPath, "");
        }

        private string Log => File.ReadAllText(config.LogFilePath);

        public void Dispose() => Directory.Delete(basePath, true);

        [Fact]
        public void StartsCompilerInChosenModeWithoutPassedJit()
        {
            Install();
            Serve("2", "3");
            // The installation has versions 1 and 1, while versions 2 and 3 are offered and both
            // ignored, so no update is due. The mode dialog opens, and cancelling it is logged.
            Assert.Equal("Cobol-Compiler starten", Run(null, "--ignoreJreVersion", "2", "--ignoreCompilerVersion", "3"));
            Assert.Contains("abgebrochen", Log);
            // The asserted Java command line holds the logging option, the jar and -v, but not
            // --JIT.
            Run(CompileMode.Single, "--JIT", "--ignoreJreVersion", "2", "--ignoreCompilerVersion", "3", "-v");
            Assert.Equal(new[] { "-Dlog4j.configurationFile=" + config.LoggingConfigurationPath, "-jar", config.CompilerJarPath, "-v" }, Read("java-args.txt", 4));
            Assert.Contains("ExitCode: 0", Log);
        }

        [Fact]
        public void HandsOverToUpdaterWhenUpdateIsNeeded()
        {
            Serve("1", "1");
            // With nothing installed, an update is needed despite the ignored versions, so no
            // window opens and the updater receives the base path and -v. A newer compiler over an
            // installation adds --update.
            Assert.Equal("", Run(null, "--ignoreJreVersion", "1", "--ignoreCompilerVersion", "1", "-v"));
            Assert.Equal(new[] { "--basePath", basePath, "-v" }, Read("updater-args.txt", 3));
            // Deleted so that Read waits for the second run's file.
            File.Delete(Path.Combine(basePath, "updater-args.txt"));
            Install();
            Serve("1", "2");
            Assert.Equal("", Run(null, "-v"));
            Assert.Equal(new[] { "--update", "--basePath", basePath, "-v" }, Read("updater-args.txt", 4));
        }

        [Fact]
        public void StartsWithoutUpdateOrFallsBackWhenCheckFails()
        {
            // With no manifest served, the failed check is logged and a window titled
            // Cobol-Compiler opens.
            Assert.Equal("Cobol-Compiler", Run(null));
            Assert.Contains("Die Updateprüfung ist fehlgeschlagen.", Log);
            // Skipping the update still shows the mode dialog, but without an installation the
            // start then fails.
            Assert.Equal("Cobol-Compiler starten | Cobol-Compiler-Start fehlgeschlagen", Run(CompileMode.Single, "--startWithoutUpdate"));
            Install();
            Run(CompileMode.Single);
            Assert.Contains("Starte die vorhandene Installation ohne Update.", Log);
            Assert.Contains("ExitCode: 0", Log);
        }

        [Fact]
        public void GuardsRunBeforeTheStart()
        {
            // A leftover Updater.exe is removed and the logging configuration is copied from the
            // default before the missing compiler configuration stops the start. An existing
            // logging configuration is kept.
            File.WriteAllText(config.UpdaterExecutablePath, "stale");
            File.Delete(config.CompilerConfigurationPath);
            Assert.Equal("Cobol-Compiler-Konfiguration fehlt", Run(null));
            Assert.False(File.Exists(config.UpdaterExecutablePath));
            Assert.Equal("default", File.ReadAllText(config.LoggingConfigurationPath));
            File.WriteAllText(config.LoggingConfigurationPath, "adjusted");
            Run(null);
            Assert.Equal("adjusted", File.ReadAllText(config.LoggingConfigurationPath));
            File.Delete(config.LoggingConfigurationPath);
            File.Delete(config.DefaultLoggingConfigurationPath);
            Assert.Equal("Cobol-Compiler-Logging", Run(null));

            File.WriteAllText(config.LoggingConfigurationPath, "");
            File.WriteAllText(config.CompilerConfigurationPath, "");
            Install();
            // While a process from this installation's JRE runs, a new start shows only the
            // Cobol-Compiler window.
            using (Process compiler = Process.Start(new ProcessStartInfo(config.JavaExecutablePath, "--jit") { UseShellExecute = false, RedirectStandardInput = true, WorkingDirectory = basePath }))
            {
                Assert.Equal("Cobol-Compiler", Run(null, "--startWithoutUpdate"));
                compiler.StandardInput.Close();
            }
        }

        [Fact]
        public void QuotesArgumentsByWindowsRules()
        {
            string[] arguments = { "plain", "", "two words", "say \"hi\"", @"C:\dir x\", @"a\\b", "a\\\"b" };
            Assert.Equal(@"plain """" ""two words"" ""say \""hi\"""" ""C:\dir x\\"" a\\b ""a\\\""b""", ArgumentEscaper.Build(arguments));
        }

        // Installs jre 1 and compiler 1.
        private void Install()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(config.JavaExecutablePath));
            File.Copy(Built("java.exe"), config.JavaExecutablePath, true);
            File.WriteAllText(config.CompilerJarPath, "");
            // An empty jar is enough, because IsInstalled checks only that the file exists.
            File.WriteAllText(config.LocalVersionsPath, "jre=1\ncompiler=1\n");
        }

        private void Serve(string jre, string compiler)
        {
            string server = Directory.CreateDirectory(Path.Combine(basePath, "server")).FullName;
            File.Copy(Built("Updater.exe"), Path.Combine(server, "Updater.exe"), true);
            // The spaces around '=' exercise trimming, and the relative updater entry resolves
            // into this server folder.
            File.WriteAllText(Path.Combine(server, "versions.properties"), $"jre = {jre}\ncompiler = {compiler}\nupdater = Updater.exe\n");
        }

        private static string Built(string name) => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);

        // Runs the starter as Main does and returns the titles of the windows it opened. Another
        // thread answers them: the mode dialog with the mode or, for null, cancel; a message box
        // by closing it.
        private string Run(CompileMode? mode, params string[] args)
        {
            var titles = new List<string>();
            bool done = false;
            var answerer = new Thread(() =>
            {
                // Polls every 50 ms until the starter returns. last keeps a still-open form from
                // being answered twice.
                for (Form last = null; !Volatile.Read(ref done); Thread.Sleep(50))
                {
                    Form form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != last && f.IsHandleCreated && f.Visible);
                    if (form != null)
                    {
                        last = form;
                        // Invoke runs the answer on the thread that owns the form, as Windows
                        // Forms requires for its controls.
                        form.Invoke((Action)(() => Answer(form, mode, titles)));
                    }
                }
            });
            answerer.Start();
            Program.Run(config, args);
            Volatile.Write(ref done, true);
            answerer.Join();
            return string.Join(" | ", titles);
        }

        private static void Answer(Form form, CompileMode? mode, List<string> titles)
        {
            titles.Add(form.Text);
            foreach (RadioButton choice in form.Controls.OfType<RadioButton>())
            {
                // Matches text ending in the mode in parentheses, ignoring case, so Jit matches
                // (JIT). A null mode unchecks both buttons.
                choice.Checked = mode.HasValue && choice.Text.EndsWith("(" + mode + ")", StringComparison.OrdinalIgnoreCase);
            }

            Button button = form.Controls.OfType<Button>().FirstOrDefault(b => b.Text == (mode.HasValue ? "Starten" : "Abbrechen"));
            if (button == null)
            {
                form.Close();
            }
            else
            {
                button.PerformClick();
            }
        }

        // The updater runs on after the starter ends, so its file may still be being written.
        private string[] Read(string name, int count)
        {
            string path = Path.Combine(basePath, name);
            // Waits up to ten seconds for enough lines, then reads anyway, which throws if the
            // file never appeared.
            SpinWait.SpinUntil(() => File.Exists(path) && File.ReadAllLines(path).Length >= count, 10000);
            return File.ReadAllLines(path);
        }
    }
}
