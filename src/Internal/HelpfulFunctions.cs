/*
 * Path helpers: one validates and normalises a supplied directory, one locates an SDK folder
 * holding dx.bat, and the rest build relative folder and file paths for one architecture under the
 * temp directory. Every per-architecture path starts from GetApkTempDir, so changing it moves all
 * derived paths.
 */
using System.IO;

namespace ApkLauncher.Internal
{
    internal class HelpfulFunctions
    {
        /// <summary>
        /// Expands any variables contained within the path (eg. %Documents%) and then returns the expanded path if it's rooted.
        /// If the path is not rooted it returns the path rooted relative to Environment.CurrentDirectory. If the directory doesn't
        /// exist then an exception is thrown.
        /// </summary>
        internal static string ExpandRootAndCheckDirectory(string path)
        {
            path = System.Environment.ExpandEnvironmentVariables(path);

            if (!Path.IsPathRooted(path))
                path = Path.GetFullPath(path);

            if (!Directory.Exists(path))
            {
                var message = $"the supplied directory does not exist: {path}";
                throw new System.InvalidOperationException(message);
            }

            return path;
        }

        /// <summary>
        /// Returns the first folder under the SDK's build-tools directory that contains dx.bat, in
        /// the order GetDirectories lists them; otherwise the platform-tools folder if it has
        /// dx.bat; otherwise an empty string.
        /// </summary>
        internal static string GetBuildToolsPath()
        {
            var path = "";
            var toolDir = Path.Combine(AdbFacade.getSDKRoot(), "build-tools");
            if (Directory.Exists(toolDir))
            {
                var dirs = Directory.GetDirectories(toolDir);
                foreach(var dir in dirs)
                {
                    var dirPath = Path.Combine(toolDir, dir);
                    var dxBatPath = Path.Combine(dirPath, "dx.bat");
                    if (File.Exists(dxBatPath))
                    {
                        path = dirPath;
                        break;
                    }
                }
            }
            // An empty result here means no build-tools folder had dx.bat, so the platform-tools
            // folder is tried.
            if(path == "")
            {
                toolDir = Path.Combine(AdbFacade.getSDKRoot(), DebuggerConstants.AdbPath);
                var dxBatPath = Path.Combine(toolDir, "dx.bat");
                if(File.Exists(dxBatPath))
                {
                    path = toolDir;
                }
            }

            return path;
        }

        internal static string GetApkTempDir(string arch)
        {
            return Path.Combine(DebuggerConstants.TempDirectory, arch);
        }

        internal static string GetApkManifestFile(string arch)
        {
            // Example: arch "x86" gives AndroidTemp/x86/AndroidManifest.xml, with the platform
            // separator between parts.
            return Path.Combine(GetApkTempDir(arch), DebuggerConstants.ManifestFile);
        }

        internal static string GetApkBinDir(string arch)
        {
            // Example: arch "x86" gives AndroidTemp/x86/bin/lib/x86, so the architecture appears
            // twice; the slash inside "bin/lib" is kept as written.
            return Path.Combine(GetApkTempDir(arch), DebuggerConstants.BinDir, arch);
        }
        internal static string GetApkDebugDir(string arch)
        {
            // Example: arch "x86" gives AndroidTemp/x86/debugtmp.
            return Path.Combine(GetApkTempDir(arch), DebuggerConstants.DebugDir);
        }
    }
}
