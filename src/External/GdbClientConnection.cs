/*
 * Starts the NDK's gdb client for the device architecture as a console process, then drives it by
 * writing gdb command lines to its standard input. The constructor finds the gdb executable under
 * the NDK toolchains folder, choosing the toolchain from the activity's Arch. It launches gdb in
 * the GdbServerConnection's working directory, with caller-supplied output and error handlers. A
 * connection is created synchronously through runGdbClientConnection, or on a thread-pool thread
 * through runGdbClientConnectionAsync, which reports the result to a callback. Each debugging
 * method formats one gdb command and sends it through executeCommand; gdb's replies arrive only
 * through the output handlers, never as return values.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace ApkLauncher.External
{
    using Internal;

    public sealed class GdbClientConnection : IDisposable
    {
        /// <summary>
        /// Receives the result of runGdbClientConnectionAsync: either a started connection with a
        /// null exception, or a null connection with the exception that construction threw.
        /// </summary>
        public delegate void GdbClientStartedHandler(GdbClientConnection connection, Exception CauseWhyFailed);

        /// <summary>
        /// Both handlers are required and are handed to the console process, so gdb's standard
        /// output and standard error reach the caller through them.
        /// </summary>
        private readonly DataReceivedEventHandler OutputHandler;
        private readonly DataReceivedEventHandler ErrorHandler;
        private readonly GdbServerConnection _Connection;
        private readonly ConsoleProcessInfo _GdbClient;
        /// <summary>
        /// Every command, and the raw text from enterText, is written through this stream of the
        /// running gdb process.
        /// </summary>
        private StreamWriter StandardInput { get { return _GdbClient.InputStream; } }

        /// <summary>
        /// Bundles the arguments for the thread-pool callback, since WaitCallback passes a single
        /// object; the struct is boxed when queued and unboxed by a cast in
        /// DoWorkStartGdbClientFunction.
        /// </summary>
        private struct DoWorkStartGdbClientArgs
        {
            internal GdbServerConnection Connection;
            internal string GdbArgs;
            internal DataReceivedEventHandler OutputHandler;
            internal DataReceivedEventHandler ErrorHandler;
            internal GdbClientConnection.GdbClientStartedHandler Handler;
        }

        private GdbClientConnection(GdbServerConnection connection, string args, DataReceivedEventHandler outputHandler,
            DataReceivedEventHandler errorHandler)
        {
            // Checked before any file-system work, so a missing handler fails with
            // ArgumentException before the toolchain is searched.
            if (errorHandler == null || outputHandler == null)
                throw new ArgumentException("Output- and ErrorHandler must be supplied");

            this.ErrorHandler = errorHandler;
            this.OutputHandler = outputHandler;

            this._Connection = connection;


            string toolchainFolder = Path.Combine(AdbFacade.getNDKRoot(), "toolchains");

            string toolchainName = "arm-linux-androideabi";
            // The ARM toolchain's folder and tools share one name; the x86 toolchain's tools are
            // named i686-linux-android.
            string toolPrefix = toolchainName;
            // Any Arch other than exactly "x86" keeps the ARM toolchain.
            if (connection.Activity.Arch == "x86")
            {
                toolchainName = "x86";
                toolPrefix = "i686-linux-android";
            }
            string gdbVersion = "4.6";
            // Example: under <ndk>\toolchains this is arm-linux-androideabi-4.6\prebuilt for ARM,
            // or x86-4.6\prebuilt for x86.
            string gdbPrebuiltFolder = Path.Combine(toolchainFolder, toolchainName + "-" + gdbVersion, "prebuilt");

            if (!Directory.Exists(gdbPrebuiltFolder))
            {
                throw new GdbClientConfigurationException("Could not find Android toolchain under " + gdbPrebuiltFolder);
            }

            // The windows-x86_64 host folder is preferred and the plain windows folder is the
            // fallback; a configuration exception is thrown only when neither exists.
            string prebuiltFolder = Path.Combine(gdbPrebuiltFolder, "windows-x86_64");

            if (!Directory.Exists(prebuiltFolder))
            {
                prebuiltFolder = Path.Combine(gdbPrebuiltFolder, "windows");

                if (!Directory.Exists(prebuiltFolder))
                {
                    throw new GdbClientConfigurationException("Could not find windows or windows-x86_64 folder under " + gdbPrebuiltFolder);
                }
            }
            // For example ...\prebuilt\windows-x86_64\bin\arm-linux-androideabi-gdb.exe, or
            // ...\bin\i686-linux-android-gdb.exe for x86; the executable itself is not checked for
            // existence here.
            string gdbPath = Path.Combine(prebuiltFolder, "bin", toolPrefix + "-gdb.exe");
            var prototype =
                new ConsoleProcessPrototype(this._Connection.WorkingDirectory, gdbPath, args, outputHandler, errorHandler);
            this._GdbClient = ConsoleProcess.executeConsoleCommandAsync(prototype);
        }
        /// <summary>
        /// Returns the gdb process id, or 0 when no client process is held.
        /// </summary>
        public int getId() 
        {
            int id = 0;
            if (this._GdbClient != null)
            {
                id = this._GdbClient.getId();
            }

            return id;
        }
        /// <summary>
        /// Sends quit through executeCommand, waits at most 1000 ms for gdb to exit, then disposes
        /// the process; it does nothing when no process is held.
        /// </summary>
        public void Dispose()
        {
            if (this._GdbClient != null)
            {
                this.executeCommand("quit");
                this._GdbClient.WaitForExit(1000);
                this._GdbClient.Dispose();
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread. On success the handler is called outside the try, so an
        /// exception thrown by the handler itself is not reported back to it as a startup failure.
        /// </summary>
        private static void DoWorkStartGdbClientFunction(Object stateInfo)
        {
            var args = (GdbClientConnection.DoWorkStartGdbClientArgs)stateInfo;
            GdbClientConnection resultConnection;
            try
            {
                resultConnection = runGdbClientConnection(args.Connection, args.GdbArgs, args.OutputHandler, args.ErrorHandler);
            }
            catch (Exception e)
            {
                args.Handler.Invoke(null, e);
                return;
            }

            args.Handler.Invoke(resultConnection, null);
        }

        /// <summary>
        /// Synchronous form: the process has been started when this returns, and an
        /// ArgumentException or GdbClientConfigurationException from the constructor reaches the
        /// caller directly.
        /// </summary>
        public static GdbClientConnection runGdbClientConnection(GdbServerConnection connection, string args,
            DataReceivedEventHandler outputHandler, DataReceivedEventHandler errorHandler
            )
        {
            return new GdbClientConnection(connection, args, outputHandler, errorHandler);
        }

        /// <summary>
        /// Returns at once; the handler runs later on a thread-pool thread, not on the caller's
        /// thread, so code that touches UI objects has to switch threads itself.
        /// </summary>
        public static void runGdbClientConnectionAsync(GdbServerConnection connection, string gdbargs,
            DataReceivedEventHandler outputHandler, DataReceivedEventHandler errorHandler,
            GdbClientStartedHandler handler)
        {
            var args = new DoWorkStartGdbClientArgs
            {
                Connection = connection,
                GdbArgs = gdbargs,
                OutputHandler = outputHandler,
                ErrorHandler = errorHandler,
                Handler = handler
            };

            System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(DoWorkStartGdbClientFunction), args);
        }

        public void connectToServer(string HostInfo, UInt16 Port)
        {
            // Example: HostInfo "localhost" and Port 5039 give "target remote localhost:5039".
            string commandLine = String.Format("target remote {0}:{1}", HostInfo, Port);
            this.executeCommand(commandLine);
        }

        public void enterText(string text)
        {
            // Writes without a newline, so gdb does not act on the text until a line end follows.
            this.StandardInput.Write(text);
        }

        public void executeCommand(string commandLine)
        {
            this.StandardInput.WriteLine(commandLine);
            // Only the exact string "quit" disposes the process after it is written; abbreviations
            // such as "q" or variants such as "quit " leave it held.
            if (commandLine == "quit")
            {
                this._GdbClient.Dispose();
            }
        }

        public void Continue()
        {
            string commandLine = "cont";
            this.executeCommand(commandLine);
        }

        public void StepInto()
        {
            string commandLine = "step";
            this.executeCommand(commandLine);
        }

        public void StepUntil(int line)
        {
            string commandLine = String.Format("until {0}", line);
            this.executeCommand(commandLine);
        }

        public void StepOver()
        {
            string commandLine = "next";
            this.executeCommand(commandLine);
        }


        public void SetBreakpoint(string file, int line)
        {
            string commandLine = String.Format("break {0}:{1}", file, line);
            this.executeCommand(commandLine);
        }

        public void SetWatch(string condition)
        {
            // The condition is passed verbatim as the expression gdb watches.
            string commandLine = String.Format("watch {0}", condition);
            this.executeCommand(commandLine);
        }

        public void GetBacktrace()
        {
            string commandLine = String.Format("bt");
            this.executeCommand(commandLine);
        }

        public void SetFrame(int frame)
        {
            string commandLine = String.Format("frame {0}", frame);
            this.executeCommand(commandLine);
        }

        public void UpFrame(int num)
        {
            // Example: num 2 gives "up 2"; DownFrame builds "down 2" the same way.
            string commandLine = String.Format("up {0}", num);
            this.executeCommand(commandLine);
        }

        public void DownFrame(int num)
        {
            string commandLine = String.Format("down {0}", num);
            this.executeCommand(commandLine);
        }

        public void FrameInfo()
        {
            string commandLine = String.Format("info frame");
            this.executeCommand(commandLine);
        }

        public void ShowArgs()
        {
            string commandLine = String.Format("info args");
            this.executeCommand(commandLine);
        }
        
        public void ShowLocals()
        {
            string commandLine = String.Format("info locals");
            this.executeCommand(commandLine);
        }

        public void Print(string format, string variable)
        {
            // The format is appended directly to print, so "/x" gives "print/x name" and an empty
            // format gives "print name".
            string commandLine = String.Format("print{0} {1}", format, variable);
            this.executeCommand(commandLine);
        }

        public void PrintVariable(string varName)
        {
            this.Print("", varName);
        }

        public void PrintArray(string varName, int numItems)
        {
            // Uses gdb's artificial-array syntax: varName "buf" and numItems 16 give "*buf@16",
            // printing 16 elements starting at what buf points to.
            string arrayVar = String.Format("*{0}@{1}", varName, numItems);
            this.Print("", arrayVar);
        }

        public void PrintVariableHex(string varName)
        {
            this.Print("/x", varName);
        }

        public void PrintVariableInt(string varName)
        {
            // /d prints as signed decimal; /u below prints as unsigned and /o as octal.
            this.Print("/d", varName);
        }

        public void PrintVariableUInt(string varName)
        {
            this.Print("/u", varName);
        }

        public void PrintVariableOctal(string varName)
        {
            this.Print("/o", varName);
        }
    }
}
