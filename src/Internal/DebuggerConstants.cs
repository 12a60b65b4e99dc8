/*
 * Constants combined elsewhere into paths and commands. For example, CommandConsole and
 * CommandConsoleArgs form the "cmd /C" prefix of every ConsoleProcess command, and TempDirectory,
 * BinDir and DebugDir form the per-architecture folders built by HelpfulFunctions.
 */
namespace ApkLauncher.Internal
{
    /// <summary>
    /// Folder, file and tool names that the paths and commands are built from.
    /// </summary>
    public sealed class DebuggerConstants
    {
        public const string TempDirectory = "AndroidTemp";
        public const string ManifestFile = "AndroidManifest.xml";
        public const string Host = "localhost";
        public const ushort GdbPort = 55555;
        public const string BinDir = "bin/lib";
        public const string DebugDir = "debugtmp";

        internal const string GdbInit = "gdbinit";
        internal const string GdbServerPath = "lib/gdbserver";
        internal const string CommandConsole = "cmd";
        internal const string AdbCommand = "adb";
        internal const string AdbPath = "platform-tools";
        internal const string AaptCommand = "aapt";
        internal const string CommandConsoleArgs = "/C";
    }
}
