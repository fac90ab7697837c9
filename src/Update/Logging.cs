using System;
using System.IO;

namespace Obdalor.CobolCompiler.Update
{
    // Holds the one log file that every Logger writes to.
    internal static class Logging
    {
        private static StreamWriter writer;

        // Shared, so a second starter that finds the compiler running can still log.
        public static void Open(string path)
        {
            writer = new StreamWriter(new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
        }

        // May be called more than once. Lines logged after it are dropped.
        public static void Close()
        {
            writer?.Dispose();
            writer = null;
        }

        internal static void Write(string level, string name, string message)
        {
            writer?.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {level} [{name}] {message}");
        }
    }

    internal sealed class Logger
    {
        private readonly string name;

        public Logger(string name)
        {
            this.name = name;
        }

        public void Info(string message) => Logging.Write("INFO", name, message);

        public void Warn(string message) => Logging.Write("WARN", name, message);

        public void Error(string message, Exception exception) => Logging.Write("ERROR", name, message + Environment.NewLine + exception);
    }
}
