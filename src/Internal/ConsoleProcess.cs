/*
 * Runs a command line through the Windows command interpreter and returns a ConsoleProcessInfo for
 * the started child. ConsoleProcessPrototype holds the settings for one run, and each of its
 * internal constructors fills a fixed combination of redirection flags, handlers, working
 * directory and console visibility. The two static entry points build a ConsoleProcess from a
 * prototype. The async one returns once the child has started and its input lines are written. The
 * sync one also waits for exit and collects any redirected output that no handler reads. All work
 * happens inside the private constructor, so each ConsoleProcess runs exactly one child.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace ApkLauncher.Internal
{
    /// <summary>
    /// Immutable set of launch settings; every field is fixed at construction and read once by the
    /// ConsoleProcess constructor.
    /// </summary>
    internal struct ConsoleProcessPrototype
    {
        /// <summary>
        /// Attached to Process.Exited; when non-null it also turns on EnableRaisingEvents.
        /// </summary>
        internal readonly EventHandler ExitedHandler;
        /// <summary>
        /// A non-null output or error handler forces that stream to be redirected and read line by
        /// line in the background, whatever the matching IsRedirecting flag says.
        /// </summary>
        internal readonly DataReceivedEventHandler OutputHandler;
        internal readonly DataReceivedEventHandler ErrorHandler;
        /// <summary>
        /// Command and arguments are appended after the interpreter switch, so shell syntax in them
        /// is interpreted by cmd.
        /// </summary>
        internal readonly string ApplicationCommand;
        internal readonly string ApplicationArgs;
        /// <summary>
        /// Each entry is written as one line to the child's standard input right after start; this
        /// needs IsRedirectingInput.
        /// </summary>
        internal readonly string[] StandardInputArgs;
        internal readonly string WorkingDirectory;
        internal readonly bool IsRedirectingInput;
        internal readonly bool IsRedirectingOutput;
        internal readonly bool IsRedirectingError;
        /// <summary>
        /// When false the child is started without a window.
        /// </summary>
        internal readonly bool ShowConsole;

        /// <summary>
        /// Only place where fields are assigned; the other constructors differ only in which
        /// arguments they pass here.
        /// </summary>
        private ConsoleProcessPrototype(string workingDirectory, string cmd, string args, string[] inputArgs, bool isRedirectingInput,
            bool isRedirectingOutput, DataReceivedEventHandler output, bool isRedirectingError, DataReceivedEventHandler error, EventHandler exitedHandler, bool showConsole)
        {
            this.ExitedHandler = exitedHandler;
            this.WorkingDirectory = workingDirectory;
            this.OutputHandler = output;
            this.ErrorHandler = error;
            this.ApplicationCommand = cmd;
            this.ApplicationArgs = args;
            this.StandardInputArgs = inputArgs;
            this.IsRedirectingInput = isRedirectingInput;
            this.IsRedirectingOutput = isRedirectingOutput;
            this.IsRedirectingError = isRedirectingError;
            this.ShowConsole = showConsole;
        }

        /// <summary>
        /// Plain run: nothing redirected, no handlers, no window, inherited working directory.
        /// </summary>
        internal ConsoleProcessPrototype(string cmd, string args) :
            this(null, cmd, args, null, false, false, null, false, null, null, false)
        {
        }

        /// <summary>
        /// Feeding input lines implies redirecting standard input, while output and error stay
        /// unredirected.
        /// </summary>
        internal ConsoleProcessPrototype(string cmd, string args, string[] input) :
            this(null, cmd, args, input, true, false, null, false, null, null, false)
        {
        }

        /// <summary>
        /// Standard error is always redirected here and standard output only if asked; in a
        /// synchronous run each redirected stream is then read to its end.
        /// </summary>
        internal ConsoleProcessPrototype(string cmd, string args, bool isRedirectingOutput) :
            this(null, cmd, args, null, false, isRedirectingOutput, null, true, null, null, false)
        {
        }

        /// <summary>
        /// Redirects output and error and registers the exit callback, with no line handlers.
        /// </summary>
        internal ConsoleProcessPrototype(string cmd, string args, EventHandler exitedHandler) :
            this(null, cmd, args, null, false, true, null, true, null, exitedHandler, false)
        {
        }

        internal ConsoleProcessPrototype(string cmd, string args, string[] input, bool isRedirectingOutput) :
            this(null, cmd, args, input, true, isRedirectingOutput, null, true, null, null, false)
        {
        }

        /// <summary>
        /// Streams output and error to separate line handlers; input is redirected too but nothing
        /// is written to it here.
        /// </summary>
        internal ConsoleProcessPrototype(string cmd, string args, DataReceivedEventHandler output, DataReceivedEventHandler error) :
            this(null, cmd, args, null, true, true, output, true, error, null, false)
        {
        }

        /// <summary>
        /// Only constructor that sets a working directory without handlers and can show a console;
        /// it also redirects standard input.
        /// </summary>
        internal ConsoleProcessPrototype(string workingDirectory, string cmd, string args, bool useConsole) :
            this(workingDirectory, cmd, args, null, true, false, null, false, null, null, useConsole)
        {
        }

        internal ConsoleProcessPrototype(string workingDirectory, string cmd, string args, DataReceivedEventHandler output, DataReceivedEventHandler error) :
            this(workingDirectory, cmd, args, null, true, true, output, true, error, null, false)
        {
        }

        /// <summary>
        /// The same handler receives lines from both output and error.
        /// </summary>
        internal ConsoleProcessPrototype(string cmd, string args, DataReceivedEventHandler output) :
            this(null, cmd, args, null, true, true, output, true, output, null, false)
        {
        }
    }

    /// <summary>
    /// Wraps one System.Diagnostics.Process started from a prototype; instances are created only by
    /// the two static methods.
    /// </summary>
    internal class ConsoleProcess
    {
        private readonly Process _NetProcess;
        private readonly ConsoleProcessInfo _ProcessInfo;

        private ConsoleProcess(ConsoleProcessPrototype prototype, bool isSynchronized)
        {
            var isRedirectingInput = prototype.IsRedirectingInput;

            // A handler means that stream is read asynchronously, so it must be redirected even if
            // the prototype flag is false.
            var isReadingStdOutAsync = prototype.OutputHandler != null;
            var isReadingStdErrAsync = prototype.ErrorHandler != null;

            var isRedirectingOutput = prototype.IsRedirectingOutput || isReadingStdOutAsync;
            var isRedirectingError = prototype.IsRedirectingError || isReadingStdErrAsync;

            // Example: command "adb" with args "devices" gives "/C adb devices", run by "cmd";
            // empty args leave a trailing space.
            var cmdArgs = $"{DebuggerConstants.CommandConsoleArgs} {prototype.ApplicationCommand} {prototype.ApplicationArgs}";

            // Redirection needs UseShellExecute false, and CreateNoWindow only takes effect when
            // the shell is not used.
            var startInfo = new ProcessStartInfo(DebuggerConstants.CommandConsole, cmdArgs)
            {
                CreateNoWindow = !prototype.ShowConsole,
                UseShellExecute = false,
                RedirectStandardInput = isRedirectingInput,
                RedirectStandardError = isRedirectingError,
                RedirectStandardOutput = isRedirectingOutput,
                WorkingDirectory = prototype.WorkingDirectory
            };

            _NetProcess = new Process {StartInfo = startInfo};

            // Handlers are attached before Start and before reading begins, so the first lines
            // reach them.
            if (prototype.OutputHandler != null)
                _NetProcess.OutputDataReceived += prototype.OutputHandler;
            if (prototype.ErrorHandler != null)
                _NetProcess.ErrorDataReceived += prototype.ErrorHandler;

            var applyExitedHandler = (prototype.ExitedHandler != null);

            if (applyExitedHandler)
            {
                // Without EnableRaisingEvents the Exited event is not raised.
                _NetProcess.EnableRaisingEvents = true;
                _NetProcess.Exited += prototype.ExitedHandler;
            }

            _NetProcess.Start();

            // Background line reading can only begin after Start, once the redirected streams
            // exist.
            if (isRedirectingOutput && prototype.OutputHandler != null)
                _NetProcess.BeginOutputReadLine();
            if (isRedirectingError && prototype.ErrorHandler != null)
                _NetProcess.BeginErrorReadLine();

            if (prototype.StandardInputArgs != null)
            {
                if (!isRedirectingInput)
                {
                    throw new System.InvalidOperationException("StandardInputArgs need RedirectingInput set to true");
                }

                // Lines go out in array order; the input writer stays open and is later exposed as
                // ConsoleProcessInfo.InputStream.
                foreach (var i in prototype.StandardInputArgs)
                {
                    _NetProcess.StandardInput.WriteLine(i);
                }
            }

            // A synchronous run blocks the caller until exit. Meanwhile it reads each redirected
            // stream that no handler reads to its end, so a child cannot stall on a full pipe.
            Task<string> output = null, error = null;
            if (isSynchronized)
            {
                if (isRedirectingOutput && !isReadingStdOutAsync)
                    output = _NetProcess.StandardOutput.ReadToEndAsync();
                if (isRedirectingError && !isReadingStdErrAsync)
                    error = _NetProcess.StandardError.ReadToEndAsync();
                _NetProcess.WaitForExit();
            }

            // Result blocks until each read finishes and yields the full captured text; it stays
            // null for uncaptured streams and in an async run.
            _ProcessInfo = new ConsoleProcessInfo(_NetProcess, isSynchronized, output?.Result, error?.Result);
        }

        /// <summary>
        /// Returns once the child has started; callers wait through the returned info if they need
        /// the exit.
        /// </summary>
        internal static ConsoleProcessInfo executeConsoleCommandAsync(ConsoleProcessPrototype prototype)
        {
            var p = new ConsoleProcess(prototype, false);
            return p._ProcessInfo;
        }

        /// <summary>
        /// Blocks until the child exits; the returned info exposes the captured output and error as
        /// readers.
        /// </summary>
        internal static ConsoleProcessInfo executeConsoleCommand(ConsoleProcessPrototype prototype)
        {
            var p = new ConsoleProcess(prototype, true);
            return p._ProcessInfo;
        }
    }
}
