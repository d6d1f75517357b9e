/*
 * Reads, unpacks and builds zip-based profile packages, with entries such as Profile.json,
 * ProfileInfo.json and Application.json. The instance methods work from the archive path given to
 * the constructor. ReadProfile is the first step of both ExtractProfile and
 * ExtractToTemporaryDirectory. Most methods catch exceptions, log them as warnings and return null
 * or false. The static Create method does the reverse: it stages the profile folder, a deep copy
 * of the profile, application data and package metadata in a temporary directory, then zips it.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace EvteFen
{
    public class ApplicationProfileArchive
    {
        private readonly String fileName;

        public ApplicationProfileArchive(String fileName) => this.fileName = fileName;

        /// <summary>
        /// Returns null both when the entry is missing, which ExtractTextFile signals with null,
        /// and when reading or parsing throws.
        /// </summary>
        public SupportedApplicationInfo ReadApplicationInfo()
        {
            try
            {
                var text = ZipHelpers.ExtractTextFile(this.fileName, "ApplicationInfo.json");
                if (text == null)
                {
                    Tracer.Warning("Failed to extract application info from archive.");
                    return null;
                }

                return JsonHelpers.DeserializeObject<SupportedApplicationInfo>(text);
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, "Failed to read application file '" + this.fileName + "'.");
                return null;
            }
        }

        /// <summary>
        /// The out value is cleared first, so it is null whenever false comes from a missing entry
        /// or an exception.
        /// </summary>
        public Boolean TryReadProfileInfo(out ApplicationProfileInfo applicationProfileInfo)
        {
            applicationProfileInfo = null;
            try
            {
                var text = ZipHelpers.ExtractTextFile(this.fileName, "ProfileInfo.json");
                if (text == null)
                {
                    Tracer.Warning("Failed to extract profile info from archive.");
                    return false;
                }

                return ApplicationProfileInfo.TryLoadFromJson(text, out applicationProfileInfo);
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, "Failed to read profile file '" + this.fileName + "'.");
                return false;
            }
        }

        /// <summary>
        /// Loads Profile.json, then overrides the package name and version with the archive's
        /// package metadata when that can be read. Any exception during loading or those
        /// assignments is logged and becomes null.
        /// </summary>
        public ApplicationProfile ReadProfile()
        {
            try
            {
                var text = ZipHelpers.ExtractTextFile(this.fileName, "Profile.json");
                ApplicationProfile applicationProfile;
                if (text == null)
                {
                    Tracer.Warning("Failed to extract archive file to text.");
                    applicationProfile = null;
                }
                else
                {
                    applicationProfile = ApplicationProfile.LoadFromJson(text);
                    if (LibraryPackageMetadata.TryReadFromPackage(this.fileName, out var libraryPackageMetadata))
                    {
                        applicationProfile.PackageName = libraryPackageMetadata.Name;
                        applicationProfile.PackageVersion = libraryPackageMetadata.Version;
                    }
                }

                return applicationProfile;
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, "Failed to read profile file '" + this.fileName + "'.");
                return null;
            }
        }

        /// <summary>
        /// Wipes the target first so no files from an earlier extraction remain, then unpacks and
        /// removes ProfileInfo.json from the result. A partial directory is deleted on failure.
        /// </summary>
        public Boolean ExtractToDirectory(String directoryPath)
        {
            try
            {
                IoHelpers.DeleteDirectory(directoryPath);
                if (ZipHelpers.ExtractToDirectory(this.fileName, directoryPath))
                {
                    IoHelpers.DeleteFile(Path.Combine(directoryPath, "ProfileInfo.json"));
                }
                else
                {
                    IoHelpers.DeleteDirectory(directoryPath);
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, "Failed to extract application file '" + this.fileName + "'.");
                IoHelpers.DeleteDirectory(directoryPath);
                return false;
            }
        }

        public ApplicationProfile ExtractProfile(DeviceType deviceType)
        {
            var applicationProfile = this.ReadProfile();
            if (applicationProfile == null)
            {
                return null;
            }

            // Name and device type are set before the directory path is requested, so the lookup
            // sees the new values.
            applicationProfile.Name = Helpers.NewGuid();
            applicationProfile.DeviceType = deviceType;
            var profileDirectoryPath = applicationProfile.GetProfileDirectoryPath();
            // SaveFile runs after extraction, because extraction starts by deleting the directory
            // and would remove anything saved earlier. A failure in either step yields null.
            return !this.ExtractToDirectory(profileDirectoryPath) ? null : (!applicationProfile.SaveFile() ? null : applicationProfile);
        }

        /// <summary>
        /// Unpacks into a new temporary directory laid out as profile/&lt;profile name&gt;, with
        /// Application.json beside the profile folder. The caller owns the returned directory and
        /// must dispose it. On failure it is disposed here and null is returned, but
        /// profileDirectoryPath may already hold a path, so test the return value.
        /// </summary>
        public TemporaryDirectory ExtractToTemporaryDirectory(EvteFen evteFen, out String profileDirectoryPath)
        {
            profileDirectoryPath = null;
            var temporaryDirectory = new TemporaryDirectory();
            try
            {
                var applicationProfile = this.ReadProfile();
                if (applicationProfile == null)
                {
                    temporaryDirectory.Dispose();
                    return null;
                }

                var fileName = temporaryDirectory.MakeFilePath("profile");
                profileDirectoryPath = Path.Combine(fileName, applicationProfile.Name);
                if (!ZipHelpers.ExtractToDirectory(this.fileName, profileDirectoryPath))
                {
                    temporaryDirectory.Dispose();
                    return null;
                }

                // Application.json is moved out of the profile folder when the archive has one.
                // Otherwise one is built from the profile's application name and device type, plus
                // its native plugin from the plugin manager when there is one.
                var text = Path.Combine(profileDirectoryPath, "Application.json");
                var tempFileName = temporaryDirectory.MakeFilePath("Application.json");
                if (File.Exists(text))
                {
                    IoHelpers.MoveFile(text, tempFileName, true);
                }
                else
                {
                    Plugin plugin = applicationProfile.HasNativePlugin ? evteFen.PluginManager.GetPlugin(applicationProfile.NativePluginName) : null;
                    var supportedApplication = new SupportedApplication(applicationProfile.ApplicationName, applicationProfile.ApplicationName.MakeDisplayName(), applicationProfile.DeviceType, plugin);
                    supportedApplication.SaveTo(tempFileName);
                }

                return temporaryDirectory;
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, "Failed to extract profile file.");
                temporaryDirectory.Dispose();
                return null;
            }
        }

        /// <summary>
        /// Returns false without touching an existing output file unless overwrite is set, in which
        /// case the file is deleted first.
        /// </summary>
        public static Boolean Create(EvteFen evteFen, SupportedApplication application, ApplicationProfile profile, String fileName, Boolean overwrite)
        {
            try
            {
                if (File.Exists(fileName))
                {
                    if (!overwrite)
                    {
                        Tracer.Warning("Output file already exists.");
                        return false;
                    }

                    Tracer.Trace("Deleting existing output file.");
                    IoHelpers.DeleteFile(fileName);
                }

                IoHelpers.EnsureFileDirectoryExists(fileName);
                // Everything is staged in a temporary directory that the using block removes,
                // whether the zip is written or an exception escapes.
                using (var temporaryDirectory = new TemporaryDirectory())
                {
                    var profileDirectoryPath = profile.GetProfileDirectoryPath();
                    temporaryDirectory.CopyAllFrom(profileDirectoryPath);
                    // The archive gets a serialized deep copy of the profile, and that copy, not
                    // the original, also feeds the preview and advanced info.
                    var profileCopy = profile.CreateDeepCopy(true);
                    profileCopy.SaveFileTo(temporaryDirectory.MakeFilePath("Profile.json"));
                    var fileName2 = temporaryDirectory.MakeFilePath("Application.json");
                    application.SaveTo(fileName2);
                    if (application.TryGetIcon(out var bitmapImage))
                    {
                        var fileName3 = temporaryDirectory.MakeFilePath("ApplicationIcon.png");
                        bitmapImage.SaveToFile(fileName3);
                    }

                    var libraryPackageMetadata = new LibraryPackageMetadata();
                    libraryPackageMetadata.Type = LibraryPackageType.Profile.ToString();
                    libraryPackageMetadata.Name = profile.Name;
                    libraryPackageMetadata.DisplayName = profile.DisplayName;
                    libraryPackageMetadata.Description = profile.Description;
                    var now = DateTime.Now;
                    var metadata = libraryPackageMetadata;
                    // The version is derived from the current local time. The third part counts
                    // days since 2024-01-01, and the fourth counts 5-second slots within the day,
                    // ranging from 0 to 17280. For example, 10 days and 10:00:00 after that date
                    // gives 1.0.10.7200. The day count is truncated, while the slot number is
                    // rounded to the nearest value by Convert.ToInt32.
                    var daysSinceBase = (Int32)Math.Floor((now - new DateTime(2024, 1, 1)).TotalDays);
                    var secondsSlot = Convert.ToInt32(now.TimeOfDay.TotalSeconds / 5.0);
                    metadata.Version = $"1.0.{daysSinceBase}.{secondsSlot}";
                    LibraryPackageMetadata.WriteToDirectory(libraryPackageMetadata, temporaryDirectory.DirectoryPath);
                    // Preview.json is written only when a preview can be produced; the archive is
                    // created either way.
                    if (profileCopy.TryGetPreview(evteFen, out var applicationProfilePreview))
                    {
                        var text = Path.Combine(temporaryDirectory.DirectoryPath, LibraryPackageMetadata.MetadataDirectoryName, "Preview.json");
                        JsonHelpers.SerializeAnyObjectToFile(applicationProfilePreview, text);
                    }

                    AdvancedInfoWriter.Save(profileCopy, temporaryDirectory.DirectoryPath);
                    Tracer.Trace("Creating archive file from '" + profileDirectoryPath + "'.");
                    // Passing false keeps the temporary directory's own name out of the zip, so
                    // staged files sit at the archive root.
                    ZipFile.CreateFromDirectory(temporaryDirectory.DirectoryPath, fileName, CompressionLevel.Optimal, false);
                    return true;
                }
            }
            catch (Exception ex)
            {
                // The output path is deleted on failure so no partial archive is left behind.
                Tracer.Warning(ex, $"Failed creating application profile file '{fileName}'. (overwrite = {overwrite}");
                IoHelpers.DeleteFile(fileName);
                return false;
            }
        }

        /// <summary>
        /// Static shortcut that wraps the path in an archive and reads its ProfileInfo.json.
        /// </summary>
        public static Boolean TryReadProfileInfo(String fileName, out ApplicationProfileInfo applicationProfileInfo)
        {
            var applicationProfileArchive = new ApplicationProfileArchive(fileName);
            return applicationProfileArchive.TryReadProfileInfo(out applicationProfileInfo);
        }
    }
}
