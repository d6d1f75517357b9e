namespace Zalbevan
{
    using System;
    using System.Diagnostics;
    using System.Linq;

    /// <summary>
    /// The application a plugin works with, found by its process name (Windows) or bundle name
    /// (macOS); keyboard shortcuts of the plugin's actions are sent to it.
    /// </summary>
    public class ClientApplication
    {
        // Set by plugins through reflection: 0 when the application takes no keyboard shortcuts.
        private Int32 supportsKeyboard = 1;

        public Plugin Plugin { get; internal set; }

        public String ProcessName => this.GetProcessName();

        public String BundleName => this.GetBundleName();

        protected virtual String GetProcessName() => "";

        protected virtual String GetBundleName() => "";

        /// <summary>
        /// Whether a process is this application (by default: its process or bundle name).
        /// </summary>
        protected virtual Boolean IsProcessNameSupported(String processName)
            => !String.IsNullOrEmpty(processName) && (String.Equals(processName, this.ProcessName, StringComparison.OrdinalIgnoreCase) || String.Equals(processName, this.BundleName, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// IsProcessNameSupported, false when the plugin's code throws.
        /// </summary>
        /// <summary>
        /// The same, for a process known by its name and file (the file's name counts too).
        /// </summary>
        public Boolean IsProcessNameSupportedProxy(String processName, String processFilePath)
            => this.IsProcessNameSupportedProxy(processName)
                || (!String.IsNullOrEmpty(processFilePath) && this.IsProcessNameSupportedProxy(System.IO.Path.GetFileNameWithoutExtension(processFilePath)));

        public Boolean IsProcessNameSupportedProxy(String processName)
        {
            try
            {
                return this.IsProcessNameSupported(processName);
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, $"{this.GetType().Name}.{nameof(this.IsProcessNameSupported)} failed");
                return false;
            }
        }

        /// <summary>
        /// Whether the plugin works with a web page (a browser extension plugin); none by default.
        /// </summary>
        protected virtual Boolean IsBrowserUrlSupported(String browserUrl) => false;

        public Boolean IsBrowserUrlSupportedProxy(String browserUrl)
        {
            try
            {
                return this.IsBrowserUrlSupported(browserUrl);
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, $"{this.GetType().Name}.{nameof(this.IsBrowserUrlSupported)} failed");
                return false;
            }
        }

        /// <summary>
        /// Whether the application is installed on this computer (always for a plugin without
        /// application).
        /// </summary>
        public virtual Boolean IsInstalled()
        {
            var name = this.GetProcessOrBundleName();
            if (String.IsNullOrEmpty(name))
            {
                return true;
            }

            var applications = this.Plugin?.GetNativeMethods()?.GetInstalledApplications();
            return applications != null && applications.Any(a => this.IsProcessNameSupportedProxy(a.ProcessName) || this.IsProcessNameSupportedProxy(a.BundleName));
        }

        /// <summary>
        /// Starts the application: by its bundle name with macOS's open program, otherwise by its
        /// process name. False when there is nothing to start or it cannot be started.
        /// </summary>
        public virtual Boolean Start()
        {
            try
            {
                if (Helpers.IsMacintosh() && !String.IsNullOrEmpty(this.BundleName))
                {
                    using var open = Process.Start(new ProcessStartInfo("open") { ArgumentList = { "-b", this.BundleName }, UseShellExecute = false });
                    return open != null;
                }

                if (String.IsNullOrEmpty(this.ProcessName))
                {
                    return false;
                }

                using var process = Process.Start(new ProcessStartInfo(this.ProcessName) { UseShellExecute = true });
                return process != null;
            }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception || ex is InvalidOperationException)
            {
                Tracer.Warning(ex, $"Application of plugin {this.Plugin?.Name} cannot be started");
                return false;
            }
        }

        /// <summary>
        /// The name the operating system knows the application by (bundle name on macOS).
        /// </summary>
        public String GetProcessOrBundleName() => Helpers.IsMacintosh() && !String.IsNullOrEmpty(this.BundleName) ? this.BundleName : this.ProcessName;

        /// <summary>
        /// True when the application is in the foreground.
        /// </summary>
        public Boolean IsActive()
        {
            var name = this.GetProcessOrBundleName();
            return !String.IsNullOrEmpty(name) && String.Equals(this.Plugin?.GetNativeMethods()?.GetActiveProcessName(), name, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Raised when the application comes to the foreground.
        /// </summary>
        public event EventHandler<EventArgs> ApplicationActivated;

        /// <summary>
        /// Every name the operating system may know the application by: its process name and its
        /// bundle name, those that are set.
        /// </summary>
        public String[] GetProcessOrBundleNames() => Array.FindAll(new[] { this.ProcessName, this.BundleName }, name => !String.IsNullOrEmpty(name));

        protected void OnApplicationActivated() => this.ApplicationActivated?.Invoke(this, EventArgs.Empty);

        public Boolean IsRunning()
        {
            var name = this.GetProcessOrBundleName();
            return !String.IsNullOrEmpty(name) && (this.Plugin?.GetNativeMethods()?.IsProcessRunning(name) ?? false);
        }

        /// <summary>
        /// Brings the application to the foreground; false for a plugin without application.
        /// </summary>
        public Boolean Activate()
        {
            var name = this.GetProcessOrBundleName();
            var nativeMethods = this.Plugin?.GetNativeMethods();
            if (String.IsNullOrEmpty(name) || nativeMethods == null)
            {
                return false;
            }

            nativeMethods.ActivateProcess(name);
            return true;
        }

        /// <summary>
        /// Sends a key with its modifiers; false when the application takes no keyboard input or
        /// the plugin has no native API.
        /// </summary>
        public Boolean SendKeyboardShortcut(KeyboardKey keyboardKey)
        {
            var nativeMethods = this.Plugin?.GetNativeMethods();
            if (this.supportsKeyboard == 0 || nativeMethods == null)
            {
                return false;
            }

            nativeMethods.SendKeyboardShortcut(keyboardKey);
            return true;
        }
    }
}
