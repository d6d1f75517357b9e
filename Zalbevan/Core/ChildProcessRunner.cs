/*
 * Starts a helper program as a child process and can restart it each time it ends. Start builds
 * the start info once and stores it with the flags, and StartProcess creates the process from them
 * for the first start and for each restart. OnProcessExited handles the exit event: it waits
 * briefly, checks KeepRunning and whether the ended process is still the current one, and then
 * starts a new one. Stop clears KeepRunning and the current process under the same lock, so that
 * an exit handled afterwards does not restart. ProcessStartCompleted is raised after every start
 * attempt, whether it succeeded or not.
 */
namespace Zalbevan
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.IO;
    using System.Threading;

    [Flags]
    public enum ChildProcessRunnerFlags
    {
        None = 0,

        /// <summary>Stopping also ends the processes that the child started.</summary>
        KillPluginChildren = 1
    }

    public class ChildProcessRunnerStartCompletedEventArgs : EventArgs
    {
        public ChildProcessRunnerStartCompletedEventArgs(Boolean started, Boolean cancelledByUser)
        {
            this.Started = started;
            this.CancelledByUser = cancelledByUser;
        }

        public Boolean Started { get; }

        /// <summary>The user refused the administrator rights the start asked for.</summary>
        public Boolean CancelledByUser { get; }
    }

    /// <summary>
    /// Runs a helper program as a child process and, while KeepRunning is set, starts it again when it ends.
    /// A .dll is run by the dotnet host. The child's output and error lines are passed on as events.
    /// </summary>
    public class ChildProcessRunner : IDisposable
    {
        /// <summary>
        /// The pause between a child ending and its restart, in milliseconds.
        /// </summary>
        private const Int32 RestartDelayMilliseconds = 1000;

        /// <summary>
        /// A start failing with a Win32Exception whose native code equals this value is reported as
        /// CancelledByUser.
        /// </summary>
        private const Int32 ErrorCancelled = 1223;

        private readonly Object _syncObject = new Object();

        private Process _process;

        private ProcessStartInfo _startInfo;

        private ChildProcessRunnerFlags _flags;

        public ChildProcessRunner(Boolean keepRunning = true) => this.KeepRunning = keepRunning;

        public event EventHandler<ChildProcessRunnerStartCompletedEventArgs> ProcessStartCompleted;

        public event DataReceivedEventHandler OutputDataReceived;

        public event DataReceivedEventHandler ErrorDataReceived;

        public Boolean KeepRunning { get; set; }

        /// <summary>Start with administrator rights (Windows asks the user; elsewhere the program runs as the user).</summary>
        public Boolean AdminRightsRequired { get; set; }

        public Boolean IsRunning
        {
            get
            {
                lock (this._syncObject)
                {
                    return this._process != null && !this._process.HasExited;
                }
            }
        }

        public Int32 ProcessId
        {
            get
            {
                lock (this._syncObject)
                {
                    // Returns -1 when there is no process or it has ended.
                    return this._process != null && !this._process.HasExited ? this._process.Id : -1;
                }
            }
        }

        public Boolean Start(String filePath, String arguments, ProcessWindowStyle windowStyle, IDictionary<String, String> environmentVariables = null, ChildProcessRunnerFlags flags = ChildProcessRunnerFlags.None)
        {
            // The child runs in the folder of its file. GetDirectoryName returns null for a root
            // path, and that case becomes an empty working directory.
            var startInfo = new ProcessStartInfo { WindowStyle = windowStyle, WorkingDirectory = Path.GetDirectoryName(filePath) ?? "" };
            if (filePath.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
            {
                startInfo.FileName = "dotnet";
                // The path comes first, wrapped in Helpers.Quote so spaces survive, and a space
                // and the arguments follow only when the arguments are non-empty.
                startInfo.Arguments = Helpers.Quote + filePath + Helpers.Quote + (String.IsNullOrEmpty(arguments) ? "" : " " + arguments);
            }
            else
            {
                startInfo.FileName = filePath;
                startInfo.Arguments = arguments ?? "";
            }

            if (this.AdminRightsRequired && Helpers.IsWindows())
            {
                // The runas verb needs shell execution. Shell execution cannot redirect output or
                // set Environment, so in this case the output events never fire and
                // environmentVariables is ignored.
                startInfo.UseShellExecute = true;
                startInfo.Verb = "runas";
            }
            else
            {
                startInfo.UseShellExecute = false;
                startInfo.RedirectStandardOutput = true;
                startInfo.RedirectStandardError = true;
                if (environmentVariables != null)
                {
                    foreach (var pair in environmentVariables)
                    {
                        startInfo.Environment[pair.Key] = pair.Value;
                    }
                }
            }

            lock (this._syncObject)
            {
                // Stored so that restarts in OnProcessExited reuse the same start info and flags.
                this._startInfo = startInfo;
                this._flags = flags;
            }

            return this.StartProcess();
        }

        public void Stop()
        {
            Process process;
            lock (this._syncObject)
            {
                // Start does not set KeepRunning back to true, so after Stop a new Start runs the
                // child once unless the caller sets KeepRunning again. Nulling _process here makes
                // OnProcessExited ignore the exit of the killed process.
                this.KeepRunning = false;
                process = this._process;
                this._process = null;
            }

            if (process == null)
            {
                return;
            }

            try
            {
                if (!process.HasExited)
                {
                    // Kill(true) ends the whole process tree. WaitForExit is bounded at 5 seconds,
                    // so Stop cannot hang on a child that does not exit. Both calls can throw if
                    // the process ended in the meantime, and that is only logged as a warning.
                    process.Kill((this._flags & ChildProcessRunnerFlags.KillPluginChildren) != 0);
                    process.WaitForExit(5000);
                }
            }
            catch (Exception ex) when (ex is InvalidOperationException || ex is Win32Exception)
            {
                Tracer.Warning(ex, $"Cannot stop child process {this._startInfo?.FileName}");
            }
            finally
            {
                process.Dispose();
            }
        }

        public void Dispose() => this.Stop();

        private Boolean StartProcess()
        {
            Process process = null;
            var cancelledByUser = false;
            try
            {
                // Creation and assignment share the lock so that an Exited event arriving early
                // waits until _process holds this process. Without that, OnProcessExited would
                // treat it as a stale process and never restart it.
                lock (this._syncObject)
                {
                    process = new Process { StartInfo = this._startInfo, EnableRaisingEvents = true };
                    process.OutputDataReceived += (sender, e) => this.OutputDataReceived?.Invoke(this, e);
                    process.ErrorDataReceived += (sender, e) => this.ErrorDataReceived?.Invoke(this, e);
                    process.Exited += this.OnProcessExited;
                    process.Start();
                    // Line reading is started only when output is redirected. In the runas case
                    // nothing is redirected and the Begin calls would throw.
                    if (this._startInfo.RedirectStandardOutput)
                    {
                        process.BeginOutputReadLine();
                        process.BeginErrorReadLine();
                    }

                    this._process = process;
                }

                Tracer.Trace($"Child process {this._startInfo.FileName} {this._startInfo.Arguments} started, id {process.Id}");
            }
            catch (Exception ex) when (ex is Win32Exception || ex is InvalidOperationException || ex is IOException)
            {
                cancelledByUser = ex is Win32Exception win32Exception && win32Exception.NativeErrorCode == ErrorCancelled;
                Tracer.Error(ex, $"Cannot start child process {this._startInfo.FileName} {this._startInfo.Arguments}");
                // A failed start leaves _process unchanged. A failed restart is reported through
                // ProcessStartCompleted but not retried, because no further exit event comes.
                process?.Dispose();
                process = null;
            }

            this.ProcessStartCompleted?.Invoke(this, new ChildProcessRunnerStartCompletedEventArgs(process != null, cancelledByUser));
            return process != null;
        }

        private void OnProcessExited(Object sender, EventArgs e)
        {
            lock (this._syncObject)
            {
                if (sender != this._process)
                {
                    return;
                }
            }

            Tracer.Trace($"Child process {this._startInfo.FileName} ended");
            if (!this.KeepRunning)
            {
                return;
            }

            Thread.Sleep(RestartDelayMilliseconds);
            lock (this._syncObject)
            {
                // Checked again after the sleep, because Stop or a new Start may have run during
                // the delay.
                if (!this.KeepRunning || sender != this._process)
                {
                    return;
                }

                this._process.Dispose();
                this._process = null;
            }

            this.StartProcess();
        }
    }
}
