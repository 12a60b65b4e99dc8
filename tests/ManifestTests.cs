/*
 * Writes the test manifest into a fresh temporary folder, reads an activity from it, and checks
 * the package, the activity, the library name and the ABI passed in. After the folder is deleted,
 * reading the same path must throw InvalidOperationException.
 */
using System;
using System.IO;
using ApkLauncher.External;
using Xunit;

namespace ApkLauncher.Tests
{
    public class ManifestTests
    {
        [Fact]
        public void CreateActivityFromManifest_ReadsPackageFirstActivityAndLibName()
        {
            // The "N" format gives 32 hex digits without hyphens, so each run uses its own folder.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "AndroidManifest.xml");
            TestDevice.WriteManifest(path);
            try
            {
                AndroidActivity activity = AndroidActivity.CreateActivityFromManifest(path, "x86");

                Assert.Equal("Intent: com.example.demo/android.app.NativeActivity", activity.ToString());
                Assert.Equal("demo", activity.LibName);
                Assert.Equal("x86", activity.Arch);
            }
            finally
            {
                Directory.Delete(Path.GetDirectoryName(path), true);
            }
            Assert.Throws<InvalidOperationException>(() => AndroidActivity.CreateActivityFromManifest(path, "x86"));
        }
    }
}
