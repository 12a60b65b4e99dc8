/*
 * Gives callers a handle on a child started by ConsoleProcess: exit code, exit state, waiting,
 * process id and streams. After a synchronous run, captured output and error are exposed as
 * readers over in-memory copies. After an async run those readers are null, and only the input
 * writer is available, when input was redirected. Disposing kills a child that is still running.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace ApkLauncher.Internal
{
    internal sealed class ConsoleProcessInfo : IDisposable
    {
        /// <summary>
        /// Reads text captured during a synchronous run, not the live pipe.
        /// </summary>
        internal readonly StreamReader OutputStream;
        internal readonly StreamReader ErrorStream;
        internal readonly StreamWriter InputStream;
        
        internal readonly bool IsSynchronized;
        
        private readonly Process _Process;

        internal int ExitCode => _Process.ExitCode;
        internal bool HasExited => _Process.HasExited;

        internal void WaitForExit()
        { _Process.WaitForExit(); }

        internal void WaitForExit(int ms)
        { _Process.WaitForExit(ms); }

        /// <summary>
        /// output and error are what a synchronous run read from the redirected streams that no
        /// async handler consumes, or null.
        /// </summary>
        internal ConsoleProcessInfo(Process process, bool isSynchronized, string output, string error)
        {
            _Process = process;

            IsSynchronized = isSynchronized;
            // Shares the live stdin writer, so lines written here reach the running child.
            InputStream = process.StartInfo.RedirectStandardInput ? process.StandardInput : null;
            if (IsSynchronized)
            {
                // Text is encoded as UTF-8 into a MemoryStream and the reader decodes it back, so
                // reading gives the full captured text.
                OutputStream = output != null ? new StreamReader(new MemoryStream(Encoding.UTF8.GetBytes(output))) : null;
                ErrorStream = error != null ? new StreamReader(new MemoryStream(Encoding.UTF8.GetBytes(error))) : null;
            } else
            {
                OutputStream = null;
                ErrorStream = null;
            }
        }

        /// <summary>
        /// Returns 0 when no process is held.
        /// </summary>
        public int getId()
        {
            int result = 0;
            if (this._Process != null)
            {
                result = this._Process.Id;
            }
            return result;
        }

        public void Dispose()
        {
            // Only a child that is still running is killed; an exited one is left alone.
            if (this._Process != null && ! this._Process.HasExited)
            {
                this._Process.Kill();
            }
        }
    }
}
