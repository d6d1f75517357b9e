namespace Zalbevan
{
    using System;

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
