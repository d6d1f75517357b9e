namespace EvteFen
{
    using System;

    /// <summary>File names of an application's folder.</summary>
    public static class ApplicationConstants
    {
        /// <summary>The application's configuration (a <see cref="SupportedApplicationInfo"/>).</summary>
        public const String ApplicationConfigurationFileName = "ApplicationInfo.json";

        /// <summary>The file a profile is stored in, in its profile folder.</summary>
        public const String ApplicationProfileStorageFileName = ApplicationProfileInfo.ProfileFileName;
    }
}
