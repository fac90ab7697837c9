/*
 * Computes an installation's fixed file locations from one base directory and carries the manifest
 * address.
 */
using System;
using System.IO;

namespace Obdalor.CobolCompiler.Update
{
    // The update manifest's address, and the paths of an installation below its base directory.
    internal sealed class AppConfig
    {
        public AppConfig(string basePath, Uri updateUri)
        {
            BasePath = basePath;
            UpdateUri = updateUri;
        }

        public string BasePath { get; }

        public Uri UpdateUri { get; }

        /// <summary>
        /// Each property is recomputed with Path.Combine on every read and is never checked on
        /// disk. For example, base C:\Cobol gives C:\Cobol\jre\bin\java.exe, the path
        /// ProcessDetector matches against and IsInstalled tests for.
        /// </summary>
        public string JavaExecutablePath => Path.Combine(BasePath, "jre", "bin", "java.exe");

        public string CompilerJarPath => Path.Combine(BasePath, "CobolCompiler.jar");

        public string CompilerConfigurationPath => Path.Combine(BasePath, "properties.prop");

        public string LoggingConfigurationPath => Path.Combine(BasePath, "log4j2.xml");

        public string DefaultLoggingConfigurationPath => Path.Combine(BasePath, "log4j2.default.xml");

        public string UpdaterExecutablePath => Path.Combine(BasePath, "Updater.exe");

        public string LocalVersionsPath => Path.Combine(BasePath, "versions.properties");

        public string LogFilePath => Path.Combine(BasePath, "starter.log");
    }
}
