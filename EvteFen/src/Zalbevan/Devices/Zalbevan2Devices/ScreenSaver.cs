/*
 * Runs a derived screen saver's blocking SaveScreen on a long-running task and stops it by
 * cancellation. Start creates a token source and launches DoSaveScreen; derived SaveScreen methods
 * wait on the token and return once Stop or Dispose cancels it. Stop must follow Start, since it
 * uses the token source and task that Start sets.
 */
namespace Zalbevan.Devices.Zalbevan2Devices
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;

    public abstract class ScreenSaver : IDisposable
    {
        private CancellationTokenSource _cancellationTokenSource;
        private Task _saveScreenTask;
        private ScreenSaverDevice _device;
        private CancellationToken _cancellationToken;
        private bool _isDisposed;

        protected ScreenSaverDevice Device
        {
            get => this._device;
            private set => this._device = value;
        }

        protected CancellationToken CancellationToken
        {
            get => this._cancellationToken;
            private set => this._cancellationToken = value;
        }

        /// <summary>
        /// The full type name identifies the saver, separately from the human-readable
        /// GetDisplayName.
        /// </summary>
        public string Name => this.GetType().FullName;

        public abstract string GetDisplayName();

        protected abstract void SaveScreen(CancellationToken cancellationToken);

        public virtual Boolean Start()
        {
            Tracer.Trace("ScreenSaver.Start  starting...");

            this._cancellationTokenSource = new CancellationTokenSource();
            this.CancellationToken = this._cancellationTokenSource.Token;

            // LongRunning is requested because SaveScreen blocks its thread for as long as the
            // saver runs.
            this._saveScreenTask = Helpers.StartNewTask(this.DoSaveScreen, this.CancellationToken, TaskCreationOptions.LongRunning);

            Tracer.Trace("ScreenSaver.Start   started");

            return true;
        }

        public virtual Boolean Stop()
        {
            try
            {
                Tracer.Trace("ScreenSaver.Stop  stopping...");

                this._cancellationTokenSource.Cancel();

                // Waits at most one second for SaveScreen to return; on timeout it reports
                // failure, yet the token source is still disposed in finally.
                if (!this._saveScreenTask.Wait(1000))
                {
                    Tracer.Error("ScreenSaver.Stop  failed to stop");
                    return false;
                }

                Tracer.Trace("ScreenSaver.Stop   stopped");

                return true;
            }
            catch (Exception exc)
            {
                Tracer.Error(exc, "ScreenSaver.Stop  error");
                return false;
            }
            finally
            {
                // Start creates a new source each time, so Stop disposes this one whether or not
                // the task finished.
                this._cancellationTokenSource.Dispose();
                this._cancellationTokenSource = null;
            }
        }

        private void DoSaveScreen()
        {
            try
            {
                // Exceptions from the derived SaveScreen are traced here, so the task completes
                // normally instead of faulting.
                this.SaveScreen(this._cancellationTokenSource.Token);
            }
            catch (Exception exc)
            {
                Tracer.Trace("ScreenSaver.Stop  error calling SaveScreen", exc);
            }
        }

        protected virtual void Dispose(Boolean disposing) {
            // Derived class should override Dispose(bool disposing) to free managed and native resource.
        }

        /// <summary>
        /// Does its work once; later calls see _isDisposed and return.
        /// </summary>
        public void Dispose()
        {
            if (!this._isDisposed)
            {
                this._cancellationTokenSource?.Cancel();

                // The task is disposed only if it finished within one second; a task still running
                // is just dropped.
                if (this._saveScreenTask != null && Task.WaitAny(new[] { this._saveScreenTask }, 1000) == 0)
                {
                    this._saveScreenTask.Dispose();
                }
                this._saveScreenTask = null;

                this._cancellationTokenSource?.Dispose();
                this._cancellationTokenSource = null;

                // Derived classes release their own resources, such as timers, after the task and
                // token source are handled.
                this.Dispose(true);

                this._isDisposed = true;
            }
        }
    }
}
