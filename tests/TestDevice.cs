/*
 * Gives each test its own temporary root, with a devices folder where every subfolder named by
 * serial holds a build.prop and a ps folder of pid files, and points process-wide environment
 * variables at that folder and at the stubs tree. Tests lay out builds and APKs with aapt under
 * the root, install them through AndroidActivity and block on the add-in's callbacks with Await.
 * Because environment variables are shared by the whole process, the assembly attribute below
 * turns off parallel tests. Dispose kills every listed process that still runs and then deletes
 * the root.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ApkLauncher.External;
using ApkLauncher.Internal;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ApkLauncher.Tests
{
    /// <summary>
    /// One test's own folder of stand-in devices (stubs/android-sdk/platform-tools/adb), with the
    /// environment pointing the add-in at stubs/. Dispose ends the apps and gdbservers the devices
    /// still run.
    /// </summary>
    public sealed class TestDevice : IDisposable
    {
        /// <summary>
        /// WriteManifest uses these values, and BuildApk uses LibName, so each library entry is
        /// named libdemo.so.
        /// </summary>
        public const string Package = "com.example.demo";
        public const string Activity = "android.app.NativeActivity";
        public const string LibName = "demo";

        /// <summary>
        /// Walks up from the base directory to the first ancestor that has a stubs folder. If there
        /// is none, dir becomes null and the static initializer throws.
        /// </summary>
        public static readonly string Stubs = FindStubs();
        // Holds a space, as folders such as "Visual Studio 2013\Projects" do.
        public readonly string Root = Path.Combine(Path.GetTempPath(), "apklauncher " + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Root/devices, the folder that AddDevice fills and Dispose scans.
        /// </summary>
        public readonly string State;

        public TestDevice()
        {
            State = Path.Combine(Root, "devices");
            Directory.CreateDirectory(State);
            // Points ADB_STUB_DIR at the same folder that AddDevice writes to.
            Environment.SetEnvironmentVariable("ADB_STUB_DIR", State);
            // ADTROOT and NDKROOT are cleared, so only the two ..._ROOT variables set below name
            // SDK and NDK folders.
            Environment.SetEnvironmentVariable("ADTROOT", null);
            Environment.SetEnvironmentVariable("NDKROOT", null);
            Environment.SetEnvironmentVariable("ANDROID_SDK_ROOT", Path.Combine(Stubs, "android-sdk"));
            Environment.SetEnvironmentVariable("ANDROID_NDK_ROOT", Path.Combine(Stubs, "android-ndk"));
            string path = Environment.GetEnvironmentVariable("PATH");
            // The separator is ':', as on Unix. The prefix check stops a later TestDevice in the
            // same process from prepending again, so "/usr/bin" becomes "<stubs>:/usr/bin" once
            // and no more.
            if (!path.StartsWith(Stubs + ":"))
                Environment.SetEnvironmentVariable("PATH", Stubs + ":" + path);
        }

        private static string FindStubs()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!Directory.Exists(Path.Combine(dir.FullName, "stubs")))
                dir = dir.Parent;
            return Path.Combine(dir.FullName, "stubs");
        }

        /// <summary>Connects a device; returns its folder in the stand-in's state.</summary>
        public string AddDevice(string serial, string brand = "Acme", string model = "One")
        {
            string dir = Path.Combine(State, serial);
            Directory.CreateDirectory(dir);
            // With the defaults, AddDevice("emu1") writes ro.build.id=TEST, ro.product.brand=Acme
            // and ro.product.model=One.
            File.WriteAllText(Path.Combine(dir, "build.prop"),
                $"ro.build.id=TEST\nro.product.brand={brand}\nro.product.model={model}\n");
            return dir;
        }

        public static void WriteManifest(string path, string package = Package, string label = "Demo")
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // This declares a NativeActivity whose lib_name meta-data is "demo", with hasCode
            // false, and a second activity that has no meta-data.
            File.WriteAllText(path,
$@"<?xml version=""1.0"" encoding=""utf-8""?>
<manifest xmlns:android=""http://schemas.android.com/apk/res/android"" package=""{package}"">
  <uses-sdk android:minSdkVersion=""9"" />
  <application android:label=""{label}"" android:hasCode=""false"">
    <activity android:name=""{Activity}"">
      <meta-data android:name=""android.app.lib_name"" android:value=""{LibName}"" />
    </activity>
    <activity android:name=""com.example.demo.Second"" />
  </application>
</manifest>
");
        }

        /// <summary>
        /// Builds dir/app.apk with Debian's aapt from dir/AndroidManifest.xml, written first unless
        /// it is there: a native library for each ABI and, if asked, lib/&lt;abi&gt;/gdbserver.
        /// </summary>
        public static string BuildApk(string dir, bool withGdbServer, params string[] abis)
        {
            if (!File.Exists(Path.Combine(dir, "AndroidManifest.xml")))
                WriteManifest(Path.Combine(dir, "AndroidManifest.xml"));
            // -f overwrites any earlier app.apk. The framework resources are read from a fixed
            // system path.
            Run(dir, "aapt", "package -f -M AndroidManifest.xml -I /usr/share/android-framework-res/framework-res.apk -F app.apk");
            // For abis {"x86"} with gdbserver, the entries are lib/x86/libdemo.so and
            // lib/x86/gdbserver. Each file's text is its own entry path.
            var entries = abis.Select(abi => $"lib/{abi}/lib{LibName}.so").ToList();
            if (withGdbServer)
                entries.AddRange(abis.Select(abi => $"lib/{abi}/gdbserver"));
            foreach (var entry in entries)
            {
                Directory.CreateDirectory(Path.Combine(dir, Path.GetDirectoryName(entry)));
                File.WriteAllText(Path.Combine(dir, entry), entry);
            }
            // The paths are relative to dir, which is the working directory, so aapt stores them
            // in the APK under exactly those names.
            Run(dir, "aapt", "add app.apk " + string.Join(" ", entries));
            return Path.Combine(dir, "app.apk");
        }

        /// <summary>
        /// A working folder as the build leaves it: AndroidTemp/x86 with the manifest and
        /// bin/lib/x86, and the apk beside &lt;apk name&gt;.so.
        /// </summary>
        public string LayOutBuild(string name, bool withGdbServer, bool withBinFolder = true)
        {
            string workDir = Path.Combine(Root, name);
            // The manifest goes under AndroidTemp/x86, but the APK is built in build/, where
            // BuildApk writes its own default manifest.
            WriteManifest(Path.Combine(workDir, "AndroidTemp", "x86", "AndroidManifest.xml"));
            if (withBinFolder)
                Directory.CreateDirectory(Path.Combine(workDir, "AndroidTemp", "x86", "bin", "lib", "x86"));
            string apk = BuildApk(Path.Combine(workDir, "build"), withGdbServer, "x86");
            // build/app.apk becomes build/app.so.
            File.WriteAllText(Path.ChangeExtension(apk, ".so"), "host library");
            return workDir;
        }

        public static string ApkOf(string workDir) => Path.Combine(workDir, "build", "app.apk");

        /// <summary>Host pids of the processes a device lists under that name.</summary>
        public int[] Running(string serial, string name)
        {
            // Each file in ps is named by a pid and holds a process name. Only pids that are alive
            // and whose trimmed text equals name are kept.
            return Listed(Path.Combine(State, serial)).Where(pid => File.ReadAllText(Path.Combine(State, serial, "ps", pid.ToString())).Trim() == name).ToArray();
        }

        // The pids a device lists whose host processes still run.
        private static int[] Listed(string device)
        {
            string ps = Path.Combine(device, "ps");
            if (!Directory.Exists(ps))
                return new int[0];
            // int.Parse throws if a file name in ps is not a number.
            return Directory.GetFiles(ps).Select(f => int.Parse(Path.GetFileName(f))).Where(IsAlive).ToArray();
        }

        private static bool IsAlive(int pid)
        {
            string stat = "/proc/" + pid + "/stat";
            // The third space-separated field of /proc/<pid>/stat is the process state. A zombie
            // ("Z") counts as not running.
            return File.Exists(stat) && File.ReadAllText(stat).Split(' ')[2] != "Z";
        }

        /// <summary>Installs the build in workDir on the device the way Connect does.</summary>
        public static InstalledAndroidActivity Install(AndroidDevice device, string workDir)
        {
            var result = TryInstall(device, workDir);
            // The install handler must have been called with a null error.
            Assert.Null(result.Item2);
            return result.Item1;
        }

        /// <summary>As Install; gives what the install handler was called with.</summary>
        public static Tuple<InstalledAndroidActivity, Exception> TryInstall(AndroidDevice device, string workDir)
        {
            string apk = ApkOf(workDir);
            string arch = AaptFacade.AaptGetApkArch(apk);
            // The manifest path that HelpfulFunctions gives for the APK's arch is combined with
            // workDir.
            AndroidActivity activity = AndroidActivity.CreateActivityFromManifest(Path.Combine(workDir, HelpfulFunctions.GetApkManifestFile(arch)), arch);
            // The handler's two arguments become a tuple, so Await can return them as one result.
            return Await<Tuple<InstalledAndroidActivity, Exception>>(done =>
                activity.InstallPackageAsync(device, apk, workDir, (installed, error) => done(Tuple.Create(installed, error))));
        }

        /// <summary>Waits for the callback that an ...Async call of the add-in gives its handler.</summary>
        public static T Await<T>(Action<Action<T>> start)
        {
            var done = new TaskCompletionSource<T>();
            // SetResult throws if the handler is called a second time.
            start(done.SetResult);
            // Waits at most 60000 ms, that is 60 seconds, before the assert fails.
            Assert.True(done.Task.Wait(60000), "the handler was not called");
            return done.Task.Result;
        }

        public static void Run(string dir, string file, string args)
        {
            var info = new ProcessStartInfo(file, args)
            {
                WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
            };
            using (var p = Process.Start(info))
            {
                // Both streams are read to the end before WaitForExit, and the text goes into the
                // failure message.
                string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                p.WaitForExit();
                Assert.True(p.ExitCode == 0, file + " " + args + ": " + output);
            }
        }

        public void Dispose()
        {
            // Only pids whose host process is still alive are listed, across every device folder.
            foreach (int pid in Directory.GetDirectories(State).SelectMany(Listed))
            {
                // ArgumentException means the process ended between the listing and the kill.
                try { Process.GetProcessById(pid).Kill(); } catch (ArgumentException) { }
            }
            // Recursive delete: this removes the device state and every laid-out build.
            Directory.Delete(Root, true);
        }
    }
}
