/*
 * Reports whether a process started from this installation's JRE is running. It lists processes by
 * executable name, then compares each one's full main-module path with the configured java.exe.
 */
using System;
using System.Diagnostics;
using System.IO;
using Obdalor.CobolCompiler.Update;

namespace Obdalor.CobolCompiler.Starter
{
    internal static class ProcessDetector
    {
        // Only a process of this base directory's JRE counts.
        public static bool IsCompilerRunning(AppConfig config)
        {
            string javaPath = Path.GetFullPath(config.JavaExecutablePath);
            // The name passed here has no extension, so every java process qualifies. The path
            // comparison below narrows them down, and using disposes each process it checks.
            foreach (Process process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(javaPath)))
            {
                using (process)
                {
                    try
                    {
                        if (string.Equals(Path.GetFullPath(process.MainModule.FileName), javaPath, StringComparison.OrdinalIgnoreCase))
                        {
                            return true;
                        }
                    }
                    catch (Exception)
                    {
                        // Ended meanwhile, or another user's process.
                    }
                }
            }

            return false;
        }
    }
}
