/*
 * Covers device listing, package identity, the aapt helpers, install, start and uninstall through
 * the public API on the test adb. Each test gets a fresh TestDevice, which is disposed afterwards.
 * The async calls are turned into blocking ones through TestDevice.Await, so each test reads a
 * callback's devices or error as a plain return value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ApkLauncher.External;
using ApkLauncher.Internal;
using Xunit;

namespace ApkLauncher.Tests
{
    /// <summary>
    /// Device listing, install, start and uninstall through the public API, the way Connect calls
    /// them, on the stand-in adb.
    /// </summary>
    public class DeviceTests : IDisposable
    {
        private readonly TestDevice t = new TestDevice();

        public void Dispose() => t.Dispose();

        private static List<AndroidDevice> ConnectedDevices()
        {
            var result = ListDevices();
            Assert.Null(result.Item2);
            return result.Item1;
        }

        /// <summary>
        /// Packs the callback's two arguments into a tuple so that callers can assert on the list
        /// and the error separately.
        /// </summary>
        private static Tuple<List<AndroidDevice>, Exception> ListDevices()
        {
            return TestDevice.Await<Tuple<List<AndroidDevice>, Exception>>(done =>
                AndroidDevice.GetConnectedDevicesAsync((devices, error) => done(Tuple.Create(devices, error))));
        }

        private sealed class Package : InstalledAndroidPackage
        {
            /// <summary>
            /// The package is fixed to the test package and the x86 ABI, leaving only the device
            /// and the data directory to vary.
            /// </summary>
            public Package(AndroidDevice device, string dataDirectory) : base(device, TestDevice.Package, dataDirectory, "x86") { }
        }

        [Fact]
        public void GetConnectedDevices_GivesEachDeviceWithBrandAndModel()
        {
            // With no devices added, the listing is empty rather than an error.
            Assert.Empty(ConnectedDevices());

            t.AddDevice("emu1", "Acme", "One");
            t.AddDevice("emu2", "Bolt", "Two");

            // Results are sorted before comparing, so the order in which devices are listed is not
            // part of the check.
            Assert.Equal(new[] { "Device - Acme One (emu1)", "Device - Bolt Two (emu2)" },
                ConnectedDevices().Select(d => d.ToString()).OrderBy(s => s));

            // Without adb the handler gets the failure, not an empty list.
            Environment.SetEnvironmentVariable("ANDROID_SDK_ROOT", t.Root);
            var failed = ListDevices();
            Assert.Null(failed.Item1);
            Assert.IsType<InvalidOperationException>(failed.Item2);
        }

        [Fact]
        public void InstalledPackages_OfOneNameOnOneDevice_AreOneKey()
        {
            t.AddDevice("emu1");
            AndroidDevice device = ConnectedDevices().Single();
            var first = new Package(device, "/data/data/" + TestDevice.Package);
            var second = new Package(device, "/data/user/0/" + TestDevice.Package);

            // The two packages differ only in data directory, yet they compare equal and collapse
            // to one set entry, so identity rests on device and package name.
            Assert.Equal(first, second);
            Assert.Single(new HashSet<InstalledAndroidPackage> { first, second });
        }

        [Fact]
        public void AaptGetApkArch_GivesTheOnlyAbiOrFat()
        {
            Assert.Equal("x86", AaptFacade.AaptGetApkArch(TestDevice.BuildApk(Path.Combine(t.Root, "one"), false, "x86")));
            Assert.Equal("fat", AaptFacade.AaptGetApkArch(TestDevice.BuildApk(Path.Combine(t.Root, "two"), false, "armeabi-v7a", "x86")));
        }

        [Fact]
        public void AaptDumpXmlTree_RunsTheSdksAaptAndGivesTheWholeDump()
        {
            // The dump prints the label twice, more than a pipe holds.
            string label = new string('x', 70000);
            string dir = Path.Combine(t.Root, "big");
            TestDevice.WriteManifest(Path.Combine(dir, "AndroidManifest.xml"), label: label);
            string apk = TestDevice.BuildApk(dir, false, "x86");

            // aapt is in the SDK, not on the search path.
            string path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", TestDevice.Stubs);
            try
            {
                // Reading runs on a task with a 30-second limit, so a stalled pipe fails the test
                // instead of hanging it.
                var dump = Task.Run(() => new StreamReader(AaptFacade.AaptDumpXmlTree(apk, "AndroidManifest.xml")).ReadToEnd());
                Assert.True(dump.Wait(30000), "the dump did not end");
                Assert.Contains("A: package=\"" + TestDevice.Package + "\"", dump.Result);
                Assert.Contains(label + "\" (Raw: \"" + label + "\")", dump.Result);
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }

        [Fact]
        public void InstallPackage_InstallsOnlyWhenTheApkIsNewerThanTheInstalledOne()
        {
            string installedTime = Path.Combine(t.AddDevice("emu1"), "packages", TestDevice.Package, "installed");
            string workDir = t.LayOutBuild("game", false);
            // The apk is dated a minute back so that it is older than the device's first install
            // record.
            File.SetLastWriteTime(TestDevice.ApkOf(workDir), DateTime.Now.AddMinutes(-1));
            AndroidDevice device = ConnectedDevices().Single();

            InstalledAndroidActivity installed = TestDevice.Install(device, workDir);
            Assert.Equal("InstalledActivity: Device - Acme One (emu1) Intent: com.example.demo/android.app.NativeActivity", installed.ToString());
            string firstInstall = File.ReadAllText(installedTime);

            // The sleep puts more than a second between the installs, so a reinstall would write a
            // different time.
            Thread.Sleep(1100);
            Assert.NotNull(TestDevice.Install(device, workDir));
            // Installing the same unchanged apk again leaves the recorded install time untouched.
            Assert.Equal(firstInstall, File.ReadAllText(installedTime));

            // Rebuilding writes a fresh apk that is newer than the install, so the next call must
            // install again.
            TestDevice.BuildApk(Path.Combine(workDir, "build"), false, "x86");
            Assert.NotNull(TestDevice.Install(device, workDir));
            Assert.NotEqual(firstInstall, File.ReadAllText(installedTime));

            // A device unplugged since it was listed: the handler gets the failure.
            Directory.Delete(Path.Combine(t.State, "emu1"), true);
            var failed = TestDevice.TryInstall(device, workDir);
            Assert.Null(failed.Item1);
            // IsAssignableFrom accepts InvalidOperationException or any type derived from it.
            Assert.IsAssignableFrom<InvalidOperationException>(failed.Item2);
        }

        [Fact]
        public void InstallPackage_ReinstallsAPackageGoneFromTheDevice()
        {
            // From Android 7 (SDK 24) on, run-as names an unknown package in other words.
            string deviceDir = t.AddDevice("emu1");
            File.AppendAllText(Path.Combine(deviceDir, "build.prop"), "ro.build.version.sdk=24\n");
            string workDir = t.LayOutBuild("game", false);
            AndroidDevice device = ConnectedDevices().Single();

            InstalledAndroidActivity installed = TestDevice.Install(device, workDir);
            // A null error means the uninstall succeeded.
            Assert.Null(TestDevice.Await<Exception>(done => installed.UnInstallPackageAsync((package, error) => done(error))));

            TestDevice.Install(device, workDir);
            // The second install must notice that the package is gone and put base.apk back.
            Assert.True(File.Exists(Path.Combine(deviceDir, "packages", TestDevice.Package, "base.apk")));
        }

        [Fact]
        public void StartActivity_RunsTheAppAndUnInstallPackage_RemovesIt()
        {
            string packageDir = Path.Combine(t.AddDevice("emu1"), "packages", TestDevice.Package);
            InstalledAndroidActivity installed = TestDevice.Install(ConnectedDevices().Single(), t.LayOutBuild("game", false));

            installed.StartActivity(true);
            Assert.Single(t.Running("emu1", TestDevice.Package));
            // The process count from adb must agree with the single running app process.
            Assert.Equal(1, AdbFacade.AdbRetrieveNumProcesses(installed.MobileDevice, TestDevice.Package));

            Func<Exception> uninstall = () => TestDevice.Await<Exception>(done => installed.UnInstallPackageAsync((package, error) => done(error)));
            Assert.Null(uninstall());
            Assert.False(Directory.Exists(packageDir));

            // Uninstalling a package that is no longer installed reports InvalidOperationException
            // through the callback.
            Assert.IsType<InvalidOperationException>(uninstall());
        }
    }
}
