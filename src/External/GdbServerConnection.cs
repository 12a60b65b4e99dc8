/*
 * Prepares a device and an installed activity for native debugging, then starts gdbserver attached
 * to the app's process. The constructor checks the local build layout under the working directory
 * and creates a per-architecture temp folder. runGdbServerConnection then runs a fixed sequence:
 * forward the TCP port and check the package for gdbserver, copy the matching .so, optionally
 * write a gdbinit, kill any running gdbserver and app, pull libc.so, linker and app_process from
 * the device, start the activity, and attach. A failure in the prerequisite check or the attach
 * makes it return null instead of throwing. runGdbServerConnectionAsync runs the same sequence on
 * a thread-pool thread and reports through a callback.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace ApkLauncher.External
{
    using Internal;

    public sealed class GdbServerConnection : IDisposable
    {
        /// <summary>
        /// Receives the outcome of runGdbServerConnectionAsync. The connection can be null together
        /// with a null exception when runGdbServerConnection returned null instead of throwing.
        /// </summary>
        public delegate void GdbServerStartedHandler(GdbServerConnection connection, Exception CauseWhyFailed);
        /// <summary>
        /// Device-side names: app_process and linker are pulled from DeviceBinPath, and libc.so
        /// from DeviceLibPath.
        /// </summary>
        private const string ProcessString = "app_process";
        private const string LibCString = "libc.so";
        private const string LinkerString = "linker";
        private const string DeviceBinPath = "/system/bin";
        private const string DeviceLibPath = "/system/lib";

        /// <summary>
        /// Already expanded and checked by HelpfulFunctions; GdbClientConnection starts gdb in this
        /// directory.
        /// </summary>
        internal readonly string WorkingDirectory;
        /// <summary>
        /// Per-architecture debug folder under WorkingDirectory, created if missing; it receives
        /// the pulled device files, the copied .so and the gdbinit.
        /// </summary>
        internal readonly string TempDirectory;

        /// <summary>
        /// Local path of the pulled app_process, which the sample gdbinit loads with its file
        /// command.
        /// </summary>
        internal readonly string AppProcessHost;

        /// <summary>
        /// Local TCP port that checkPrerequisites forwards for the package; the same value is
        /// passed to the attach and written to the gdbinit's target remote.
        /// </summary>
        internal readonly UInt16 Port;

        private readonly string BinaryDirectory;

        public readonly InstalledAndroidActivity Activity;
        private readonly AndroidDevice MobileDevice;
        private readonly string _AndroidManifest;
        /// <summary>
        /// Set only by attachDebuggerToApplication and null until then, which Dispose tolerates.
        /// </summary>
        private ConsoleProcessInfo _GdbServer;
        
        private struct DoWorkStartGdbServerArgs
        {
            internal InstalledAndroidActivity Activity;
            internal string ApkPath;
            internal string WorkingDirectory;
            internal UInt16 Port;
            internal bool WriteSampleGdbInit;
            internal bool DelayDebugConnection;
            internal GdbServerConnection.GdbServerStartedHandler Handler;
        }

        /// <summary>
        /// Throws InvalidOperationException when the bin folder or the manifest is missing. Paths
        /// are joined with "/" regardless of the host separator.
        /// </summary>
        private GdbServerConnection(InstalledAndroidActivity activity, string workingDirectory, UInt16 port)
        {
            this.WorkingDirectory = HelpfulFunctions.ExpandRootAndCheckDirectory(workingDirectory);

            string binPath = HelpfulFunctions.GetApkBinDir(activity.Arch);
            this.BinaryDirectory = String.Format("{0}/{1}", this.WorkingDirectory, binPath);

            

            if (!Directory.Exists(this.BinaryDirectory))
            {
                String message = String.Format("the binary directory was not found: {0}", this.BinaryDirectory);
                throw new InvalidOperationException(message);
            }
            string tempPath = HelpfulFunctions.GetApkDebugDir(activity.Arch);
            this.TempDirectory = String.Format("{0}/{1}", this.WorkingDirectory, tempPath);
            // Only the temp folder is created here; the bin folder and the manifest must already
            // exist.
            if (!Directory.Exists(this.TempDirectory))
            {
                Directory.CreateDirectory(this.TempDirectory);
            }

            this.AppProcessHost = String.Format("{0}/{1}", this.TempDirectory, GdbServerConnection.ProcessString);

            string manifestFile = HelpfulFunctions.GetApkManifestFile(activity.Arch);
            this._AndroidManifest = String.Format("{0}/{1}", this.WorkingDirectory, manifestFile);

            if (!File.Exists(this._AndroidManifest))
            {
                String message = String.Format("the {0} could not be found at: {1}", manifestFile, this._AndroidManifest);
                throw new InvalidOperationException(message);
            }

            this.Activity = activity;
            this.MobileDevice = activity.MobileDevice;

            this.Port = port;
        }

        /// <summary>
        /// writeSampleGdbInitFile writes to this path and overwrites any existing file, since
        /// File.CreateText truncates.
        /// </summary>
        public string getGdbInitPath()
        {
            return String.Format("{0}/{1}", this.TempDirectory, DebuggerConstants.GdbInit);
        }

        public void Dispose()
        {
            if (this._GdbServer != null)
            {
                this._GdbServer.Dispose();
            }
        }

        /// <summary>
        /// Forwards the local Port for the package, then asks the package whether it contains
        /// gdbserver. Either step may throw, and runGdbServerConnection turns that into a null
        /// result.
        /// </summary>
        private void checkPrerequisites()
        {
            AdbFacade.AdbForwardTcpPort(this.MobileDevice, this.Port, this.Activity.getPackageName);

            this.Activity.CheckIfGdbServerInPackage();
        }

        private void writeSampleGdbInitFile()
        {
            string gdbinitFile = this.getGdbInitPath();

            using (StreamWriter sw = File.CreateText(gdbinitFile))
            {
                // Backslashes become forward slashes and a trailing slash is added; for example
                // C:\proj\debug becomes C:/proj/debug/.
                string solibpath = String.Format("set solib-search-path {0}", this.TempDirectory.Replace("\\", "/") + "/");
                sw.WriteLine(solibpath);

                // Quoted, since gdb splits the file command's argument at spaces.
                string filepath = String.Format("file \"{0}\"", this.AppProcessHost.Replace("\\", "/"));
                sw.WriteLine(filepath);

                // An empty host means the local machine, so port 5039 gives "target remote :5039",
                // the port that checkPrerequisites forwarded.
                string targetremote = String.Format("target remote :{0}", this.Port);
                sw.WriteLine(targetremote);
            }
        }

        /// <summary>
        /// The copies land where the sample gdbinit's solib-search-path and file commands point,
        /// giving gdb local copies of the device's libc, linker and app_process.
        /// </summary>
        private void pullDataFromDevice()
        {
            string libPath = String.Format("{0}/{1}", this.TempDirectory, GdbServerConnection.LibCString);
            string libDevicePath = String.Format("{0}/{1}", GdbServerConnection.DeviceLibPath, GdbServerConnection.LibCString);
            AdbFacade.AdbPullDataFromDevice(this.MobileDevice, libDevicePath, libPath);

            string linkerPath = String.Format("{0}/{1}", this.TempDirectory, GdbServerConnection.LinkerString);
            string linkerDevicePath = String.Format("{0}/{1}", GdbServerConnection.DeviceBinPath, GdbServerConnection.LinkerString);
            AdbFacade.AdbPullDataFromDevice(this.MobileDevice, linkerDevicePath, linkerPath);

            string appProcessDevicePath = String.Format("{0}/{1}", GdbServerConnection.DeviceBinPath, GdbServerConnection.ProcessString);
            AdbFacade.AdbPullDataFromDevice(this.MobileDevice, appProcessDevicePath, this.AppProcessHost);
        }

        private void killAlreadyRunningGdbServer()
        {
            this.Activity.TryKillAssociatedGdb();
        }

        private void killAlreadyRunningApplication()
        {
            this.Activity.TryKillActivity();
        }

        private void startActivity()
        {
            this.Activity.StartActivity(true);
        }

        /// <summary>
        /// A BlockUntilStarted of false skips the wait entirely; port is passed straight to
        /// AttachDebuggerToActivity.
        /// </summary>
        private void attachDebuggerToApplication(bool BlockUntilStarted, int port)
        {
            this._GdbServer = this.Activity.AttachDebuggerToActivity(port);
            // Gives up after ten seconds, as StartActivity does, when gdbserver never shows up
            // because it failed to start.
            DateTime giveUp = DateTime.Now.AddSeconds(10);
            // wait until the process is ready (is there any way to know without polling?)
            while (BlockUntilStarted)
            {
                try
                {
                    // Polls by process name until gdbserver shows up, with a 1 ms sleep.
                    AdbFacade.AdbRetrieveProcessId(this.MobileDevice, DebuggerConstants.GdbServerPath);
                    BlockUntilStarted = false;
                }
                catch (ProcessIdNotFoundException)
                {
                    // A bare throw rethrows the original ProcessIdNotFoundException with its stack
                    // trace.
                    if (DateTime.Now > giveUp)
                        throw;
                    BlockUntilStarted = true;
                    Thread.Sleep(1);
                }
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread. An exception from runGdbServerConnection, for example from
        /// the constructor or pullDataFromDevice, goes to the handler with a null connection.
        /// </summary>
        private static void DoWorkStartGdbServerFunction(Object stateInfo)
        {
            var args = (DoWorkStartGdbServerArgs)stateInfo;
            GdbServerConnection resultConnection;
            try
            {
                resultConnection = runGdbServerConnection(args.Activity, args.ApkPath, args.WorkingDirectory, args.Port, args.WriteSampleGdbInit, args.DelayDebugConnection);
            }
            catch (Exception e)
            {
                args.Handler.Invoke(null, e);
                return;
            }

            args.Handler.Invoke(resultConnection, null);
        }

        /// <summary>
        /// The arguments are stored by name, so DoWorkStartGdbServerFunction reconciles the
        /// different order of workingDirectory and apkPath here and in runGdbServerConnection.
        /// </summary>
        public static void runGdbServerConnectionAsync(
            InstalledAndroidActivity activity, 
            string workingDirectory,
            string apkPath,
            UInt16 port,
            bool writeSampleGdbInit,
            GdbServerStartedHandler handler,
            bool delayDebugConnection
            )
        {
            var args = new DoWorkStartGdbServerArgs
            {
                Activity = activity,
                WorkingDirectory = workingDirectory,
                ApkPath = apkPath,
                Port = port,
                WriteSampleGdbInit = writeSampleGdbInit,
                DelayDebugConnection = delayDebugConnection,
                Handler = handler
            };

            System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(DoWorkStartGdbServerFunction), args);
        }

        /// <summary>
        /// Synchronous form. Constructor exceptions and failures in the later steps, apart from the
        /// attach, propagate to the caller; prerequisite and attach failures return null.
        /// </summary>
        public static GdbServerConnection runGdbServerConnection(
            InstalledAndroidActivity activity,
            string apkPath,
            string workingDirectory,
            UInt16 port,
            bool writeSampleGdbInit,
            bool delayDebugConnection)
        {
            var connection = new GdbServerConnection(activity, workingDirectory, port);
            try
            {
                // Any exception here is swallowed and reported only as null. The connection is
                // dropped without Dispose, and it holds no process yet because _GdbServer is
                // unset.
                connection.checkPrerequisites();
            }
            catch
            {
                return null;
            }

            // Example: C:/out/app.apk becomes C:/out/app.so, and Replace changes every ".apk" in
            // the path. When that file exists it is copied into TempDirectory as lib<LibName>.so,
            // overwriting any earlier copy; LibName "game" gives libgame.so.
            string libPath = apkPath.Replace(".apk",".so");
            if (System.IO.File.Exists(libPath))
            {
                string destPath = System.IO.Path.Combine(connection.TempDirectory, String.Format("lib{0}.so", activity.LibName));
                System.IO.File.Copy(libPath, destPath, true);
            }
            if (writeSampleGdbInit) connection.writeSampleGdbInitFile();

            // Killing any old gdbserver and app first means the attach's pid lookup by package
            // name and its poll for gdbserver find the instances started below, not leftovers.
            connection.killAlreadyRunningGdbServer();
            connection.killAlreadyRunningApplication();

            connection.pullDataFromDevice();

            // Blocks until the app's process appears or the StartActivity poll limit runs out.
            connection.startActivity();

            // The message box blocks this thread until the user presses OK; after an async start
            // that is the pool thread. This leaves time to act before gdbserver attaches.
            if (delayDebugConnection)
                System.Windows.Forms.MessageBox.Show("Press OK when ready to connect the debugger");

            try
            {
                connection.attachDebuggerToApplication(true, port);
            }
            catch
            {
                // Ends the gdbserver console process that the attach may have started.
                connection.Dispose();
                return null;
            }

            return connection;

        }
    }
}
