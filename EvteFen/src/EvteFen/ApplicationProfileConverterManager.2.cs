/*
 * Finds every class in the running assembly that derives from ApplicationProfileConverter, creates
 * and loads each one, and keeps the loaded converters in a list that the conversion methods then
 * walk. LoadConverters and LoadConverter both unload the current set first, so the list holds
 * either all discovered converters or just the one named converter. ConvertOneProfile and
 * ConvertAllProfiles depend on a load call having filled the list; with an empty list no profile
 * counts as converted. After converting, ConvertAllProfiles removes empty directories under the
 * applications directory in three passes, counting deletions in a DirectoryCleanupState.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace EvteFen
{
    using EvteFen = global::Zalbevan.EvteFen;
    public sealed class ApplicationProfileConverterManager : EvteFenManagerBase
    {
        /// <summary>
        /// Filled by the load methods and emptied by UnloadConverters; converters run in the order
        /// they were added.
        /// </summary>
        readonly List<ApplicationProfileConverter> Converters = new List<ApplicationProfileConverter>();

        public ApplicationProfileConverterManager(EvteFen evteFen) : base(evteFen)
        {
        }

        public bool LoadConverters()
        {
            try
            {
                // Unloading first stops repeated calls from stacking a second instance of each
                // converter.
                this.UnloadConverters();

                var applicationAssembly = Assembly.GetExecutingAssembly();
                var baseTypeName = typeof(ApplicationProfileConverter).FullName;
                foreach (var type in applicationAssembly.GetClasses(baseTypeName))
                {
                    // Each type gets its own try, so a converter whose creation or DoLoad throws
                    // is skipped and the others still load.
                    try
                    {
                        Tracer.Trace($"{this.GetType().Name}: Loading application converter '{type.Name}'...");
                        if (type.CreateInstance() is ApplicationProfileConverter converter)
                        {
                            if (converter.DoLoad(this.EvteFen))
                            {
                                Converters.Add(converter);
                            }
                            else
                            {
                                Tracer.Warning("Plugin failed to load.");
                            }
                        }
                        else
                        {
                            Tracer.Warning("Plugin class instance could not be created");
                        }
                    }
                    catch (Exception e)
                    {
                        Tracer.Warning(e, "Unable to load plugin.");
                    }
                }

                Tracer.Trace($"{this.Converters.Count} application converter(s) loaded.");
                // True when at least one converter loaded; e.g. three classes found, one fails
                // DoLoad → Count is 2, returns true.
                return this.Converters.Count > 0;
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, $"Unable to load application converters.");
            }

            // Reached only when the outer try threw, for example during unloading or type
            // discovery; converters added before the throw stay in the list.
            return false;
        }

        /// <summary>
        /// Loads only the class whose simple type name matches converterClassName, ignoring case.
        /// </summary>
        public bool LoadConverter(string converterClassName)
        {
            Tracer.Trace($"Testing application converter '{converterClassName}'...");
            var baseTypeName = typeof(ApplicationProfileConverter).FullName;

            // Unloading happens before the search, so a name that matches nothing still leaves the
            // manager with no converters.
            this.UnloadConverters();

            var applicationAssembly = Assembly.GetExecutingAssembly();
            foreach (var type in applicationAssembly.GetClasses(baseTypeName))
            {
                if (type.Name.EqualsNoCase(converterClassName))
                {
                    Tracer.Trace("Found!");
                    try
                    {
                        if (type.CreateInstance() is ApplicationProfileConverter converter)
                        {
                            if (converter.DoLoad(this.EvteFen))
                            {
                                Converters.Add(converter);
                                Tracer.Trace("Converter LOADED!");
                                return true;
                            }
                            Tracer.Error("Load failed!");
                        }
                        else
                        {
                            Tracer.Error("Application converter class instance could not be created");
                        }
                    }
                    catch (Exception e)
                    {
                        Tracer.Error(e, "Unable to load application converter.");
                    }

                    // The first matching type decides the result; other types with the same name
                    // are not tried after a failure.
                    return false;
                }
            }

            Tracer.Error("Not found!");
            return false;
        }

        /// <summary>
        /// If any DoUnload throws, Clear is skipped, every converter stays in the list and the
        /// method returns false.
        /// </summary>
        public bool UnloadConverters()
        {
            try
            {
                foreach (var converter in this.Converters)
                {
                    converter.DoUnload();
                }
                this.Converters.Clear();
                return true;
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "Unable to unload all application converters.");
            }

            return false;
        }

        public bool ConvertOneProfile(string profileDirectoryPath, bool silentMode)
        {
            try
            {
                Tracer.Verbose($"Converting profile '{profileDirectoryPath}', silent mode: {silentMode}.");

                // Looks two levels above the profile directory first; e.g.
                // ".../{guid}/Profiles/P1" → ".../{guid}/" plus the configuration file name, the
                // same layout ForEachProfile walks. A root-level path makes GetDirectoryName
                // return null, Path.Combine throw, and the catch return false.
                var applicationConfigFilePath = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(profileDirectoryPath)), ApplicationConstants.ApplicationConfigurationFileName);
                if (!File.Exists(applicationConfigFilePath))
                {
                    // Fallback: a configuration file stored inside the profile directory itself.
                    applicationConfigFilePath = Path.Combine(profileDirectoryPath, ApplicationConstants.ApplicationConfigurationFileName);
                }

                var converted = false;
                // Without a file or a loadable configuration, no converter is called and the
                // result stays false.
                if (File.Exists(applicationConfigFilePath))
                {
                    if (SupportedApplicationInfo.TryLoad(applicationConfigFilePath, out var info))
                    {
                        converted = this.ConvertProfile(info, profileDirectoryPath, silentMode);
                    }
                }

                Tracer.Verbose($"Profile conversion result = {converted}");
                return converted;
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, "Unable to convert profile.");
            }

            return false;
        }

        /// <summary>
        /// Every converter runs whatever earlier ones returned; the result is true if any of them
        /// reported a conversion.
        /// </summary>
        bool ConvertProfile(SupportedApplicationInfo applicationInfo, string profileDirectoryPath, bool silentMode)
        {
            var convertedProfile = false;
            foreach (var converter in Converters)
            {
                if (converter.DoConvertProfile(applicationInfo, profileDirectoryPath, silentMode))
                {
                    convertedProfile = true;
                }
            }

            return convertedProfile;
        }

        public void ConvertAllProfiles()
        {
            try
            {
                var timeElapsed = new TimeElapsed();
                Tracer.Trace("Conversion started...");

                // Both steps share one try, so an exception during conversion skips the directory
                // cleanup.
                this.ConvertProfiles();
                this.CleanDirectories();

                Tracer.Trace($"Conversion completed. Execution time: {timeElapsed.TotalMilliseconds} millisecond(s).");
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, $"Unable to convert profiles.");
            }
        }

        /// <summary>
        /// A struct, so DeleteDirectories takes it by ref; otherwise each DeletedCount increment
        /// would be lost on return.
        /// </summary>
        struct DirectoryCleanupState
        {
            public List<string> PathsToDelete;
            public int DeletedCount;
        }

        void ConvertProfiles()
        {
            var convertedCount = 0;
            var addCount = 0;
            // Profiles are always converted with silentMode false here.
            this.ForEachProfile((applicationInfo, profileDirectoryPath) =>
            {
                addCount++;
                if (this.ConvertProfile(applicationInfo, profileDirectoryPath, false))
                {
                    convertedCount++;
                }
            });
            // E.g. five profiles visited, two converted → "2 profile(s) converted out of 5".
            Tracer.Trace($"{convertedCount} profile(s) converted out of {addCount}.");
        }

        /// <summary>
        /// Works bottom-up: removing empty "data.lp5" directories can leave a device-type directory
        /// empty for the second pass, which can then leave a GUID directory empty for the third.
        /// Paths are gathered first and deleted only after each enumeration finishes.
        /// </summary>
        void CleanDirectories()
        {
            var info = new DirectoryCleanupState
            {
                PathsToDelete = new List<string>(),
                DeletedCount = 0
            };

            // Uses the overload without a device type, unlike ForEachProfile, which takes one per
            // device type.
            var applicationsDirectoryInfo = new DirectoryInfo(SupportedApplicationHelpers.GetApplicationsDirectoryPath());
            if (!applicationsDirectoryInfo.Exists)
            {
                return;
            }

            //Application GUID
            //Device Type
            //Has childern?
            foreach (var guidDirectoryInfo in applicationsDirectoryInfo.EnumerateDirectories())
            {
                foreach (var deviceTypeDirectoryInfo in guidDirectoryInfo.EnumerateDirectories())
                {
                    // A device-type directory without a "data.lp5" child adds nothing in this
                    // pass.
                    if (deviceTypeDirectoryInfo.TryGetDirectoryInfo("data.lp5", out var dataDirectoryInfo))
                    {
                        // Only a "data.lp5" directory with no subdirectories is queued.
                        if (!dataDirectoryInfo.HasDirectories())
                        {
                            info.PathsToDelete.Add(dataDirectoryInfo.FullName);
                        }
                    }
                }
            }

            DeleteDirectories(ref info);

            //Application GUID
            //Has childern?
            foreach (var guidDirectoryInfo in applicationsDirectoryInfo.EnumerateDirectories())
            {
                foreach (var deviceTypeDirectoryInfo in guidDirectoryInfo.EnumerateDirectories())
                {
                    // Any device-type directory without subdirectories is queued, not just ones
                    // emptied by the previous pass.
                    if (!deviceTypeDirectoryInfo.HasDirectories())
                    {
                        info.PathsToDelete.Add(deviceTypeDirectoryInfo.FullName);
                    }
                }
            }

            DeleteDirectories(ref info);

            //Application GUID
            foreach (var guidDirectoryInfo in applicationsDirectoryInfo.EnumerateDirectories())
            {
                if (!guidDirectoryInfo.HasDirectories())
                {
                    info.PathsToDelete.Add(guidDirectoryInfo.FullName);
                }
            }

            DeleteDirectories(ref info);

            Tracer.Trace($"{info.DeletedCount} directorie(s) deleted.");
        }

        /// <summary>
        /// Visits profiles per device type: a GUID directory needs a configuration file that loads
        /// and a "Profiles" subdirectory, or it is skipped silently. Within it, the action runs
        /// only for profile directories that contain the profile storage file.
        /// </summary>
        void ForEachProfile(Action<SupportedApplicationInfo, string> action)
        {
            foreach (var deviceType in SupportedDevices.DeviceTypes)
            {
                var applicationsDirectoryInfo = new DirectoryInfo(SupportedApplicationHelpers.GetApplicationsDirectoryPath(deviceType));
                if (!applicationsDirectoryInfo.Exists)
                {
                    continue;
                }

                foreach (var guidDirectoryInfo in applicationsDirectoryInfo.EnumerateDirectories())
                {
                    var applicationConfigFilePath = guidDirectoryInfo.Combine(ApplicationConstants.ApplicationConfigurationFileName);
                    if (!File.Exists(applicationConfigFilePath))
                    {
                        continue;
                    }

                    if (!SupportedApplicationInfo.TryLoad(applicationConfigFilePath, out var applicationInfo))
                    {
                        continue;
                    }

                    if (!guidDirectoryInfo.TryGetDirectoryInfo("Profiles", out var profilesDirectoryInfo))
                    {
                        continue;
                    }

                    foreach (var profileDirectoryInfo in profilesDirectoryInfo.EnumerateDirectories())
                    {
                        if (File.Exists(profileDirectoryInfo.Combine(ApplicationConstants.ApplicationProfileStorageFileName)))
                        {
                            action(applicationInfo, profileDirectoryInfo.FullName);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Counts only deletions IoHelpers reports as successful, then clears the list either way
        /// so the next pass starts empty; failed paths are not retried.
        /// </summary>
        static void DeleteDirectories(ref DirectoryCleanupState info)
        {
            foreach (var directoryPath in info.PathsToDelete)
            {
                if (IoHelpers.DeleteDirectory(directoryPath))
                {
                    info.DeletedCount++;
                }
            }

            info.PathsToDelete.Clear();
        }
    }
}
