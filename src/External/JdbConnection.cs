/*
 * Starts jdb attached to an Android app's JDWP endpoint and sends it command lines. SetupForJdb
 * resets and then sets the device's debug app. ConnectJdb needs the app running: it forwards the
 * local port to the app's pid and launches jdb against localhost on that port with the given
 * source path. executeCommand works only after ConnectJdb has set the process.
 */
using System.Diagnostics;
using System.IO;

namespace ApkLauncher.External
{
    using ApkLauncher.Internal;

    public class JdbConnection 
    {
        private readonly InstalledAndroidActivity Activity;
        private readonly AndroidDevice MobileDevice;
        private readonly string WorkingDir;
        private readonly string SourceDir;
        private readonly ushort Port;

        private ConsoleProcessInfo _JdbClient;
        private StreamWriter StandardInput { get { return _JdbClient.InputStream; } }

        public JdbConnection(InstalledAndroidActivity activity, string workingDir, string sourceDir, ushort port)
        {
            this.Activity = activity;
            this.MobileDevice = activity.MobileDevice;
            this.WorkingDir = workingDir;
            this.SourceDir = sourceDir;
            this.Port = port;
        }

        public void SetupForJdb()
        {
            // Clearing first removes any earlier debug-app setting before this package is set.
            this.Activity.clearDebugApp();
            this.Activity.setDebugApp();
        }

        public void ConnectJdb(DataReceivedEventHandler outputHandler, DataReceivedEventHandler errorHandler)
        {
            var pid = AdbFacade.AdbRetrieveProcessId(this.MobileDevice, Activity.getPackageName);
            AdbFacade.AdbForwardJdwpPort(this.MobileDevice, this.Port, this.Activity.getPackageName, pid);

            // Example: Port 8700 and SourceDir src give -connect
            // com.sun.jdi.SocketAttach:hostname=localhost,port=8700 and -sourcepath "src"; the
            // quotes keep a source path with spaces as one argument.
            string args = string.Format("-connect com.sun.jdi.SocketAttach:hostname=localhost,port={0}  -sourcepath \"{1}\"", this.Port, this.SourceDir);

            var prototype =
                new ConsoleProcessPrototype(this.WorkingDir, "jdb", args, outputHandler, errorHandler);
            this._JdbClient = ConsoleProcess.executeConsoleCommandAsync(prototype);
        }

        public void executeCommand(string commandLine)
        {
            this.StandardInput.WriteLine(commandLine);
            // Only the exact string "quit" disposes the jdb process, after the line has been
            // written.
            if (commandLine == "quit")
            {
                this._JdbClient.Dispose();
            }
        }
    }
}
