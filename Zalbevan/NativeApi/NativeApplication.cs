namespace Zalbevan
{
    using System;

    /// <summary>
    /// An installed or running application as the native layer reports it. On Windows it is known
    /// by its process name, on macOS by its bundle identifier (BundleName).
    /// </summary>
    public class NativeApplication
    {
        public NativeApplication(String displayName, String processName, String bundleName, Byte[] icon, String executablePath, String description, String iconFilePath)
        {
            this.DisplayName = displayName;
            this.ProcessName = processName;
            this.BundleName = bundleName;
            this.Icon = icon;
            this.ExecutablePath = executablePath;
            this.Description = description;
            this.IconFilePath = iconFilePath;
        }

        public String DisplayName { get; }

        public String ProcessName { get; }

        public String BundleName { get; }

        public Byte[] Icon { get; }

        /// <summary>The executable, or on macOS the application bundle's path.</summary>
        public String ExecutablePath { get; }

        public String Description { get; }

        /// <summary>The file the icon was read from.</summary>
        public String IconFilePath { get; }

        /// <summary>
        /// What the "run application" action opens for this application: its path, or its bundle
        /// identifier when the path is not known.
        /// </summary>
        public String ExecuteApplicationActionParameter => this.GetExecutablePathOrBundleName();

        public String GetProcessOrBundleName() => String.IsNullOrEmpty(this.ProcessName) ? this.BundleName : this.ProcessName;

        public String GetExecutablePathOrBundleName() => String.IsNullOrEmpty(this.ExecutablePath) ? this.BundleName : this.ExecutablePath;

        public override String ToString() => $"{this.DisplayName} ({this.GetProcessOrBundleName()})";
    }
}
