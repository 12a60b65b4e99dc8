/*
 * Represents one launchable activity of an installed package on a device and wraps the adb calls
 * that debugging needs. These cover starting it, finding and killing its process or a running
 * gdbserver, setting the debug app, checking the package for gdbserver, and attaching gdbserver to
 * its pid. Instances are created only through InternalCreateInstalledActivity, which first asks
 * the device for the package's data directory. Equality extends the package's device-and-name
 * equality with the activity name.
 */
using System;
using System.Threading;

namespace ApkLauncher.External
{
    using Internal;

    public sealed class InstalledAndroidActivity : InstalledAndroidPackage
    {
        private readonly string ActivityName;
        /// <summary>
        /// GdbServerConnection uses this name for the copied library, as lib&lt;LibName&gt;.so.
        /// </summary>
        public readonly string LibName;

        private InstalledAndroidActivity(AndroidDevice mobileDevice, 
            string packageName, string activityName,string libName, string dataDirectory, string arch)
            : base(mobileDevice, packageName, dataDirectory,arch)
        {
            this.ActivityName = activityName;
            this.LibName = libName;
        }

        #region Internal Statics
        /// <summary>
        /// Makes an adb round trip for the data directory before construction, so creating an
        /// instance needs a reachable device.
        /// </summary>
        internal static InstalledAndroidActivity InternalCreateInstalledActivity(AndroidDevice mobileDevice,
            string package, string activity,string libName, string arch)
        {
            string directory = AdbFacade.AdbGetDataDirectory(mobileDevice, package);

            return new InstalledAndroidActivity(mobileDevice, package, activity,libName, directory,arch);
        }
        #endregion

        /// <summary>
        /// Looks up the app's pid by package name, so the app must already be running; otherwise
        /// the lookup's ProcessIdNotFoundException propagates. GdbServerConnection keeps the
        /// returned console process as its gdbserver and disposes it.
        /// </summary>
        internal ConsoleProcessInfo AttachDebuggerToActivity(int Port)
        {
            int processId = AdbFacade.AdbRetrieveProcessId(MobileDevice, this.PackageName);
            return AdbFacade.AdbAttachDebuggerToApplication(this.MobileDevice, this.PackageName, processId, Port);
        }

        internal void clearDebugApp()
        {
            AdbFacade.AdbClearDebugApplication(this.MobileDevice);
        }

        internal void setDebugApp()
        {
            try
            {
                AdbFacade.AdbSetDebugApplication(this.MobileDevice, this.PackageName);
            }
            catch (ProcessIdNotFoundException)
            {
                // it may not be bad to set the app not started yet 
            }
        }

        internal void TryKillActivity()
        {
            try
            {
                int processId = AdbFacade.AdbRetrieveProcessId(this.MobileDevice, this.PackageName);
                AdbFacade.AdbKillApplication(this.MobileDevice, this.PackageName, processId);
            }
            catch (ProcessIdNotFoundException)
            {
                // No id found is fine
            }
        }

        internal void TryKillAssociatedGdb()
        {
            try
            {
                // Looks up the process named by DebuggerConstants.GdbServerPath and kills it by
                // that pid; when none is running, nothing happens.
                int processId = AdbFacade.AdbRetrieveProcessId(this.MobileDevice, DebuggerConstants.GdbServerPath);
                AdbFacade.AdbKillApplication(this.MobileDevice, this.PackageName, processId);
            }
            catch (ProcessIdNotFoundException)
            {
                // No id found is fine
            }
        }

        internal void CheckIfGdbServerInPackage()
        {
            // throws exception
            AdbFacade.AdbCheckIfApplicationGdbServerPresent(this.MobileDevice, this.DataDirectory, DebuggerConstants.GdbServerPath);
        }

        public void StartActivity(bool BlockUntilStarted)
        {
            AdbFacade.AdbStartApplicationOnTheDevice(this.MobileDevice, this.PackageName, this.ActivityName);

            // Unlike attachDebuggerToApplication, hitting this limit ends the wait silently,
            // without an exception. waited counts failed polls, each followed by a 1 ms sleep, so
            // the loop stops at the first failed poll after 10001 sleeps; the real wait also
            // includes every adb round trip.
            int timeout = 10000;
            int waited = 0;
            // wait until the process is ready (is there any way to know without polling?)
            while (BlockUntilStarted)
            {
                try
                {
                    AdbFacade.AdbRetrieveProcessId(MobileDevice, this.PackageName);
                    BlockUntilStarted = false;
                }
                catch (ProcessIdNotFoundException)
                {
                    if (waited > timeout)
                    {
                        BlockUntilStarted = false;
                    }
                    else
                    {
                        BlockUntilStarted = true;
                        Thread.Sleep(1);
                        waited ++;
                    }
                }
            } 
        }

        public override string ToString()
        {
                return String.Format("InstalledActivity: {0} Intent: {1}/{2}", this.MobileDevice, this.PackageName, this.ActivityName);
        }

        public override int GetHashCode()
        {
            // Equal activities share package, device and activity name, so their hashes match as
            // long as the device's hash agrees with its Equals.
            return this.PackageName.GetHashCode() ^ 
                this.MobileDevice.GetHashCode() ^ 
                this.ActivityName.GetHashCode();
        }

        public override bool Equals(Object obj)
        {
            var otherObject = obj as InstalledAndroidActivity;
            if (otherObject != null)
            {
                // base.Equals compares device and package; the activity name is then compared with
                // exact, case-sensitive string equality.
                if (base.Equals(otherObject) && otherObject.ActivityName.Equals(this.ActivityName))
                    return true;
            }

            return false;
        }
    }
}
