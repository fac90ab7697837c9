/*
 * Builds the configuration from the executable's folder and the UpdateUri app setting, then opens
 * the log. It splits the command line into starter options and Java arguments and runs the starter
 * synchronously. Run takes the configuration as a parameter, and the tests use it to pass their
 * own.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using Obdalor.CobolCompiler.Update;

namespace Obdalor.CobolCompiler.Starter
{
    internal static class Program
    {
        /// <summary>
        /// The mode dialog runs on this thread, and Windows Forms needs it to be single-threaded
        /// apartment.
        /// </summary>
        [STAThread]
        private static void Main(string[] args)
        {
            // The base directory is the folder that holds Starter.exe.
            string basePath = Path.GetDirectoryName(typeof(Program).Assembly.Location);
            Run(new AppConfig(basePath, new Uri(ConfigurationManager.AppSettings["UpdateUri"])), args);
        }

        internal static void Run(AppConfig config, string[] args)
        {
            Logging.Open(config.LogFilePath);
            try
            {
                StarterArguments options = StarterArguments.Parse(args);
                // GetAwaiter().GetResult() blocks until the run ends and rethrows its exception
                // unwrapped. The finally block still closes the log.
                new StarterApplication(config, options.JavaArguments).RunAsync(options).GetAwaiter().GetResult();
            }
            finally
            {
                Logging.Close();
            }
        }
    }

    internal sealed class StarterArguments
    {
        public bool StartWithoutUpdate { get; private set; }

        public string IgnoredJreVersion { get; private set; }

        public string IgnoredCompilerVersion { get; private set; }

        // Every argument that is not a starter option, in order. They are handed on to Java.
        public List<string> JavaArguments { get; } = new List<string>();

        public static StarterArguments Parse(string[] args)
        {
            var options = new StarterArguments();
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--startWithoutUpdate":
                        options.StartWithoutUpdate = true;
                        break;
                    case "--ignoreJreVersion":
                        // The value is the next argument, which is consumed here. For example,
                        // --ignoreJreVersion 2 -v ignores version 2 and hands only -v to Java. If
                        // the option comes last, args[++i] throws IndexOutOfRangeException.
                        options.IgnoredJreVersion = args[++i];
                        break;
                    case "--ignoreCompilerVersion":
                        options.IgnoredCompilerVersion = args[++i];
                        break;
                    default:
                        options.JavaArguments.Add(args[i]);
                        break;
                }
            }

            return options;
        }
    }
}
