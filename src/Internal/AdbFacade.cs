/*
 * Wraps the Android Debug Bridge command-line tool in static methods. Each method builds an
 * argument string, runs adb through ConsoleProcess and turns a bad outcome into an exception.
 * Every adb path joins the SDK root, read from environment variables, with
 * DebuggerConstants.AdbPath and AdbCommand, and device-specific calls get a "-s serial" prefix
 * from ConsDeviceIdentifier. Results come back in one of three ways: read from the finished
 * process's OutputStream, set by a per-line callback into captured locals or device fields, or,
 * for the two asynchronous launches, returned as the ConsoleProcessInfo handle. AdbForwardTcpPort
 * and AdbAttachDebuggerToApplication each ask AdbDeviceUnlocked which socket form to use, so they
 * pick matching endpoints only while that check gives the same answer both times.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics;
using ApkLauncher.External;

namespace ApkLauncher.Internal
{
	using System.Text.RegularExpressions;
	using System.Threading;

	/// <summary>
	/// All working members are static and hold no shared state, so calls from different threads
	/// share nothing in this class beyond the environment variables they read.
	/// </summary>
	internal sealed class AdbFacade
	{
		#region Constants

		/// <summary>
		/// Short reasons passed as the extra argument to FormatExceptionMessages, which places them
		/// after the "[ADB]" tag and before the adb arguments in exception text.
		/// </summary>
		internal const string DataCouldNotBePulledMsg = "pulling data failed";
		internal const string ModifiedTimeNotFoundMsg = "modified time not found";
		internal const string ProcessIdNotFoundMsg = "process id not found";
		internal const string NoProcessRunningMsg = "no process running";
		internal const string CouldNotKillApplicationMsg = "could not kill application";
		internal const string CouldNotForwardTcpMsg = "could not forward Tcp port";
		internal const string CouldNotForwardJdwpMsg = "could not forward Jdwp port";
		internal const string CouldNotFetchDataDirectoryMsg = "could not fetch data directory";
		internal const string CheckIfGdbServerPresentFailedMsg = "could not fetch if gdbserver present";
		internal const string CouldNotClearDebugAppMsg = "Debug app could not be cleared";
		internal const string CouldNotSetDebugAppMsg = "Debug app could not be set";
		internal const string ApplicationCouldNotBeStartedMsg = "Application could not be started";
		internal const string DebuggerCouldNotBeAttachedMsg = "Debugger could not be attached";
		internal const string ListOfDevicesNotFetchedMsg = "List of Devices could not be fetched";
		internal const string DevicesDetailsNotFetchedMsg = "Device details could not be fetched";
		internal const string CouldNotDumpSystemInformationMsg = "System information could not be dumped";
		internal const string ListOfPackagesNotFetchedMsg = "List of Packages could not be fetched";
		internal const string PackageCouldNotBeInstalledMsg = "Package could not be installed";
		internal const string PackageCouldNotBeUninstalledMsg = "Package could not be uninstalled";

		#endregion

		#region Methods (Static)

		/// <summary>
		/// ADTROOT wins over ANDROID_SDK_ROOT, and only ADTROOT gets "sdk" appended, e.g.
		/// ADTROOT=/opt/adt gives /opt/adt/sdk. When neither is set, the empty result is dropped by
		/// Path.Combine, so callers end up with the relative path AdbPath/AdbCommand.
		/// </summary>
		internal static string getSDKRoot ()
		{
			string adtPath = System.Environment.GetEnvironmentVariable("ADTROOT");
			if(adtPath != null)
			{
				return Path.Combine(adtPath, "sdk");
			}

			string androidSDKRoot = System.Environment.GetEnvironmentVariable("ANDROID_SDK_ROOT");
			if(androidSDKRoot != null)
			{
				return androidSDKRoot;
			}

			return "";
		}

		/// <summary>
		/// Same lookup order as getSDKRoot but with no subfolder appended: NDKROOT first, then
		/// ANDROID_NDK_ROOT, otherwise an empty string.
		/// </summary>
		internal static string getNDKRoot ()
		{
			string ndkPath = System.Environment.GetEnvironmentVariable("NDKROOT");
			if(ndkPath != null)
			{
				return ndkPath;
			}

			ndkPath = System.Environment.GetEnvironmentVariable("ANDROID_NDK_ROOT");
			if(ndkPath != null)
			{
				return ndkPath;
			}

			return "";
		}

		/// <summary>
		/// Unlike the device commands, the result of this call is discarded, so a failure here
		/// raises nothing.
		/// </summary>
		internal static void AdbKillServer ()
		{
			string Arguments = string.Format("kill-server");
			ConsoleProcessPrototype cp = new ConsoleProcessPrototype(Path.Combine(getSDKRoot(), DebuggerConstants.AdbPath, DebuggerConstants.AdbCommand) , Arguments);
			ConsoleProcess.executeConsoleCommand(cp);
		}

		/// <summary>
		/// As with AdbKillServer, no device prefix is added and the exit status is not checked.
		/// </summary>
		internal static void AdbStartServer ()
		{
			string Arguments = string.Format("start-server");
			ConsoleProcessPrototype cp = new ConsoleProcessPrototype(Path.Combine(getSDKRoot(), DebuggerConstants.AdbPath, DebuggerConstants.AdbCommand) , Arguments);
			ConsoleProcess.executeConsoleCommand(cp);
		}

		/// <summary>
		/// Called on a thread-pool thread once the kill and start have both returned, so a handler
		/// that touches UI state must marshal back itself.
		/// </summary>
		public delegate void RestartServerHandler ();
		/// <summary>
		/// Carries the handler through the single object state slot of QueueUserWorkItem; being a
		/// struct, it is boxed there and unboxed by DoAdbResetServer.
		/// </summary>
		private struct DoAdbResetServerArgs
		{
			internal RestartServerHandler Handler;
		}

		/// <summary>
		/// Returns at once. The reset and the handler callback run later on the thread pool, and
		/// handler must be non-null because DoAdbResetServer invokes it unconditionally.
		/// </summary>
		internal static void AdbResetServerAsync (RestartServerHandler handler)
		{
			DoAdbResetServerArgs resetArgs = new DoAdbResetServerArgs
			{
				Handler = handler
			};

			ThreadPool.QueueUserWorkItem(new WaitCallback(DoAdbResetServer), resetArgs);
		}

		/// <summary>
		/// stateInfo must be a boxed DoAdbResetServerArgs, since the cast fails for anything else.
		/// This is how AdbResetServerAsync delivers it.
		/// </summary>
		internal static void DoAdbResetServer (object stateInfo)
		{
			DoAdbResetServerArgs resetArgs = (DoAdbResetServerArgs)stateInfo;
			AdbResetServer();
			resetArgs.Handler.Invoke();
		}

		/// <summary>
		/// Order matters: the server is stopped before being started again, and each step waits for
		/// its adb call to return.
		/// </summary>
		internal static void AdbResetServer ()
		{
			AdbKillServer();
			AdbStartServer();
		}

		/// <summary>
		/// A null device leaves adb to choose its default target. Otherwise the serial is
		/// prepended, e.g. serial "emulator-5554" and "shell ps" give "-s emulator-5554 shell ps".
		/// </summary>
		private static string ConsDeviceIdentifier (AndroidDevice device, string CommandArgs)
		{
			if(device != null)
			{
				return string.Format("-s {0} {1}", device._SerialNumber, CommandArgs);
			}

			return CommandArgs;
		}

		/// <summary>
		/// The exit code appears only once the process has exited, e.g. "[ADB] no process running
		/// :: Adb shell ps exited with error code: 1". A still-running process gets the shorter
		/// form without a code.
		/// </summary>
		private static string FormatExceptionMessages (string extra, string args, ConsoleProcessInfo info)
		{
			if (info.HasExited)
				return string.Format("[ADB] {0} :: Adb {1} exited with error code: {2}", extra, args, info.ExitCode);
			
						return string.Format("[ADB] {0} :: Adb {1}", extra, args);
		}

		/// <summary>
		/// True, meaning throw, unless the process has exited with code 0 and IsSynchronized is
		/// set. An exit code of 1 throws, and so does exit code 0 with IsSynchronized false.
		/// </summary>
		private static bool ExceptionCondition (ConsoleProcessInfo info)
		{
			return !(info.HasExited && info.ExitCode == 0)		||		!info.IsSynchronized;
		}

		/// <summary>
		/// Used right after an asynchronous launch: &amp;&amp; binds first, so this is (exited with
		/// nonzero code) || IsSynchronized. A process still running with IsSynchronized false
		/// passes.
		/// </summary>
		private static bool WeakExceptionConditionAsync (ConsoleProcessInfo info)
		{
			return info.HasExited && info.ExitCode != 0		||		info.IsSynchronized;
		}

		internal static void AdbPullDataFromDevice ( AndroidDevice device, string from, string to)
		{
			// Only the local destination is quoted, so a host path with spaces stays one argument
			// while the device-side path must not contain spaces.
			string Arguments = string.Format("pull {0} \"{1}\"", from, to);
			string compositeArgs = ConsDeviceIdentifier(device, Arguments);
			ConsoleProcessPrototype cp = new ConsoleProcessPrototype(Path.Combine(getSDKRoot(), DebuggerConstants.AdbPath, DebuggerConstants.AdbCommand) , compositeArgs);
			ConsoleProcessInfo cpinfo = ConsoleProcess.executeConsoleCommand(cp);

			string exceptionMessages = FormatExceptionMessages(DataCouldNotBePulledMsg, compositeArgs, cpinfo);

			if (ExceptionCondition(cpinfo)) throw new InvalidOperationException(exceptionMessages);
		}

		/// <summary>
		/// Returns false only when some output line ends with "Permission denied". Empty output, or
		/// a failed command without such a line, yields true because no exit status is checked.
		/// </summary>
		internal static bool AdbDeviceUnlocked (AndroidDevice device)
		{
			string compositeArgs = ConsDeviceIdentifier(device, "shell ls /data");

			ConsoleProcessPrototype cp = new ConsoleProcessPrototype(Path.Combine(getSDKRoot(), DebuggerConstants.AdbPath, DebuggerConstants.AdbCommand) , compositeArgs, true);
			ConsoleProcessInfo cpinfo = ConsoleProcess.executeConsoleCommand(cp);
			// Drains the whole output rather than stopping at the first line, since the refusal
			// may appear on any line.
			while(!cpinfo.OutputStream.EndOfStream)
			{
				string data = cpinfo.OutputStream.ReadLine();
				if(data.EndsWith("Permission denied"))
				{
					return false;
				}
			}

			return true;
		}

		internal static DateTime AdbRetrieveModifiedTime ( AndroidDevice device, string packageName)
		{
			// run-as runs stat as the package's own user; %Y asks stat for the modification time
			// in seconds since the Unix epoch.
			string Arguments = string.Format("shell run-as {0} stat -c %Y /data/data/{0}", packageName);
			string compositeArgs = ConsDeviceIdentifier(device, Arguments);
			ConsoleProcessPrototype cp = new ConsoleProcessPrototype(Path.Combine(getSDKRoot(), DebuggerConstants.AdbPath, DebuggerConstants.AdbCommand) , compositeArgs, true);
			ConsoleProcessInfo cpinfo = ConsoleProcess.executeConsoleCommand(cp);

			string exceptionMessages = FormatExceptionMessages(ProcessIdNotFoundMsg, compositeArgs, cpinfo);

			// The exit check comes before parsing, so the parsing below only ever sees output from
			// a successful stat.
			if (ExceptionCondition(cpinfo)) throw new ProcessIdNotFoundException(exceptionMessages);

			DateTime dt = new DateTime(0);
			try
			{
				double secSinceEpoch = 0;
				string token = "";
				string prevToken = "";

				// Keeps the last two lines read. After the loop, prevToken holds the next-to-last
				// line, and that line, not the last one, is parsed.
				while(!cpinfo.OutputStream.EndOfStream)
				{
					prevToken = token;
					token = cpinfo.OutputStream.ReadLine();
				}

				// Three outcomes: a line ending "is unknown" leaves dt at tick 0, an unparsable
				// line gives tick 0 plus one second, and a number such as "1400000000" gives the
				// epoch plus 1400000000 seconds.
				if (!prevToken.EndsWith("is unknown"))
				{
					try
					{
						secSinceEpoch = Double.Parse(prevToken);
						DateTime dtEpoch = new DateTime(1970,1,1,0,0,0,0);
						dt = dtEpoch.AddSeconds(secSinceEpoch);
					}
					catch
					{
						// The one-second offset lets callers tell "could not parse" apart from the
						// "is unknown" result, which stays exactly at tick 0.
						dt = dt.AddSeconds(1.0);
					}
				}
			}
			catch (Exception ex)
			{
				// Wraps unexpected failures, such as a stream read error, in the same exception
				// type the exit check uses, with the cause appended.
				throw new ProcessIdNotFoundException(exceptionMessages + ex.Message);
			}
			return dt;
		}

		internal static int AdbRetrieveProcessId (AndroidDevice device, string packageName)
		{
			string Arguments = string.Format("shell ps");
			string compositeArgs = ConsDeviceIdentifier(device, Arguments);
			// Both locals are captured and written by the output callback; pidIdx stays 0 until a
			// header line is seen.
			int pidIdx = 0;
			string pid = "";
			ConsoleProcessPrototype cp = new ConsoleProcessPrototype(Path.Combine(getSDKRoot(), DebuggerConstants.AdbPath, DebuggerConstants.AdbCommand), compositeArgs, delegate(object sender, DataReceivedEventArgs e)
			                                                         {          if(e.Data != null)
			                                                                    {          if (!String.IsNullOrEmpty(e.Data))
			                                                                               {
			                                                                                   string data = e.Data;
			                                                                                   // Finds which column of the ps header is "PID", e.g.
			                                                                                   // "USER PID PPID ..." gives pidIdx 1. Data lines are
			                                                                                   // then indexed by that column.
			                                                                                   if (data.Contains("PID")) // First line of process info.
			                                                                                   {
			                                                                                       char[] delim = {' '};
			                                                                                       var tokens = data.Trim().Split(delim, StringSplitOptions.RemoveEmptyEntries);

			                                                                                       for(int i=0;i<tokens.Count();++i)
			                                                                                       {
			                                                                                           if (tokens[i] == "PID")
			                                                                                           {
			                                                                                               pidIdx = i;
			                                                                                               break;
			                                                                                           }
			                                                                                       }
			                                                                                   }
			                                                                                   // Substring match on the whole line, so every
			                                                                                   // matching line overwrites pid and the last such
			                                                                                   // line wins, e.g. "u0_a12 1234 ..." with pidIdx 1
			                                                                                   // gives "1234".
			                                                                                   if (data.Contains(packageName))
			                                                                                   {
			                                                                                       char[] delim = {' '};
			                                                                                       var tokens = data.Trim().Split(delim, StringSplitOptions.RemoveEmptyEntries);
			                                                                                       pid = tokens[pidIdx];
			                                                                                   }
			                                                                               }
			                                                                    }
			                                                         });
			// pid is read only after this call returns, so the parsed value is whatever the
			// callback had set by then.
			ConsoleProcessInfo cpinfo = ConsoleProcess.executeConsoleCommand(cp);

			string exceptionMessages = FormatExceptionMessages(ProcessIdNotFoundMsg, compositeArgs, cpinfo);

			if (ExceptionCondition(cpinfo)) throw new ProcessIdNotFoundException(exceptionMessages);

			// If no line matched, pid is still empty and Int32.Parse throws, which is reported as
			// ProcessIdNotFoundException with the parse message appended.
			try
			{
				return Int32.Parse(pid);
			}
			catch (Exception ex)
			{
				throw new ProcessIdNotFoundException(exceptionMessages + ex.Message);
			}
		}

		internal static int AdbRetrieveNumProcesses (AndroidDevice device, string packageName)
		{
			// The loop counts the process list's lines that contain the package name.
			string Arguments = string.Format("shell ps");
			string compositeArgs = ConsDeviceIdentifier(device, Arguments);

			ConsoleProcessPrototype cp = new ConsoleProcessPrototype(Path.Combine(getSDKRoot(), DebuggerConstants.AdbPath, DebuggerConstants.AdbCommand), compositeArgs, true);
			ConsoleProcessInfo cpinfo = ConsoleProcess.executeConsoleCommand(cp);

			string exceptionMessages = FormatExceptionMessages(NoProcessRunningMsg, compositeArgs, cpinfo);

			// A ps failure throws, but finding no matching lines is not an error: the method then
			// returns 0.
			if (ExceptionCondition(cpinfo)) throw new ProcessIdNotFoundException(exceptionMessages);

			try
			{
				int procNum = 0;
				while(!cpinfo.OutputStream.EndOfStream)
				{
					string data = cpinfo.OutputStream.ReadLine();
					// Substring match, so a package name that is a prefix of another running
					// package's name counts that package's lines too.
					if(data.Contains(packageName))
					{
						procNum = procNum + 1;
					}
				}

				return procNum;
			}
			catch (Exception ex)
			{
				throw new ProcessIdNotFoundException(exceptionMessages + ex.Message);
			}
		}

		internal static void AdbKillApplication (AndroidDevice device, string packageName, int pid)
		{
			// The kill runs under the package's own user through run-as, and a nonzero exit status
			// is reported as CouldNotKillAndroidApplicationException.
			string Arguments = string.Format("shell run-as {0} kill {1}", packageName, pid);
			string compositeArgs = ConsDeviceIdentifier(device, Arguments);
			ConsoleProcessPrototype cp = new ConsoleProcessPrototype(Path.Combine(getSDKRoot(), DebuggerConstants.AdbPath, DebuggerConstants.AdbCommand), compositeArgs);
			ConsoleProcessInfo cpinfo = ConsoleProcess.executeConsoleCommand(cp);

			string exceptionMessages = FormatExceptionMessages(CouldNotKillApplicationMsg, compositeArgs, cpinfo);

			if (ExceptionCondition(cpinfo)) throw new CouldNotKillAndroidApplicationException(exceptionMessages);
		}

		internal static void AdbForwardTcpPort (AndroidDevice device, UInt16 from, string packageName)
		{
			string Arguments = "";
			// The choice here must match the one AdbAttachDebuggerToApplication makes, because
			// gdbserver listens on the debug-socket file in one case and on a TCP port in the
			// other.
			if(AdbDeviceUnlocked(device))
			{
				// For example, port 5039 and package com.x give "forward tcp:5039
				// localfilesystem:/data/data/com.x/debug-socket", a Unix socket inside the app's
				// data directory.
				Arguments = string.Format("forward tcp:{0} localfilesystem:/data/data/{1}/debug-socket", from, packageName);
			}
			else
			{
				// The same port number is used on both sides, so the attach call must start
				// gdbserver on that port.
				Arguments = string.Format("forward tcp:{0} tcp:{0}", from);
			}
			string compositeArgs = ConsDeviceIdentifier(device, Arguments);
			ConsoleProcessPrototype cp = new ConsoleProcessPrototype(Path.Combine(getSDKRoot(), DebuggerConstants.AdbPath, DebuggerConstants.AdbCommand), compositeArgs);
			ConsoleProcessInfo cpinfo = ConsoleProcess.executeConsoleCommand(cp);

			string exceptionMessages = FormatExceptionMessages(CouldNotForwardTcpMsg, compositeArgs, cpinfo);

			if (ExceptionCondition(cpinfo)) throw new InvalidOperationException(exceptionMessages);
		}

		internal static void AdbForwardJdwpPort (AndroidDevice device, UInt16 from, string packageName, int pid)
		{
			// Connects a host TCP port to the JDWP endpoint adb exposes for the given process id,
			// e.g. "forward tcp:8700 jdwp:1234".
			string Arguments = string.Format("forward tcp:{0} jdwp:{1}", from, pid);
			string compositeArgs = ConsDeviceIdentifier(device, Arguments);
			ConsoleProcessPrototype cp = new ConsoleProcessPrototype(Path.Combine(getSDKRoot(), DebuggerConstants.AdbPath, DebuggerConstants.AdbCommand), compositeArgs);
			ConsoleProcessInfo cpinfo = ConsoleProcess.executeConsoleCommand(cp);

			string exceptionMessages = FormatExceptionMessages(CouldNotForwardJdwpMsg, compositeArgs, cpinfo);

			if (ExceptionCondition(cpinfo)) throw new InvalidOperationException(exceptionMessages);
		}

		internal static string AdbGetDataDirectory (AndroidDevice device, string packageName)
		{
			// pwd is run under run-as as the package user, so the printed working directory is
			// taken to be the app's data directory.
			string Arguments = string.Format("shell run-as {0} /system/bin/sh -c pwd", packageName);
			string compositeArgs = ConsDeviceIdentifier(device, Arguments);
			ConsoleProcessPrototype cp = new ConsoleProcessPrototype(Path.Combine(getSDKRoot(), DebuggerConstants.AdbPath, DebuggerConstants.AdbCommand), compositeArgs, true);
			ConsoleProcessInfo cpinfo = ConsoleProcess.executeConsoleCommand(cp);

			string exceptionMessages = FormatExceptionMessages(CouldNotFetchDataDirectoryMsg, compositeArgs, cpinfo);

			if (ExceptionCondition(cpinfo)) throw new InvalidOperationException(exceptionMessages);

			// Only the first output line is used as the directory.
			var output = cpinfo.OutputStream.ReadLine();
			if(output.EndsWith("is unknown"))
				throw new InvalidOperationException("Could not retreive installed data directory. This is a known issue with Android 4.3.");
			return output;
		}

		/// <summary>
		/// Passes only if the exit status is 0 and no ls output line contains "No such". Both
		/// failures raise the same InvalidOperationException.
		/// </summary>
		internal static void AdbCheckIfApplicationGdbServerPresent(AndroidDevice device, string dataDirectory, string gdbLocation)
		{
			// The path is joined with "/", e.g. data directory /data/data/com.x and location
			// lib/gdbserver give "shell ls /data/data/com.x/lib/gdbserver".
			string Arguments = string.Format("shell ls {0}/{1}", dataDirectory, gdbLocation);
			string compositeArgs = ConsDeviceIdentifier(device, Arguments);
			ConsoleProcessPrototype cp = new ConsoleProcessPrototype(Path.Combine(getSDKRoot(), DebuggerConstants.AdbPath, DebuggerConstants.AdbCommand), compositeArgs, true);
			ConsoleProcessInfo cpinfo = ConsoleProcess.executeConsoleCommand(cp);

			string exceptionMessages = FormatExceptionMessages(CheckIfGdbServerPresentFailedMsg, compositeArgs, cpinfo);

			if (ExceptionCondition(cpinfo)) {
				throw new InvalidOperationException(exceptionMessages);
			}

			int noSuchGdb = 0;
			while(!cpinfo.OutputStream.EndOfStream)
			{
				var line = cpinfo.OutputStream.ReadLine();
				if(line.Contains("No such"))
				{
					++noSuchGdb;
				}
			}

			if (noSuchGdb != 0) throw new InvalidOperationException(exceptionMessages);
		}

		internal static void AdbClearDebugApplication (AndroidDevice device)
		{
			// Removes any debug-app setting so a later launch does not wait for a debugger.
			string Arguments = "shell am clear-debug-app";
			string compositeArgs = ConsDeviceIdentifier(device, Arguments);
			ConsoleProcessPrototype cp = new ConsoleProcessPrototype(Path.Combine(getSDKRoot(), DebuggerConstants.AdbPath, DebuggerConstants.AdbCommand), compositeArgs);
			ConsoleProcessInfo cpinfo = ConsoleProcess.executeConsoleCommand(cp);

			string exceptionMessages = FormatExceptionMessages(CouldNotClearDebugAppMsg, compositeArgs, cpinfo);

			if (ExceptionCondition(cpinfo)) throw new InvalidOperationException(exceptionMessages);
		}

		internal static void AdbSetDebugApplication (AndroidDevice device, string packageName)
		{
			// The -w flag of am set-debug-app makes the named package wait for a debugger when it
			// next starts. AdbClearDebugApplication undoes this.
			string Arguments = string.Format("shell am set-debug-app -w {0}", packageName);
			string compositeArgs = ConsDeviceIdentifier(device, Arguments);
			ConsoleProcessPrototype cp = new ConsoleProcessPrototype(Path.Combine(getSDKRoot(), DebuggerConstants.AdbPath, DebuggerConstants.AdbCommand), compositeArgs);
			ConsoleProcessInfo cpinfo = ConsoleProcess.executeConsoleCommand(cp);

			string exceptionMessages = FormatExceptionMessages(CouldNotSetDebugAppMsg, compositeArgs, cpinfo);

			if (ExceptionCondition(cpinfo)) throw new InvalidOperationException(exceptionMessages);
		}

		internal static void AdbStartApplicationOnTheDevice (AndroidDevice device, string packageName, string programName)
		{
			// The component is "package/activity", e.g. com.x and .Main give "am start -n
			// com.x/.Main".
			string Arguments = string.Format("shell am start -n {0}/{1}", packageName, programName);
			string compositeArgs = ConsDeviceIdentifier(device, Arguments);
			ConsoleProcessPrototype cp = new ConsoleProcessPrototype(Path.Combine(getSDKRoot(), DebuggerConstants.AdbPath, DebuggerConstants.AdbCommand), compositeArgs);
			ConsoleProcessInfo cpinfo = ConsoleProcess.executeConsoleCommand(cp);

			string exceptionMessages = FormatExceptionMessages(ApplicationCouldNotBeStartedMsg, compositeArgs, cpinfo);

			if (ExceptionCondition(cpinfo)) throw new InvalidOperationException(exceptionMessages);
		}

		internal static ConsoleProcessInfo AdbAttachDebuggerToApplication (AndroidDevice device, string packageName, int pid, int port)
		{
			string Arguments = "";
			// Makes the same unlocked check as AdbForwardTcpPort so gdbserver listens on the
			// endpoint that forward targets: the debug-socket file when unlocked, otherwise the
			// TCP port given by port.
			if(AdbDeviceUnlocked(device))
			{
				// The trailing "&" backgrounds gdbserver in the device shell. lib/gdbserver is a
				// relative path.
				Arguments = string.Format("shell run-as {0} lib/gdbserver +/data/data/{0}/debug-socket --attach {1} &", packageName, pid);
			}
			else
			{
				Arguments = string.Format("shell run-as {0} lib/gdbserver :{1} --attach {2} &", packageName, port, pid);
			}
			string compositeArgs = ConsDeviceIdentifier(device, Arguments);
			ConsoleProcessPrototype cp = new ConsoleProcessPrototype(Path.Combine(getSDKRoot(), DebuggerConstants.AdbPath, DebuggerConstants.AdbCommand), compositeArgs);
			// Runs asynchronously because gdbserver keeps running. The returned handle is the
			// caller's means of tracking or ending it.
			ConsoleProcessInfo cpinfo = ConsoleProcess.executeConsoleCommandAsync(cp);

			string exceptionMessages = FormatExceptionMessages(DebuggerCouldNotBeAttachedMsg, compositeArgs, cpinfo);

			// Checked immediately after launch, so only a failure already visible at that moment
			// raises here.
			if (WeakExceptionConditionAsync(cpinfo)) throw new InvalidOperationException(exceptionMessages);

			return cpinfo;
		}

		internal static List<string> AdbFetchDeviceList ()
		{
			// No device prefix is added, because this lists every attached device.
			string Arguments = string.Format("devices");
			ConsoleProcessPrototype cp = new ConsoleProcessPrototype(Path.Combine(getSDKRoot(), DebuggerConstants.AdbPath, DebuggerConstants.AdbCommand) , Arguments, true);
			ConsoleProcessInfo cpinfo = ConsoleProcess.executeConsoleCommand(cp);

			string exceptionMessages = FormatExceptionMessages(ListOfDevicesNotFetchedMsg, Arguments, cpinfo);

			if (ExceptionCondition(cpinfo)) throw new InvalidOperationException(exceptionMessages);

			List<string> serialNumbers = new List<string>();
			// A serial is a run of letters, digits, "-" or "_" followed by a tab and a state word,
			// e.g. "emulator-5554\tdevice" yields "emulator-5554". Blank lines yield nothing.
			Regex deviceSnRegex = new Regex(@"(?<SerialNumber>[A-Za-z0-9\-_]+)\t[A-Za-z]+");
			while(!cpinfo.OutputStream.EndOfStream)
			{
				string data = cpinfo.OutputStream.ReadLine();
				// Skips the header line that adb prints before the device list.
				if(data.StartsWith("List of devices"))
				{
					continue;
				}
				Match m = deviceSnRegex.Match(data);
				if (m != null && m.Length > 0)
				{
					serialNumbers.Add(m.Groups["SerialNumber"].Value);
				}
			}

			return serialNumbers;
		}

		/// <summary>
		/// Sets device._Model and device._Brand in place from the callback, so device must be
		/// non-null. Fields whose properties are absent keep their previous values.
		/// </summary>
		internal static void AdbUpdateDeviceDetails (AndroidDevice device)
		{
			string Arguments = string.Format("shell cat /system/build.prop");
			string compositeArgs = ConsDeviceIdentifier(device, Arguments);
			// Label allows no dots, so "ro.product.model=Nexus 5" matches with Value "Nexus 5",
			// while "ro.product.cpu.abi=..." does not match at all.
			Regex devicePropRegex = new Regex(@"ro\.product\.(?<Label>[A-Za-z0-9]+)=(?<Value>.+)");
			ConsoleProcessPrototype cp = new ConsoleProcessPrototype(Path.Combine(getSDKRoot(), DebuggerConstants.AdbPath, DebuggerConstants.AdbCommand) , compositeArgs, delegate(object sender, DataReceivedEventArgs e)
			                                                         {          if(e.Data != null)
			                                                                    {          if (!String.IsNullOrEmpty(e.Data))
			                                                                               {
			                                                                                   string data = e.Data;
			                                                                                   Match m = devicePropRegex.Match(data);
			                                                                                   if (m != null && m.Length > 0)
			                                                                                   {
			                                                                                       // Only model and brand are kept. A later line with
			                                                                                       // the same label overwrites an earlier one.
			                                                                                       if(m.Groups["Label"].Value == "model") {
			                                                                                           device._Model = m.Groups["Value"].Value;
			                                                                                       }
			                                                                                       else if(m.Groups["Label"].Value == "brand") {
			                                                                                           device._Brand = m.Groups["Value"].Value;
			                                                                                       }
			                                                                                   }
			                                                                               }
			                                                                    }
			                                                         });
			ConsoleProcessInfo cpinfo = ConsoleProcess.executeConsoleCommand(cp);

			string exceptionMessages = FormatExceptionMessages(DevicesDetailsNotFetchedMsg, compositeArgs, cpinfo);

			if (ExceptionCondition(cpinfo)) throw new InvalidOperationException(exceptionMessages);
		}

		/// <summary>
		/// Output lines go straight to the caller's outputHandler. The caller gets the running
		/// process handle rather than a finished result.
		/// </summary>
		internal static ConsoleProcessInfo AdbDumpSystemInformation (AndroidDevice device, DataReceivedEventHandler outputHandler)
		{
			string Arguments = string.Format("shell dumpsys");
			string compositeArgs = ConsDeviceIdentifier(device, Arguments);
			ConsoleProcessPrototype cp = new ConsoleProcessPrototype(Path.Combine(getSDKRoot(), DebuggerConstants.AdbPath, DebuggerConstants.AdbCommand), compositeArgs, outputHandler);
			ConsoleProcessInfo cpinfo = ConsoleProcess.executeConsoleCommandAsync(cp);

			string exceptionMessages = FormatExceptionMessages(CouldNotDumpSystemInformationMsg, compositeArgs, cpinfo);

			if (WeakExceptionConditionAsync(cpinfo)) throw new InvalidOperationException(exceptionMessages);

			return cpinfo;
		}

		internal static List<string> AdbFetch3rdPartyPackageList (AndroidDevice device)
		{
			// The -3 option limits pm to third-party packages.
			string Arguments = string.Format("shell /system/bin/pm list packages -3");
			string compositeArgs = ConsDeviceIdentifier(device, Arguments);
			ConsoleProcessPrototype cp = new ConsoleProcessPrototype(Path.Combine(getSDKRoot(), DebuggerConstants.AdbPath, DebuggerConstants.AdbCommand) , compositeArgs, true);
			ConsoleProcessInfo cpinfo = ConsoleProcess.executeConsoleCommand(cp);

			string exceptionMessages = FormatExceptionMessages(ListOfPackagesNotFetchedMsg, compositeArgs, cpinfo);

			if (ExceptionCondition(cpinfo)) throw new InvalidOperationException(exceptionMessages);

			List<string> packageNames = new List<string>();
			while(!cpinfo.OutputStream.EndOfStream)
			{
				string data = cpinfo.OutputStream.ReadLine();
				// Each line like "package:com.x.y" yields "com.x.y". Lines without the "package:"
				// prefix are skipped.
				Regex pkgRegex = new Regex(@"package:(?<PackageName>[\w\d\-_\.]+)");
				Match m = pkgRegex.Match(data);
				if (m != null && m.Length > 0)
				{
					packageNames.Add(m.Groups["PackageName"].Value);
				}
			}

			return packageNames;
		}

		internal static void AdbInstallPackage (AndroidDevice device, string PackagePath)
		{
			// The host path is quoted so that one containing spaces stays a single argument.
			string Arguments = string.Format("install \"{0}\"", PackagePath);
			string compositeArgs = ConsDeviceIdentifier(device, Arguments);
			ConsoleProcessPrototype cp = new ConsoleProcessPrototype(Path.Combine(getSDKRoot(), DebuggerConstants.AdbPath, DebuggerConstants.AdbCommand), compositeArgs);
			ConsoleProcessInfo cpinfo = ConsoleProcess.executeConsoleCommand(cp);

			string exceptionMessages = FormatExceptionMessages(PackageCouldNotBeInstalledMsg, compositeArgs, cpinfo);

			if (ExceptionCondition(cpinfo)) throw new InvalidOperationException(exceptionMessages);
		}

		internal static void AdbUninstallPackage (AndroidDevice device, string PackageName)
		{
			// The package name is passed unquoted, so it must be a plain package identifier.
			string Arguments = string.Format("uninstall {0}", PackageName);
			string compositeArgs = ConsDeviceIdentifier(device, Arguments);
			ConsoleProcessPrototype cp = new ConsoleProcessPrototype(Path.Combine(getSDKRoot(), DebuggerConstants.AdbPath, DebuggerConstants.AdbCommand), compositeArgs);
			ConsoleProcessInfo cpinfo = ConsoleProcess.executeConsoleCommand(cp);

			string exceptionMessages = FormatExceptionMessages(PackageCouldNotBeUninstalledMsg, compositeArgs, cpinfo);

			if (ExceptionCondition(cpinfo)) throw new InvalidOperationException(exceptionMessages);
		}

		#endregion

		#region Constructors

		/// <summary>
		/// No instance state exists, and every operation is static, so creating an instance does
		/// nothing.
		/// </summary>
		public AdbFacade()
		{
		}

		#endregion
	}
}
