/*
 * Reading goes through one generic TryLoad, so SupportedApplication can read its file as itself,
 * profiles list included, while Load and the public TryLoad return only the base type. Writing
 * goes through SaveTo, which copies the fields into a plain SupportedApplicationInfo, so members
 * added by a subclass are not written to the configuration file. Read and write errors are traced
 * and reported as false or null, never thrown.
 */
namespace EvteFen
{
    using System;
    using System.IO;

    using Newtonsoft.Json;

    /// <summary>
    /// What the service keeps about one application of one device type, in the application's
    /// configuration file (and as "app/info.json" in a profile archive): its names, the plugin that
    /// serves it, the process or bundle it stands for, whether it is enabled, its default profile and
    /// its modes.
    /// </summary>
    public class SupportedApplicationInfo
    {
        public String Name { get; set; }

        public String DisplayName { get; set; }

        public String Description { get; set; }

        public DeviceType DeviceType { get; set; }

        public String NativePluginName { get; set; }

        public String ProcessOrBundleName { get; set; }

        /// <summary>
        /// A file without this field loads as enabled, because Newtonsoft leaves the initializer's
        /// value when a property is absent.
        /// </summary>
        public Boolean IsEnabled { get; set; } = true;

        public String DefaultProfileName { get; set; }

        /// <summary>
        /// Modes is never null after construction or a successful load.
        /// </summary>
        public ApplicationMode[] Modes { get; set; } = Array.Empty<ApplicationMode>();

        /// <summary>
        /// Derived from NativePluginName, so it is kept out of the JSON.
        /// </summary>
        [JsonIgnore]
        public Boolean HasNativePlugin => !String.IsNullOrEmpty(this.NativePluginName);

        /// <summary>Null when the application has no readable configuration file.</summary>
        public static SupportedApplicationInfo Load(DeviceType deviceType, String applicationName)
            => TryLoad(SupportedApplicationHelpers.GetApplicationConfigurationFilePath(deviceType, applicationName), out var applicationInfo) ? applicationInfo : null;

        public static Boolean TryLoad(String applicationConfigurationFilePath, out SupportedApplicationInfo applicationInfo)
            => TryLoad<SupportedApplicationInfo>(applicationConfigurationFilePath, out applicationInfo);

        protected static Boolean TryLoad<T>(String applicationConfigurationFilePath, out T applicationInfo) where T : SupportedApplicationInfo
        {
            applicationInfo = null;
            try
            {
                // A missing file is an ordinary "no application" case and is not traced.
                if (!File.Exists(applicationConfigurationFilePath))
                {
                    return false;
                }

                applicationInfo = JsonConvert.DeserializeObject<T>(File.ReadAllText(applicationConfigurationFilePath));
                // A file containing JSON null, or an object without a Name, is rejected. A Name is
                // what every path under the applications root depends on.
                if (applicationInfo == null || String.IsNullOrEmpty(applicationInfo.Name))
                {
                    Tracer.Warning($"SupportedApplicationInfo.TryLoad: '{applicationConfigurationFilePath}' holds no application");
                    applicationInfo = null;
                    return false;
                }

                // This covers a file that states "Modes": null, which would otherwise override the
                // initializer.
                applicationInfo.Modes ??= Array.Empty<ApplicationMode>();
                return true;
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, $"SupportedApplicationInfo.TryLoad: cannot read '{applicationConfigurationFilePath}'");
                applicationInfo = null;
                return false;
            }
        }

        /// <summary>Writes the application's configuration (not its profiles) to the given file.</summary>
        public Boolean SaveTo(String filePath)
        {
            try
            {
                IoHelpers.EnsureFileDirectoryExists(filePath);
                // The new object's type keeps subclass members such as Profiles out of the file.
                // The Modes array is shared with this instance, not copied.
                var info = new SupportedApplicationInfo
                {
                    Name = this.Name,
                    DisplayName = this.DisplayName,
                    Description = this.Description,
                    DeviceType = this.DeviceType,
                    NativePluginName = this.NativePluginName,
                    ProcessOrBundleName = this.ProcessOrBundleName,
                    IsEnabled = this.IsEnabled,
                    DefaultProfileName = this.DefaultProfileName,
                    Modes = this.Modes,
                };
                // The file is overwritten whole, as indented JSON.
                File.WriteAllText(filePath, JsonConvert.SerializeObject(info, Formatting.Indented));
                return true;
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, $"SupportedApplicationInfo.SaveTo: cannot write '{filePath}'");
                return false;
            }
        }
    }
}
