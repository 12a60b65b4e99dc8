/*
 * Runs the aapt tool from the SDK build-tools folder to dump an APK's XML resource tree or read
 * its native-code architecture. Each call builds a ConsoleProcessPrototype, runs it through
 * ConsoleProcess, and checks the returned ConsoleProcessInfo with ExceptionCondition before using
 * the output, throwing InvalidOperationException on failure.
 */
using ApkLauncher.Internal;
using System;
using System.Diagnostics;
using System.Linq;
using System.IO;
using ApkLauncher;

namespace ApkLauncher.Internal {
    sealed class AaptFacade {
        internal const string DumpXmlTreeFailedMsg = "Xmltree of resource could not be dumped";
        internal const string GetApkArchFailedMsg = "Badging of apk could not be dumped";
        /// 
        /// Creates a formating of extra, arguments, and info to a message
        /// 
        static string FormatExceptionMessages(string extra, string args, ConsoleProcessInfo info) {
            // The exit code appears in the message only once the process has exited.
            if (info.HasExited)
                return String.Format("[AAPT] {0} :: Aapt {1} exited with error code: {2}", extra, args, info.ExitCode);
            else
                return String.Format("[AAPT] {0} :: Aapt {1}", extra, args);
        }

        /// <summary>
        /// A run passes only when it has exited with code zero and IsSynchronized is true; anything
        /// else counts as failure.
        /// </summary>
        static bool ExceptionCondition(ConsoleProcessInfo info) {
            return (!info.HasExited || info.ExitCode != 0) || !info.IsSynchronized;
        }

        static bool WeakExceptionConditionAsync(ConsoleProcessInfo info) {
            return (info.HasExited && info.ExitCode != 0) || info.IsSynchronized;
        }

        internal static Stream AaptDumpXmlTree(string package, string resource) {
            // The package path is quoted so a path with spaces stays one argument; the resource
            // name is passed as is.
            string args = string.Format("dump xmltree \"{0}\" {1}", package, resource);
            ConsoleProcessPrototype process = new ConsoleProcessPrototype(System.IO.Path.Combine(AdbFacade.getSDKRoot(), HelpfulFunctions.GetBuildToolsPath(), DebuggerConstants.AaptCommand), args, true);
            ConsoleProcessInfo info = ConsoleProcess.executeConsoleCommand(process);
            string formattedMessage = FormatExceptionMessages(DumpXmlTreeFailedMsg, args, info);
            if (ExceptionCondition(info))
                throw new InvalidOperationException(formattedMessage);
            return info.OutputStream.BaseStream;
        }

        internal static String AaptGetApkArch(string package) {
            var args = String.Format("dump badging \"{0}\"", package);
            string arch = "";
            // Each output line is checked as it arrives. A line containing native-code is split on
            // spaces: "native-code: 'x86'" gives two tokens and sets arch to the second, while a
            // line with several architectures gives more than two and sets fat. A later matching
            // line overwrites an earlier one.
            ConsoleProcessPrototype process = new ConsoleProcessPrototype(System.IO.Path.Combine(AdbFacade.getSDKRoot(), HelpfulFunctions.GetBuildToolsPath(), DebuggerConstants.AaptCommand), args, delegate(object sender, DataReceivedEventArgs e)
            {
                if (e.Data != null) {
                    if (!string.IsNullOrEmpty(e.Data)) {
                        string output = e.Data;
                        char[] toSplit = { ' ' };
                        if (output.Contains("native-code")) {
                            string[] architectures = output.Trim().Split(toSplit, StringSplitOptions.RemoveEmptyEntries);
                            if (architectures.Length == 2)
                                arch = architectures[1];
                            else if (architectures.Length > 2)
                                arch = "fat";
                        }
                    }
                }
            });
            ConsoleProcessInfo info = ConsoleProcess.executeConsoleCommand(process);
            string formattedMessage = FormatExceptionMessages(GetApkArchFailedMsg, args, info);
            if (ExceptionCondition(info))
                throw new InvalidOperationException(formattedMessage);
            // Strips the surrounding quotes, so 'x86' becomes x86; the result is empty when no
            // native-code line was seen.
            return arch.Trim(new char[] { '\'' });
        }
    }
}
