using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using ApkLauncher.External;
using ApkLauncher.Internal;
using Xunit;

namespace ApkLauncher.Tests
{
    /// <summary>
    /// The device, install, start and uninstall jobs through the public API, the way Connect calls
    /// them, on the stand-in adb.
    /// </summary>
    public class DeviceJobTests : IDisposable
    {
        private readonly TestDevice t = new TestDevice();

        public void Dispose() => t.Dispose();

        private static List<AndroidDevice> ConnectedDevices()
        {
            var result = TestDevice.Await<Tuple<List<AndroidDevice>, Exception>>(done =>
                AndroidDevice.GetConnectedDevicesAsync((devices, error) => done(Tuple.Create(devices, error))));
            Assert.Null(result.Item2);
            return result.Item1;
        }

        [Fact]
        public void GetConnectedDevices_GivesEachDeviceWithBrandAndModel()
        {
            Assert.Empty(ConnectedDevices());

            t.AddDevice("emu1", "Acme", "One");
            t.AddDevice("emu2", "Bolt", "Two");

            Assert.Equal(new[] { "Device - Acme One (emu1)", "Device - Bolt Two (emu2)" },
                ConnectedDevices().Select(d => d.ToString()).OrderBy(s => s));
        }

        [Fact]
        public void AaptGetApkArch_GivesTheOnlyAbiOrFat()
        {
            Assert.Equal("x86", AaptFacade.AaptGetApkArch(TestDevice.BuildApk(Path.Combine(t.Root, "one"), false, "x86")));
            Assert.Equal("fat", AaptFacade.AaptGetApkArch(TestDevice.BuildApk(Path.Combine(t.Root, "two"), false, "armeabi-v7a", "x86")));
        }

        [Fact]
        public void InstallPackage_InstallsOnlyWhenTheApkIsNewerThanTheInstalledOne()
        {
            string installedTime = Path.Combine(t.AddDevice("emu1"), "packages", TestDevice.Package, "installed");
            string workDir = t.LayOutBuild("game", false);
            File.SetLastWriteTime(TestDevice.ApkOf(workDir), DateTime.Now.AddMinutes(-1));
            AndroidDevice device = ConnectedDevices().Single();

            InstalledAndroidActivity installed = TestDevice.Install(device, workDir);
            Assert.Equal("InstalledActivity: Device - Acme One (emu1) Intent: com.example.demo/android.app.NativeActivity", installed.ToString());
            string firstInstall = File.ReadAllText(installedTime);

            Thread.Sleep(1100);
            Assert.NotNull(TestDevice.Install(device, workDir));
            Assert.Equal(firstInstall, File.ReadAllText(installedTime));

            TestDevice.BuildApk(Path.Combine(workDir, "build"), false, "x86");
            Assert.NotNull(TestDevice.Install(device, workDir));
            Assert.NotEqual(firstInstall, File.ReadAllText(installedTime));
        }

        [Fact]
        public void StartActivity_RunsTheAppAndUnInstallPackage_RemovesIt()
        {
            string packageDir = Path.Combine(t.AddDevice("emu1"), "packages", TestDevice.Package);
            InstalledAndroidActivity installed = TestDevice.Install(ConnectedDevices().Single(), t.LayOutBuild("game", false));

            installed.StartActivity(true);
            Assert.Single(t.Running("emu1", TestDevice.Package));

            Func<Exception> uninstall = () => TestDevice.Await<Exception>(done => installed.UnInstallPackageAsync((package, error) => done(error)));
            Assert.Null(uninstall());
            Assert.False(Directory.Exists(packageDir));

            Assert.IsType<InvalidOperationException>(uninstall());
        }
    }
}
