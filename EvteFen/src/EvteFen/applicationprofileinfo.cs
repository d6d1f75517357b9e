/*
 * Describes one application profile: its name, flags, device type, owning application, native
 * plugins and modification time. It resolves where the profile's info file lives on disk and loads
 * an instance from JSON. The copy constructor can re-target a profile at another
 * SupportedApplication. IsSameAs decides identity from device type, application name and profile
 * name only.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    public class ApplicationProfileInfo
    {
        public const String ProfileFileName = "ProfileInfo.json";

        public String Name { get; set; }

        public ApplicationProfileFlags ProfileFlags { get; set; }

        public String DisplayName { get; set; }

        public String Description { get; set; }

        public DeviceType DeviceType { get; set; }

        public String ApplicationName { get; set; }

        public String NativePluginName { get; set; }

        /// <summary>
        /// This is false for both a null and an empty plugin name.
        /// </summary>
        public Boolean HasNativePlugin => !String.IsNullOrEmpty(this.NativePluginName);

        public List<String> AdditionalNativePluginNames { get; set; } = new List<String>();

        public DateTime LastModifiedTimeUtc { get; set; }

        /// <summary>
        /// The parameterless constructor lets the JSON loader create an instance and fill its
        /// properties.
        /// </summary>
        public ApplicationProfileInfo()
        {
        }

        public ApplicationProfileInfo(String name, String displayName, DeviceType deviceType, String applicationName, String nativePluginName, ApplicationProfileFlags profileFlags)
        {
            this.Name = name;
            // A null display name is stored as "Default", and the copy constructor also passes
            // through this step.
            this.DisplayName = displayName ?? "Default";
            this.DeviceType = deviceType;
            this.ApplicationName = applicationName;
            this.NativePluginName = nativePluginName;
            this.ProfileFlags = profileFlags;
        }

        /// <summary>
        /// When application is given, its device type is used, and its name and native plugin name
        /// are used unless they are null. Otherwise the source profile's values are kept. Display
        /// name, flags, description and modification time always come from the source.
        /// </summary>
        public ApplicationProfileInfo(ApplicationProfileInfo applicationProfileInfo, SupportedApplication application = null)
            : this(
                  applicationProfileInfo.Name,
                  applicationProfileInfo.DisplayName,
                  application?.DeviceType ?? applicationProfileInfo.DeviceType,
                  application?.Name ?? applicationProfileInfo.ApplicationName,
                  application?.NativePluginName ?? applicationProfileInfo.NativePluginName,
                  applicationProfileInfo.ProfileFlags)
        {
            this.Description = applicationProfileInfo.Description;
            // The default plugin name goes into the list before the source profile's additional
            // plugin names are added.
            this.AdditionalNativePluginNames.AddUnique(ServiceStrings.GetDefaultPluginName());
            this.AdditionalNativePluginNames.AddRangeUnique(applicationProfileInfo.AdditionalNativePluginNames);
            this.LastModifiedTimeUtc = applicationProfileInfo.LastModifiedTimeUtc;
        }

        /// <summary>
        /// Display name, flags, plugins and timestamps are ignored, and names match
        /// case-insensitively, so two profiles differing only in case or in display name count as
        /// the same. A null argument gives false.
        /// </summary>
        public Boolean IsSameAs(ApplicationProfileInfo that)
        {
            return that != null
                && this.DeviceType == that.DeviceType
                && this.ApplicationName.EqualsNoCase(that.ApplicationName)
                && this.Name.EqualsNoCase(that.Name);
        }

        /// <summary>
        /// The path is the profiles folder for the device and application, followed by a subfolder
        /// named after the profile.
        /// </summary>
        public static String GetProfileDirectoryPath(DeviceType deviceType, String applicationName, String profileName)
        {
            return Path.Combine(SupportedApplicationHelpers.GetProfilesDirectoryPath(deviceType, applicationName), profileName);
        }

        public String GetProfileInfoFilePath()
        {
            return GetProfileInfoFilePath(this.DeviceType, this.ApplicationName, this.Name);
        }

        public static String GetProfileInfoFilePath(DeviceType deviceType, String applicationName, String profileName)
        {
            // The file name is taken from ProfileInfo.ProfileFileName and placed inside the
            // profile's directory.
            return Path.Combine(GetProfileDirectoryPath(deviceType, applicationName, profileName), ProfileInfo.ProfileFileName);
        }

        public static Boolean TryLoadFromJson(String profileJson, out ApplicationProfileInfo applicationProfileInfo)
        {
            // The out value is cleared first so it is null on the exception path, where the
            // assignment never completes.
            applicationProfileInfo = null;
            try
            {
                Tracer.Verbose("Loading profile from json.");

                applicationProfileInfo = JsonHelpers.DeserializeAnyObject<ApplicationProfileInfo>(profileJson);

                // The deserializer can return null without throwing, so that case is reported as a
                // failure as well.
                if (applicationProfileInfo == null)
                {
                    Tracer.Warning("Profile can't be loaded.");
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                // Exceptions are logged and turned into false, so a caller only needs to check the
                // return value.
                Tracer.Warning(ex, "Profile can't be loaded.");
                return false;
            }
        }
    }
}
