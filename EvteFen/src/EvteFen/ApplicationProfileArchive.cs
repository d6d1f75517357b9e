/*
 * Reads, extracts and builds zip packages that hold one application profile. Instance methods read
 * entries from the archive named at construction (application info, profile JSON, package
 * metadata), and extract it either into a profile directory or into a temporary directory. The
 * static Create builds such an archive from a live profile and application. Nearly every method
 * catches exceptions, logs a warning and returns false or null rather than throwing;
 * TryExtractProfile is the exception and relies on the methods it calls to catch their own
 * failures. TryExtractProfile chains ReadProfile, ExtractToDirectory and SaveFile in that order
 * and stops at the first failure.
 */
namespace EvteFen
{
    using System;
    using System.IO;
    using System.IO.Compression;
    using EvteFen = global::Zalbevan.EvteFen;

    public class ApplicationProfileArchive
    {
        /// <summary>
        /// Path of the zip archive. It is not checked here; each method opens the file anew.
        /// </summary>
        private readonly String _fileName;

        public ApplicationProfileArchive(String fileName)
        {
            this._fileName = fileName;
        }

        public Boolean TryReadApplicationInfo(out SupportedApplicationInfo applicationInfo)
        {
            // Set to null first so that every failing path, including the catch, leaves the out
            // value null.
            applicationInfo = null;

            try
            {
                var jsonText = ZipHelpers.ExtractTextFile(this._fileName, "app/info.json");
                if (jsonText == null)
                {
                    Tracer.Warning("ApplicationProfileArchive.TryReadApplicationName: Info not found");
                    return false;
                }

                applicationInfo = JsonHelper.DeserializeObject<SupportedApplicationInfo>(jsonText);
                if (applicationInfo == null)
                {
                    return false;
                }

                // A deserialized name that fails the directory-name check is discarded, so callers
                // never receive an info object with an invalid name.
                if (!ApplicationProfile.IsValidDirectoryName(applicationInfo.Name))
                {
                    Tracer.Warning($@"ApplicationProfileArchive.TryReadApplicationInfo: Invalid application name '{applicationInfo.Name}'");
                    applicationInfo = null;
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, $@"ApplicationProfileArchive.TryReadApplicationInfo: {this._fileName}");
                return false;
            }
        }

        public Boolean TryReadProfileInfo(out ApplicationProfileInfo applicationProfileInfo)
        {
            applicationProfileInfo = null;

            try
            {
                var jsonText = ZipHelpers.ExtractTextFile(this._fileName, ApplicationProfile.ProfileFileName);
                if (jsonText == null)
                {
                    Tracer.Warning("ApplicationProfileArchive.TryReadProfileInfo: Info not found");
                    return false;
                }

                // Both the result and the out value come from TryLoadFromJson; only errors from
                // opening or reading the zip reach the catch below.
                return ApplicationProfileInfo.TryLoadFromJson(jsonText, out applicationProfileInfo);
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, $@"ApplicationProfileArchive.TryReadProfileInfo: {this._fileName}");
                return false;
            }
        }

        public ApplicationProfile ReadProfile()
        {
            try
            {
                var jsonText = ZipHelpers.ExtractTextFile(this._fileName, ApplicationProfile.ProfileFileName);
                if (jsonText == null)
                {
                    Tracer.Warning("ApplicationProfileArchive.ReadProfile: Profile not found");
                    return null;
                }

                var profile = ApplicationProfile.LoadFromJson(jsonText);
                // Package metadata is optional. When it is absent or unreadable, PackageName and
                // PackageVersion keep whatever the profile JSON held.
                if (LibraryPackageMetadata.TryReadFromPackage(this._fileName, out var packageMetadata))
                {
                    profile.PackageName = packageMetadata.Name;
                    profile.PackageVersion = packageMetadata.Version;
                }

                return profile;
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, $@"ApplicationProfileArchive.ReadProfile: {this._fileName}");
                return null;
            }
        }

        public Boolean ExtractToDirectory(String directoryPath)
        {
            try
            {
                // Any existing contents are removed first so the directory ends up holding only
                // the archive's files. A failed or throwing extraction removes the directory
                // again, so no partial extraction stays behind.
                IoHelpers.DeleteDirectory(directoryPath);
                if (!ZipHelpers.ExtractToDirectory(this._fileName, directoryPath))
                {
                    IoHelpers.DeleteDirectory(directoryPath);
                    return false;
                }

                // A placeholder file that may come from the archive is dropped after extraction.
                IoHelpers.DeleteFile(Path.Combine(directoryPath, ".gitkeep"));

                return true;
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, $"ApplicationProfileArchive.ExtractToDirectory: '{this._fileName}'");
                IoHelpers.DeleteDirectory(directoryPath);
                return false;
            }
        }

        public ApplicationProfile ExtractProfile(DeviceType deviceType)
        {
            return this.TryExtractProfile(deviceType, out var profile) ? profile : null;
        }

        public Boolean TryExtractProfile(DeviceType deviceType, out ApplicationProfile profile)
        {
            profile =  this.ReadProfile();
            if (profile == null)
            {
                return false;
            }

            // replace the profile name with a new GUID
            profile.Name =  Helpers.NewGuid();

            // The caller's device type replaces the one stored in the archive.
            profile.DeviceType = deviceType;

            // Taken only after the name and device type are changed, so the path reflects the new
            // values rather than the archived ones.
            var profileDirectoryPath = profile.GetProfileDirectoryPath();
            if (!this.ExtractToDirectory(profileDirectoryPath))
            {
                profile = null;
                return false;
            }

            // Writes the renamed profile over the profile JSON that was just extracted.
            if (!profile.SaveFile())
            {
                profile = null;
                return false;
            }

            return true;
        }

        /// <summary>
        /// On success the caller owns the returned temporary directory and must dispose it;
        /// profileDirectoryPath points inside it. On any failure the directory is disposed, null is
        /// returned and the out path is either null or refers to the disposed directory.
        /// </summary>
        public TemporaryDirectory ExtractToTemporaryDirectory(EvteFen evteFen, out String profileDirectoryPath)
        {
            profileDirectoryPath = null;

            var tempDirectory = new TemporaryDirectory();
            try
            {
                var profile = this.ReadProfile();
                if (profile == null)
                {
                    tempDirectory.Dispose();
                    return null;
                }

                var profileDirectoryName = tempDirectory.MakeFilePath(ApplicationProfileDatabase.ExtractedProfilesDirectoryName);
                // A profile with no name is extracted straight into the extracted-profiles folder;
                // otherwise into a subfolder named after it. A null result from CombinePathSafe is
                // treated as failure.
                profileDirectoryPath = String.IsNullOrEmpty(profile.Name) ? profileDirectoryName : IoHelpers.CombinePathSafe(profileDirectoryName, profile.Name);
                if (profileDirectoryPath == null)
                {
                    tempDirectory.Dispose();
                    return null;
                }

                if (!ZipHelpers.ExtractToDirectory(this._fileName, profileDirectoryPath))
                {
                    tempDirectory.Dispose();
                    return null;
                }

                var sourceProfilePath = Path.Combine(profileDirectoryPath, "app/info.json"); // the application file Create writes; the converter reads it two folders above the profile
                var targetProfilePath = tempDirectory.MakeFilePath(ApplicationConstants.ApplicationConfigurationFileName);

                // If the archive lacks the application file, an application description is built
                // from the profile instead. It uses the application name, a display name made from
                // it, the device type and the native plugin when the profile has one.
                if (File.Exists(sourceProfilePath))
                {
                    IoHelpers.MoveFile(sourceProfilePath, targetProfilePath, true);
                }
                else
                {
                    var targetPluginAction = profile.HasNativePlugin
                        ? evteFen.PluginManager.GetPlugin(profile.NativePluginName)
                        : null;

                    var dummyApplication = new SupportedApplication(
                        profile.ApplicationName,
                        profile.ApplicationName.MakeDisplayName(),
                        profile.DeviceType,
                        targetPluginAction);

                    dummyApplication.SaveTo(targetProfilePath);
                }

                return tempDirectory;
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, "ApplicationProfileArchive.ExtractToTemporaryDirectory");
                tempDirectory.Dispose();
                return null;
            }
        }

        /// <summary>
        /// Stages every entry in a temporary directory and zips it in one step at the end. An
        /// existing target is deleted only when overwrite is true; otherwise false is returned. Any
        /// exception deletes the target file and returns false.
        /// </summary>
        public static Boolean Create(EvteFen evteFen, SupportedApplication application, ApplicationProfile profile, String fileName, Boolean overwrite)
        {
            try
            {
                if (File.Exists(fileName))
                {
                    if (overwrite)
                    {
                        IoHelpers.DeleteFile(fileName);
                    }
                    else
                    {
                        Tracer.Warning("ApplicationProfileArchive.Create: '{fileName}' already exists");
                        return false;
                    }
                }
                else
                {
                    Tracer.Trace("ApplicationProfileArchive.Create: File not exists");
                }

                IoHelpers.EnsureFileDirectoryExists(fileName);

                using var tempDirectory = new TemporaryDirectory();

                var profileDirectoryPath = profile.GetProfileDirectoryPath();
                // All files of the profile directory are copied first, so the profile JSON written
                // next from the deep copy replaces any copied version.
                tempDirectory.CopyAllFrom(profileDirectoryPath);

                var extractedProfile = profile.CreateDeepCopy(true);
                extractedProfile.SaveFileTo(tempDirectory.MakeFilePath(ApplicationProfile.ProfileFileName));

                // Same relative path that TryReadApplicationInfo and ExtractToTemporaryDirectory
                // read back.
                var tempApplicationFilePath = tempDirectory.MakeFilePath("app/info.json");
                application.SaveTo(tempApplicationFilePath);


                if (application.TryGetIcon(out var applicationIcon))
                {
                    var iconFilePath = tempDirectory.MakeFilePath("app/display/icon.png");
                    IoHelpers.EnsureFileDirectoryExists(iconFilePath);
                    applicationIcon.SaveToFile(iconFilePath);
                }

                // The version is whole days since a fixed start date, a dot, then seconds since
                // midnight divided by ten with three or more digits. For example, 1500.4 days and
                // 12:00:00 give 1500 and 43200 / 10 = 4320, so "1500.4320".
                var packageMetadata = new LibraryPackageMetadata
                {
                    Type = LibraryPackageType.Profile.ToString(),
                    Name = profile.Name,
                    DisplayName = profile.DisplayName,
                    Description = profile.Description,
                    Version = $@"{Math.Floor((DateTime.Now - new DateTime(2020, 1, 1)).TotalDays):##}.{DateTime.Now.TimeOfDay.TotalSeconds / 10:000}"
                };
                packageMetadata.WriteToDirectory(tempDirectory.DirectoryPath);

                // A preview is written into the metadata folder only when the profile can produce
                // one.
                if (extractedProfile.TryGetPreview(evteFen, out var previewData))
                {
                    var previewFilePath = Path.Combine(tempDirectory.DirectoryPath, LibraryPackageMetadata.MetadataDirectoryName, LibraryPackageMetadata.PackagePreviewFileName);
                    JsonHelpers.SerializeAnyObjectToFile(previewData, previewFilePath);
                }

                ProfileMetadataWriter.Save(extractedProfile, tempDirectory.DirectoryPath);

                Tracer.Trace($"ApplicationProfileArchive.Create: '{profileDirectoryPath}' -> '{fileName}'");

                // With includeBaseDirectory false, entries sit at the zip root. This matches the
                // root-relative paths the read methods pass to ZipHelpers.
                ZipFile.CreateFromDirectory(tempDirectory.DirectoryPath, fileName, CompressionLevel.Optimal, false);

                return true;
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, $"ApplicationProfileArchive.Create: '{fileName}', overwrite: {overwrite}");
                // Removes a partly written zip; at this point any earlier file was either deleted
                // for overwrite or the method had already returned.
                IoHelpers.DeleteFile(fileName);
                return false;
            }
        }

        /// <summary>
        /// Builds a one-off instance so callers can read the profile info from a path without
        /// keeping an archive object.
        /// </summary>
        public static Boolean TryReadProfileInfo(String fileName, out ApplicationProfileInfo applicationProfileInfo)
        {
            var archive = new ApplicationProfileArchive(fileName);
            return archive.TryReadProfileInfo(out applicationProfileInfo);
        }
    }
}
