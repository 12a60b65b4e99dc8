/*
 * Represents an adb-visible device by its serial number, with details filled in through AdbFacade
 * as each instance is built. GetConnectedDevices asks adb for the serial list and creates one
 * device per serial. GetConnectedDevicesAsync runs that on a thread-pool thread and passes either
 * the list or the caught exception to the handler. Equality and hashing use the serial alone.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;

namespace ApkLauncher.External
{
    public sealed class AndroidDevice
    {
        public delegate void AndroidDeviceListingHandler(List<AndroidDevice> devices, Exception CauseWhyFailed);

        private struct DoWorkFetchDevicesArgs
        {
            internal AndroidDeviceListingHandler Handler;
        }

        /*
         *  Private variables
         */
        internal readonly string _SerialNumber;
        /// <summary>
        /// Left to AdbUpdateDeviceDetails to fill; string.Format in ToString renders a null value
        /// as empty text.
        /// </summary>
        internal String _Model;
        internal String _Brand;


        /*
         * Functions
         */

        private static void DoWorkFetchDevicesFunction(object stateInfo)
        {
            var args = (DoWorkFetchDevicesArgs)stateInfo;
            List<AndroidDevice> result;

            // Any failure, including one from adb, goes to the handler as (null, exception), so
            // none escapes the pool thread.
            try
            {
                result = GetConnectedDevices();
            }
            catch (Exception e)
            {
                // GetConnected method failed, communicate failure.
                args.Handler(null, e);
                return;
            }
            args.Handler(result, null);
        }

        // Constructor
        private AndroidDevice(String SerialNumber)
        {
            this._SerialNumber = SerialNumber;
            // Runs during construction, so building the list makes one AdbUpdateDeviceDetails call
            // for each serial.
            Internal.AdbFacade.AdbUpdateDeviceDetails(this);
        }

        public override string ToString()
        {
            return string.Format("Device - {0} {1} ({2})", this._Brand, this._Model, this._SerialNumber );
        }
        public override int GetHashCode()
        {
            return this._SerialNumber.GetHashCode();
        }
        public override bool Equals(Object obj)
        {
            AndroidDevice other = obj as AndroidDevice;
            if(other != null)
            {
                // Brand and model are ignored, so two instances for the same serial compare equal.
                if (other._SerialNumber == this._SerialNumber)
                    return true;
            }
            return false;
        }

        public static void GetConnectedDevicesAsync(AndroidDeviceListingHandler handler)
        {
            DoWorkFetchDevicesArgs args = new DoWorkFetchDevicesArgs() { Handler = handler };
            ThreadPool.QueueUserWorkItem(DoWorkFetchDevicesFunction, args);
        }

        /// <summary>
        /// An adb failure reaches the caller, and through GetConnectedDevicesAsync its handler.
        /// </summary>
        public static List<AndroidDevice> GetConnectedDevices()
        {
            var outDevices = new List<AndroidDevice>();
            // An empty serial list gives an empty list rather than null; the launcher reports that
            // as no devices connected.
            var deviceSerials = Internal.AdbFacade.AdbFetchDeviceList();
            foreach(var serial in deviceSerials)
            {
                outDevices.Add(new AndroidDevice(serial));
            }
            return outDevices;
        }
    }
}
