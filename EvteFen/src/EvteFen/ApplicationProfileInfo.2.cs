/*
 * Holds the descriptive data of one application profile and locates its ProfileInfo.json on disk.
 * The file path is built in steps: the application's profiles directory, joined with the profile
 * name, joined with the file name. TryLoadFromJson builds an instance from JSON text. The copying
 * constructor clones another instance and can move it onto a different supported application.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Generic;
    using System.IO;

    public class ApplicationProfileInfo
    {
        public const String ProfileFileName = "ProfileInfo.json";

        private List<String> _additionalNativePluginNames = new List<String>();

        public ApplicationProfileInfo()
        {
        }

        public ApplicationProfileInfo(String name, String displayName, DeviceType deviceType, String applicationName, String nativePluginName, ApplicationProfileFlags profileFlags)
        {
            this.Name = name;
            // A null display name becomes "(unknown)". The other strings are stored as given and
            // may be null.
            this.DisplayName = displayName ?? "(unknown)";
            this.DeviceType = deviceType;
            this.ApplicationName = applicationName;
            this.NativePluginName = nativePluginName;
            this.ProfileFlags = profileFlags;
        }

        /// <summary>
        /// Device type, application name and native plugin name come from the given application
        /// when one is passed, and from the source otherwise. Name, display name and flags always
        /// come from the source.
        /// </summary>
        public ApplicationProfileInfo(ApplicationProfileInfo applicationProfileInfo, SupportedApplication application = null)
            : this(applicationProfileInfo.Name, applicationProfileInfo.DisplayName, application?.DeviceType ?? applicationProfileInfo.DeviceType, application?.Name ?? applicationProfileInfo.ApplicationName, application?.NativePluginName ?? applicationProfileInfo.NativePluginName, applicationProfileInfo.ProfileFlags)
        {
            this.Description = applicationProfileInfo.Description;
            // The default plugin name is put into the list before the source's additional plugin
            // names.
            this.AdditionalNativePluginNames.AddUnique(ServiceStrings.GetDefaultPluginName());
            this.AdditionalNativePluginNames.AddRangeUnique(applicationProfileInfo.AdditionalNativePluginNames);
            this.LastModifiedTimeUtc = applicationProfileInfo.LastModifiedTimeUtc;
        }

        public string Name { get; set; }

        public ApplicationProfileFlags ProfileFlags { get; set; }

        public string DisplayName { get; set; }

        public string Description { get; set; }

        public DeviceType DeviceType { get; set; }

        public String ApplicationName { get; set; }

        public String NativePluginName { get; set; }

        /// <summary>
        /// False for both a null and an empty plugin name.
        /// </summary>
        public Boolean HasNativePlugin => !String.IsNullOrEmpty(this.NativePluginName);

        public List<String> AdditionalNativePluginNames
        {
            get => this._additionalNativePluginNames;
            set => this._additionalNativePluginNames = value;
        }

        public DateTime LastModifiedTimeUtc { get; set; }

        /// <summary>
        /// A profile's identity is its device type plus its application and profile names, with the
        /// names compared ignoring case. Description, flags, plugins and modification time take no
        /// part in the check.
        /// </summary>
        public Boolean IsSameAs(ApplicationProfileInfo that)
        {
            return that != null && this.DeviceType == that.DeviceType && this.ApplicationName.EqualsNoCase(that.ApplicationName) && this.Name.EqualsNoCase(that.Name);
        }

        public static string GetProfileDirectoryPath(DeviceType deviceType, string applicationName, string profileName)
        {
            // Example: for profile name "Edit", this is the application's profiles directory with
            // "Edit" appended as a sub-path.
            return Path.Combine(SupportedApplicationHelpers.GetProfilesDirectoryPath(deviceType, applicationName), profileName);
        }

        public string GetProfileInfoFilePath()
        {
            return GetProfileInfoFilePath(this.DeviceType, this.ApplicationName, this.Name);
        }

        public static string GetProfileInfoFilePath(DeviceType deviceType, string applicationName, string profileName)
        {
            return Path.Combine(GetProfileDirectoryPath(deviceType, applicationName, profileName), "ProfileInfo.json");
        }

        /// <summary>
        /// The out value is set to null first, so it stays null whenever false is returned.
        /// Exceptions from deserialization are caught and logged, and false is returned.
        /// </summary>
        public static bool TryLoadFromJson(string profileJson, out ApplicationProfileInfo applicationProfileInfo)
        {
            Boolean success;

            applicationProfileInfo = null;

            try
            {
                Tracer.Verbose("Loading bundle profile info.");

                applicationProfileInfo = JsonHelpers.DeserializeAnyObject<ApplicationProfileInfo>(profileJson);

                // A successful parse that yields null, such as the JSON text "null", is still
                // treated as a failure.
                success = applicationProfileInfo != null;

                if (!success)
                {
                    Tracer.Warning("Failed to load bundle profile info from json.");
                }
            }
            catch (Exception e)
            {
                Tracer.Warning(e, "Failed to load bundle profile info from json.");
                success = false;
            }

            return success;
        }
    }
}
