/*
 * Identifies an installed package on a specific device, together with its data directory and
 * architecture, and can uninstall it on a thread-pool thread. The constructor is protected, so
 * instances come from subclasses such as InstalledAndroidActivity.
 */
using System;
using System.Threading;

namespace ApkLauncher.External
{
    using Internal;

    /// <summary>
    /// Two packages are equal when they have the same device and name. DataDirectory is left out of
    /// Equals and GetHashCode.
    /// </summary>
    public class InstalledAndroidPackage
    {
        /// <summary>
        /// Called after an uninstall attempt with the package, plus either null on success or the
        /// exception that the uninstall raised.
        /// </summary>
        public delegate void AndroidPackagesUninstallFinishedHandler(InstalledAndroidPackage package, Exception CauseWhyFailed);

        private struct DoWorkUninstallPackageArgs 
        {
            internal InstalledAndroidPackage.AndroidPackagesUninstallFinishedHandler Handler;
            internal InstalledAndroidPackage Package;
        }

        /// <summary>
        /// Internal so that GdbServerConnection and JdbConnection can read an activity's device.
        /// </summary>
        internal readonly AndroidDevice MobileDevice;
        protected readonly string PackageName;
        protected readonly string DataDirectory;
        public readonly string Arch;

        /// <summary>
        /// On success the handler is invoked outside the try, so exceptions thrown by the handler
        /// itself are not reported as uninstall failures.
        /// </summary>
        private static void DoWorkUninstallPackageFunction(Object stateInfo)
        {
            var args = (DoWorkUninstallPackageArgs)stateInfo;
            
            try
            {
                AdbFacade.AdbUninstallPackage(args.Package.MobileDevice, args.Package.PackageName);
            }
            catch (Exception e)
            {
                args.Handler.Invoke(args.Package, e);
                return;
            }

            args.Handler.Invoke(args.Package, null);
        }

        protected InstalledAndroidPackage(AndroidDevice mobileDevice, string name, string dataDirectory, string arch)
        {
            this.PackageName = name;
            this.MobileDevice = mobileDevice;
            this.DataDirectory = dataDirectory;
            this.Arch = arch;
        }

        public string getPackageName
        {
            get { return this.PackageName; }
        }

        public override string ToString()
        {
                return String.Format("Device: {0} Name: {1}",this.MobileDevice,this.PackageName);
        }

        public override int GetHashCode()
        {
            // This throws when PackageName or MobileDevice is null, even though Equals allows a
            // null device.
            return this.PackageName.GetHashCode() ^ 
                this.MobileDevice.GetHashCode();
        }

        public override bool Equals(Object obj)
        {
            var otherObject = obj as InstalledAndroidPackage;
            if (otherObject != null)
            {
              bool sameDevice;
              // Two null devices count as the same device, while a null on only one side makes the
              // packages unequal.
              if (otherObject.MobileDevice != null && this.MobileDevice != null)
                  sameDevice = otherObject.MobileDevice.Equals(this.MobileDevice);
              else
                  sameDevice = this.MobileDevice == otherObject.MobileDevice;

              if (sameDevice && otherObject.PackageName.Equals(this.PackageName))
                  return true;
            }

            return false;
        }

        /// <summary>
        /// Returns immediately; the handler receives this package on a pool thread once the
        /// uninstall finishes.
        /// </summary>
        public void UnInstallPackageAsync(AndroidPackagesUninstallFinishedHandler handler)
        {
            var args = new DoWorkUninstallPackageArgs{ Package = this, Handler = handler };

            System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(DoWorkUninstallPackageFunction), args);
        }
    }
}
