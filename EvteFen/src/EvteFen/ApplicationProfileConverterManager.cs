/*
 * Finds every class in the executing assembly that GetClasses matches against
 * ApplicationProfileConverter's full name, creates and loads each one, and keeps the loaded
 * converters in one shared list. Conversion runs every converter in that list over a profile
 * directory, so a load method must be called first; with an empty list nothing is converted and
 * false is returned. ConvertOneProfile handles one profile directory and finds its Version.json
 * first. ConvertAllProfiles walks the application directory tree, converts each profile that has a
 * Profile.json, and then deletes directories left without subdirectories, working bottom-up.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Reflection;

    public sealed class ApplicationProfileConverterManager : EvteFenManagerBase
    {
        /// <summary>
        /// Holds the loaded converters in load order, which is also the order they run in. Both
        /// load methods empty it first through UnloadConverters.
        /// </summary>
        private readonly List<ApplicationProfileConverter> _converters = new List<ApplicationProfileConverter>();

        public ApplicationProfileConverterManager(EvteFen evteFen)
            : base(evteFen)
        {
        }

        public Boolean LoadConverters()
        {
            // The outer catch covers failures outside the per-class handling, such as unloading or
            // enumerating classes, and turns them into a false result.
            try
            {
                this.UnloadConverters();

                // The loop body ends with a return, so it runs once.
                while (true)
                {
                    var classFullname = typeof(ApplicationProfileConverter).FullName;

                    foreach (var type in Assembly.GetExecutingAssembly().GetClasses(classFullname))
                    {
                        // Each class has its own try, so a converter that throws while being
                        // created or loaded is logged and skipped, and the rest still load.
                        try
                        {
                            var message = $"Converter loading in {this.GetType().Name}.LoadConverters: '{type.Name}' ...";
                            Tracer.Trace(message);
                            var converter = type.CreateInstance() as ApplicationProfileConverter;
                            if (converter is null)
                            {
                                Tracer.Warning("ApplicationProfileConverter instance could not be created");
                                continue;
                            }

                            // Only converters whose DoLoad succeeds join the list, so a failed
                            // converter is never run or unloaded.
                            if (!converter.DoLoad(this.EvteFen))
                            {
                                Tracer.Warning("ApplicationProfileConverter load failed");
                                continue;
                            }

                            this._converters.Add(converter);
                        }
                        catch (Exception ex)
                        {
                            Tracer.Warning(ex, "ApplicationProfileConverterManager.LoadConverters");
                        }
                    }

                    var messageConverters = $"{this._converters.Count} ApplicationProfileConverter loaded";
                    Tracer.Trace(messageConverters);

                    // True when at least one converter loaded. For example, three classes with one
                    // failed load leave two converters and return true.
                    return this._converters.Count > 0;
                }
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "ApplicationProfileConverterManager.LoadConverters");
            }

            return false;
        }

        /// <summary>
        /// Loads only the converter whose short type name matches converterClassName, ignoring
        /// case. Because everything is unloaded first, a successful call leaves exactly that one
        /// converter in the list.
        /// </summary>
        public Boolean LoadConverter(String converterClassName)
        {
            Tracer.Trace($"ApplicationProfileConverterManager.LoadPlugin: '{converterClassName}' ...");
            this.UnloadConverters();

            while (true)
            {
                var classFullname = typeof(ApplicationProfileConverter).FullName;

                foreach (var type in Assembly.GetExecutingAssembly().GetClasses(classFullname))
                {
                    // Only the first matching type is tried; a failure on it returns false without
                    // looking for a further match.
                    if (type.Name.EqualsNoCase(converterClassName))
                    {
                        Tracer.Trace("ApplicationProfileConverterManager.LoadPlugin: converter class found ...");
                        try
                        {
                            var converter = type.CreateInstance() as ApplicationProfileConverter;
                            if (converter is null)
                            {
                                Tracer.Error("ApplicationProfileConverterManager.LoadPlugin warning: converter instance could not be created ...");
                                return false;
                            }

                            if (!converter.DoLoad(this.EvteFen))
                            {
                                Tracer.Error("ApplicationProfileConverterManager.LoadPlugin warning: converter load failed ...");
                                return false;
                            }

                            this._converters.Add(converter);
                            Tracer.Trace("ApplicationProfileConverterManager.LoadPlugin ok");

                            return true;
                        }
                        catch (Exception ex)
                        {
                            Tracer.Error(ex, "ApplicationProfileConverterManager.LoadPlugin warning");
                        }

                        // Reached only after an exception for the matching class, so that case
                        // also returns false.
                        return false;
                    }
                }

                // Reached when no class name matched.
                Tracer.Error("ApplicationProfileConverterManager.LoadPlugin: converter not found ...");

                return false;
            }
        }

        /// <summary>
        /// Calls DoUnload on each converter and then empties the list. If a DoUnload throws, the
        /// later converters are not unloaded, the list is not cleared, and false is returned.
        /// </summary>
        public Boolean UnloadConverters()
        {
            try
            {
                foreach (var converters in this._converters)
                {
                    converters.DoUnload();
                }

                this._converters.Clear();

                return true;
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, $"ApplicationProfileConverterManager.ConvertProfilesToDefault");
            }

            return false;
        }

        /// <summary>
        /// Returns true only when Version.json is found and loads, and at least one converter
        /// reports a change. A missing or unreadable Version.json, or any exception, gives false.
        /// </summary>
        public Boolean ConvertOneProfile(String profileDirectoryPath, Boolean silentMode)
        {
            var versionFilepath = string.Empty;
            var modified = false;

            try
            {
                Tracer.Verbose($"ConvertProfilesToDefault: convert profiles '{profileDirectoryPath}', silent mode '{silentMode}' ...");
                // Goes up two levels from the profile directory. For example, ".../X/Profiles/P1"
                // becomes ".../X", so ".../X/Version.json" is tried first and
                // ".../X/Profiles/P1/Version.json" second. A path without two parents makes
                // GetDirectoryName return null, so Path.Combine throws, which the catch turns into
                // false.
                var versionProfilesDir = Path.GetDirectoryName(Path.GetDirectoryName(profileDirectoryPath));
                versionFilepath = Path.Combine(versionProfilesDir, "Version.json");
                if (!File.Exists(versionFilepath))
                {
                    versionFilepath = Path.Combine(profileDirectoryPath, "Version.json");
                }

                if (File.Exists(versionFilepath) && SupportedApplicationInfo.TryLoad(versionFilepath, out var applicationInfo))
                {
                    modified = this.ConvertProfile(applicationInfo, profileDirectoryPath, silentMode);
                }

                Tracer.Verbose($"ConvertProfilesToDefault: convert profiles ok, modified: {modified}");
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, "ConvertProfilesToDefault error");
                return false;
            }

            return modified;
        }

        /// <summary>
        /// Every converter runs, even after an earlier one has reported a change, so all of them
        /// can alter the same profile. The result is true if any of them returned true.
        /// </summary>
        private Boolean ConvertProfile(SupportedApplicationInfo applicationInfo, String profileDirectoryPath, Boolean silentMode)
        {
            var modified = false;

            foreach (var converter in this._converters)
            {
                if (converter.DoConvertProfile(applicationInfo, profileDirectoryPath, silentMode))
                {
                    modified = true;
                }
            }

            return modified;
        }

        /// <summary>
        /// Converts first and cleans afterwards, so the cleanup sees the tree as the converters
        /// left it. Exceptions from either step are logged as warnings and not rethrown.
        /// </summary>
        public void ConvertAllProfiles()
        {
            try
            {
                var timeElapsed = new TimeElapsed();

                // The loop body ends with a break, so it runs once.
                while (true)
                {
                    Tracer.Trace("ApplicationProfileConverterManager.ConvertAllProfilesToDefault ...");
                    this.ConvertProfiles();
                    this.CleanDirectories();

                    // The elapsed time is formatted with thousands separators and no decimals; for
                    // example, 12345.6 ms is logged as "12,346 mS".
                    var message = $"ApplicationProfileConverterManager.ConvertAllProfiles ok {timeElapsed.TotalMilliseconds:#,##0} mS";
                    Tracer.Trace(message);

                    break;
                }
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, $"ApplicationProfileConverterManager.ConvertAllProfiles");
            }
        }

        private void ConvertProfiles()
        {
            var modifiedCount = 0;
            var processedCount = 0;

            // The lambda runs synchronously for each profile ForEachProfile passes on, so both
            // counters are final once the call returns. Profiles are converted with silent mode
            // off.
            this.ForEachProfile((supportedApplicationInfo, profileDirectoryPath) =>
            {
                processedCount++;
                modifiedCount += this.ConvertProfile(supportedApplicationInfo, profileDirectoryPath, false) ? 1 : 0;
            }
            );

            var msg = $"{modifiedCount} profiles modified, {processedCount} profiles processed by ApplicationProfileConverterManager.ConvertProfiles";

            Tracer.Trace(msg);
        }

        /// <summary>
        /// Deletes directories in three passes, bottom-up: Profiles folders with no subdirectories,
        /// then application folders with no subdirectories, then device folders with no
        /// subdirectories. Each pass deletes its directories before the next pass enumerates, so a
        /// parent emptied by the previous pass qualifies too.
        /// </summary>
        private void CleanDirectories()
        {
            var directoryPathes = new List<String>();
            var deleteCount = 0;

            while (true)
            {
                var rootDirectoryInfo = new DirectoryInfo(SupportedApplicationHelpers.GetApplicationsDirectoryPath());
                // If the applications root is missing, the method returns without deleting or
                // logging anything.
                if (!rootDirectoryInfo.Exists)
                {
                    return;
                }

                foreach (var deviceDir in rootDirectoryInfo.EnumerateDirectories())
                {
                    foreach (var appDir in deviceDir.EnumerateDirectories())
                    {
                        // Application folders without a Profiles folder are skipped here. A
                        // Profiles folder that still holds a profile subdirectory is kept.
                        if (!appDir.TryGetDirectoryInfo("Profiles", out var di) || di.HasDirectories())
                        {
                            continue;
                        }

                        directoryPathes.Add(di.FullName);
                    }
                }

                DeleteDirectories();

                foreach (var deviceDir in rootDirectoryInfo.EnumerateDirectories())
                {
                    foreach (var appDir in deviceDir.EnumerateDirectories())
                    {
                        // This matches every application folder without subdirectories, not only
                        // those whose Profiles folder was just removed.
                        if (!appDir.HasDirectories())
                        {
                            directoryPathes.Add(appDir.FullName);
                        }
                    }
                }

                DeleteDirectories();

                foreach (var deviceDir in rootDirectoryInfo.EnumerateDirectories())
                {
                    if (!deviceDir.HasDirectories())
                    {
                        directoryPathes.Add(deviceDir.FullName);
                    }
                }

                DeleteDirectories();

                break;
            }

            var msg = $"{deleteCount} directories deleted by ApplicationProfileConverterManager.CleanDirectories";

            Tracer.Trace(msg);

            return;

            // Shares directoryPathes and deleteCount with the enclosing method. It counts only
            // deletions for which IoHelpers.DeleteDirectory returns true, and it empties the list
            // so that each pass starts fresh.
            void DeleteDirectories()
            {
                foreach (var dir in directoryPathes)
                {
                    if (IoHelpers.DeleteDirectory(dir))
                    {
                        deleteCount++;
                    }
                }

                directoryPathes.Clear();
            }
        }

        /// <summary>
        /// Visits the applications root of each supported device type. Under a root, a child folder
        /// is used only if it has a Version.json that loads and a Profiles subfolder; under
        /// Profiles, a folder is passed to the action only if it has a Profile.json. Every profile
        /// in the same folder receives the same loaded application info.
        /// </summary>
        private void ForEachProfile(Action<SupportedApplicationInfo, String> action)
        {
            foreach (var deviceType in SupportedDevices.DeviceTypes)
            {
                var rootDirectoryInfo = new DirectoryInfo(SupportedApplicationHelpers.GetApplicationsDirectoryPath(deviceType));
                if (!rootDirectoryInfo.Exists)
                {
                    continue;
                }

                foreach (var deviceDir in rootDirectoryInfo.EnumerateDirectories())
                {
                    var applicationInfoFilepath = deviceDir.Combine("Version.json");
                    if (!File.Exists(applicationInfoFilepath))
                    {
                        continue;
                    }

                    if (!SupportedApplicationInfo.TryLoad(applicationInfoFilepath, out var supportedApplicationInfo))
                    {
                        continue;
                    }

                    if (!deviceDir.TryGetDirectoryInfo("Profiles", out var profilesDir))
                    {
                        continue;
                    }

                    foreach (var profileDir in profilesDir.EnumerateDirectories())
                    {
                        var profileFilepath = profileDir.Combine("Profile.json");
                        if (!File.Exists(profileFilepath))
                        {
                            continue;
                        }

                        action(supportedApplicationInfo, profileDir.FullName);
                    }
                }
            }
        }
    }
}
