/*
 * Exercises the debug pieces in order: gdbserver setup on the device, the gdb client on the host,
 * and jdb attaching over a forwarded JDWP port. xUnit creates a new instance for each test, so
 * each test gets its own TestDevice with a single device "emu1", and Dispose tears it down
 * afterwards. The tests lay out a build, install it through TestDevice.Install, and then check
 * what the device side recorded under t.State, such as the "forward" and "debug-app" files, along
 * with the processes reported by t.Running. Process output is gathered through Lines so that tests
 * can wait for a particular line or for the end of output.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using ApkLauncher.External;
using Xunit;

namespace ApkLauncher.Tests
{
    /// <summary>
    /// The debug session, joined as Connect joins it, on the stand-in device and NDK.
    /// </summary>
    public class DebugTests : IDisposable
    {
        private readonly TestDevice t = new TestDevice();

        public DebugTests()
        {
            t.AddDevice("emu1");
        }

        public void Dispose() => t.Dispose();

        /// <summary>
        /// Installs the build in workDir on the one connected device and starts gdbserver on port
        /// 55555, the port the assertions expect in both the forward list and the gdb init file.
        /// </summary>
        private GdbServerConnection StartGdbServer(string workDir)
        {
            return GdbServerConnection.runGdbServerConnection(TestDevice.Install(AndroidDevice.GetConnectedDevices().Single(), workDir), TestDevice.ApkOf(workDir), workDir, 55555, true, false);
        }

        /// <summary>Collects a process's output lines; Ended is set once its output closes.</summary>
        private sealed class Lines
        {
            public readonly BlockingCollection<string> All = new BlockingCollection<string>();
            public readonly ManualResetEventSlim Ended = new ManualResetEventSlim();

            /// <summary>
            /// A null Data marks the end of the redirected stream, so it sets Ended rather than
            /// being queued.
            /// </summary>
            public void Handler(object sender, DataReceivedEventArgs e)
            {
                if (e.Data == null) Ended.Set(); else All.Add(e.Data);
            }

            /// <summary>
            /// Each TryTake waits up to 30000 ms for the next line, and the first matching line is
            /// returned. Lines taken before the match are removed from All, so a later WaitFor will
            /// not see them. If no line arrives within a wait, the exception lists every line that
            /// was consumed.
            /// </summary>
            public string WaitFor(Func<string, bool> match)
            {
                var seen = new System.Collections.Generic.List<string>();
                string line;
                while (All.TryTake(out line, 30000))
                {
                    seen.Add(line);
                    if (match(line)) return line;
                }
                throw new Xunit.Sdk.XunitException("no such line in: " + string.Join("\n", seen));
            }
        }

        [Fact]
        public void RunGdbServerConnection_PreparesTheFolderStartsTheAppAndAttachesGdbServer()
        {
            string workDir = t.LayOutBuild("game", true);
            string temp = Path.Combine(workDir, "AndroidTemp", "x86", "debugtmp");

            GdbServerConnection server = StartGdbServer(workDir);

            Assert.NotNull(server);
            // gdbserver's port must be forwarded to the same port number on the host.
            Assert.Contains("tcp:55555 tcp:55555", File.ReadAllLines(Path.Combine(t.State, "emu1", "forward")));
            // The init file must hold exactly these three lines in this order. The solib search
            // path joins workDir to the relative debugtmp folder with a forward slash and ends
            // with a slash, followed by loading app_process from that folder and connecting to
            // port 55555.
            Assert.Equal(new[] { $"set solib-search-path {workDir}/{Path.Combine("AndroidTemp", "x86", "debugtmp")}/", $"file \"{temp}/app_process\"", "target remote :55555" },
                File.ReadAllLines(server.getGdbInitPath()));
            // The app's own library must carry the exact text "host library", whereas the three
            // system files below are only required to be non-empty.
            Assert.Equal("host library", File.ReadAllText(Path.Combine(temp, "libdemo.so")));
            Assert.All(new[] { "libc.so", "linker", "app_process" }, f => Assert.True(new FileInfo(Path.Combine(temp, f)).Length > 0, f));
            // Exactly one app process and exactly one gdbserver process must be running
            // afterwards.
            Assert.Single(t.Running("emu1", TestDevice.Package));
            Assert.Single(t.Running("emu1", "lib/gdbserver"));
        }

        [Fact]
        public void RunGdbServerConnection_FailsWithoutBinFolderOrGdbServer()
        {
            string noBin = t.LayOutBuild("nobin", true, withBinFolder: false);
            // A layout without a bin folder is an error and throws, whereas the "nogdbserver"
            // layout below yields null and starts nothing.
            Assert.Throws<InvalidOperationException>(() => StartGdbServer(noBin));

            Assert.Null(StartGdbServer(t.LayOutBuild("nogdbserver", false)));
            Assert.Empty(t.Running("emu1", "lib/gdbserver"));

            // gdbserver ends at once when its port is taken; the wait for it gives up.
            var taken = new TcpListener(IPAddress.Any, 55555);
            // Holds port 55555 open so that gdbserver cannot bind it.
            taken.Start();
            try
            {
                var attach = Task.Run(() => StartGdbServer(t.LayOutBuild("taken", true)));
                // Only the return of the call within 60 seconds is checked, not its result.
                Assert.True(attach.Wait(60000), "the wait for gdbserver did not end");
            }
            finally
            {
                // Frees the port so later tests can use 55555 again.
                taken.Stop();
            }
        }

        [Fact]
        public void GdbClient_RunsGdbInitReachesGdbServerAndAnswersCommands()
        {
            GdbServerConnection server = StartGdbServer(t.LayOutBuild("game", true));
            var output = new Lines();
            var error = new Lines();

            string emptyNdk = Path.Combine(t.Root, "ndk");
            Directory.CreateDirectory(emptyNdk);
            Environment.SetEnvironmentVariable("ANDROID_NDK_ROOT", emptyNdk);
            // With ANDROID_NDK_ROOT pointing at an empty folder, the client cannot find its
            // toolchain and throws.
            var missing = Assert.ThrowsAny<Exception>(() => GdbClientConnection.runGdbClientConnection(server, string.Format("-x \"{0}\"", server.getGdbInitPath()), output.Handler, error.Handler));
            Assert.Equal("GdbClientConfigurationException", missing.GetType().Name);
            // The message names the missing folder, toolchains/x86-4.6/prebuilt under the NDK
            // root, which shows that the path is built from the x86 ABI.
            Assert.Contains(Path.Combine(emptyNdk, "toolchains", "x86-4.6", "prebuilt"), missing.Message);
            Environment.SetEnvironmentVariable("ANDROID_NDK_ROOT", Path.Combine(TestDevice.Stubs, "android-ndk"));

            GdbClientConnection client = GdbClientConnection.runGdbClientConnection(server, string.Format("-x \"{0}\"", server.getGdbInitPath()), output.Handler, error.Handler);
            try
            {
                client.GetBacktrace();
                // gdb numbers backtrace frames from "#0", so this line shows that gdb reached
                // gdbserver and answered the command.
                output.WaitFor(line => line.Contains("#0 "));
            }
            finally
            {
                client.Dispose();
            }
            // Disposing the client must end gdb, which closes its output within 30 seconds.
            Assert.True(output.Ended.Wait(30000), "gdb did not end");
        }

        [Fact]
        public void JdbConnection_SetsTheDebugAppForwardsJdwpAndStartsJdb()
        {
            InstalledAndroidActivity installed = TestDevice.Install(AndroidDevice.GetConnectedDevices().Single(), t.LayOutBuild("game", false));
            // Port 0 asks the system for a free loopback port, and the test then plays the
            // debuggee end of the JDWP connection on it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            ushort port = (ushort)((IPEndPoint)listener.LocalEndpoint).Port;
            var jdb = new JdbConnection(installed, t.Root, Path.Combine(t.Root, "src"), port);

            jdb.SetupForJdb();
            // SetupForJdb must mark the package as the debug app on the device.
            Assert.Equal(TestDevice.Package, File.ReadAllText(Path.Combine(t.State, "emu1", "debug-app")).Trim());

            installed.StartActivity(true);
            var output = new Lines();
            jdb.ConnectJdb(output.Handler, output.Handler);

            int app = t.Running("emu1", TestDevice.Package).Single();
            // The chosen host port must be forwarded to the JDWP endpoint of the single running
            // app process.
            Assert.Contains($"tcp:{port} jdwp:{app}", File.ReadAllLines(Path.Combine(t.State, "emu1", "forward")));
            // Poll takes microseconds, so this waits up to 30 seconds for jdb's incoming
            // connection.
            Assert.True(listener.Server.Poll(30000000, SelectMode.SelectRead), "jdb did not connect to the forwarded port");
            using (TcpClient connection = listener.AcceptTcpClient())
            {
                var handshake = new byte[14];
                int read = 0;
                // Read may return fewer bytes than asked for, so the loop keeps reading until all
                // 14 handshake bytes have arrived.
                while (read < handshake.Length)
                    read += connection.GetStream().Read(handshake, read, handshake.Length - read);
                Assert.Equal("JDWP-Handshake", System.Text.Encoding.ASCII.GetString(handshake));
            }
            listener.Stop();

            // Once the connection is closed, jdb must print a line mentioning the handshake and
            // then end.
            output.WaitFor(line => line.Contains("handshake"));
            Assert.True(output.Ended.Wait(30000), "jdb did not end");
        }
    }
}
