/*
 * Builds and reads preview data for an application profile, where each control preview holds a
 * control id, an action name, a display name, a description and an image as base64 text. The
 * four-argument CreateControlPreview renders a 90-pixel action image and passes it to the
 * five-argument overload, which fills the name and description from the first of several lookups
 * that succeeds. The reader methods deserialize a preview from a JSON string, a JSON file, the
 * metadata entry of a profile package zip, or a profile package embedded in a plugin assembly. The
 * package path goes through TryReadFromString, and the assembly path goes through the package
 * path.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace EvteFen
{
    using EvteFen = global::Zalbevan.EvteFen;
    public class ApplicationProfilePreview
    {
        /// <summary>
        /// Entry name that TryReadFromProfilePackage looks for inside the package's metadata
        /// directory.
        /// </summary>
        public const String FileName = "ProfilePreview.json";

        private readonly List<ApplicationProfileControlPreview> buttonPages = new List<ApplicationProfileControlPreview>();

        private readonly List<ApplicationProfileControlPreview> encoderPages = new List<ApplicationProfileControlPreview>();

        /// <summary>
        /// Both properties return the backing list itself, so callers add pages by changing that
        /// list; the field is readonly, so the list can't be replaced with another one.
        /// </summary>
        public List<ApplicationProfileControlPreview> ButtonPages => this.buttonPages;

        public List<ApplicationProfileControlPreview> EncoderPages => this.encoderPages;

        public static ApplicationProfileControlPreview CreateControlPreview(
            EvteFen evteFen,
            ApplicationProfile applicationProfile,
            Int32 controlId,
            String actionName)
        {
            // The flags are combined bitwise so that a device-specific flag can be added on top of
            // these two.
            var actionImageBuilderFlags = ActionImageBuilderFlags.BadgeWhenReadOnly | ActionImageBuilderFlags.EnableDynamicFolders;
            // Zalbevan72 devices need the high-contrast colour variant so the preview matches that
            // hardware.
            if (applicationProfile.DeviceType.IsZalbevan72())
            {
                actionImageBuilderFlags |= ActionImageBuilderFlags.Zalbevan72HighContrastColor;
            }

            // The image is built at Width90 with no rotation. The overload below copes with a null
            // image.
            var image = ApplicationProfileImages.CreateActionImage(
                evteFen,
                applicationProfile,
                actionName,
                PluginImageSize.Width90,
                BitmapRotation.Deg000,
                actionImageBuilderFlags);

            return ApplicationProfilePreview.CreateControlPreview(evteFen, applicationProfile, controlId, actionName, image);
        }

        public static ApplicationProfileControlPreview CreateControlPreview(
            EvteFen evteFen,
            ApplicationProfile applicationProfile,
            Int32 controlId,
            String originalActionName,
            BitmapImage image)
        {
            // A copy is taken because ExtractAdjustmentAsCommand can rewrite actionName through
            // ref. The preview still records the name as it was passed in.
            var actionName = originalActionName;
            var actionString = new ActionString(actionName);
            var displayName = (String)null;
            var description = (String)null;

            // For a string that isn't an action, the method returns null instead of a preview, so
            // callers must check for null.
            if (actionString.IsAction())
            {
                // Lookups below use the rewritten name and string.
                actionString = ServiceStrings.ExtractAdjustmentAsCommand(actionString, ref actionName);
                // Sources are tried in a fixed order: profile action, profile command or
                // adjustment, macro, dynamic folder, plugin action, then a generic fallback. The
                // first match wins, and later sources are never queried. The null-conditional
                // reads leave both fields null when the found entry is null.
                if (applicationProfile.TryGetProfileAction(actionName, out var profileAction))
                {
                    displayName = profileAction?.DisplayName;
                    description = profileAction?.Description;
                }
                else if (applicationProfile.TryGetProfileCommandOrAdjustment(actionName, out var actionDefinition))
                {
                    displayName = actionDefinition?.DisplayName;
                    description = actionDefinition?.Description;
                }
                else if (ServiceStrings.IsMacroAction(actionString)
                    && applicationProfile.TryGetMacroAction(actionString.ActionParameter, out var macroAction))
                {
                    displayName = macroAction?.DisplayName;
                    description = macroAction?.Description;
                }
                else if (actionString.ActionName.EqualsNoCase(PluginStrings.DynamicFolderActionName)
                    && evteFen.PluginManager.TryGetDynamicFolder(actionString.PluginName, actionString.ActionParameter, out var dynamicFolder))
                {
                    displayName = dynamicFolder?.DisplayName;
                    description = dynamicFolder?.Description;
                }
                else if (evteFen.PluginManager.TryGetPluginAction(actionName, out var pluginAction))
                {
                    // A special display name is tried first. When it is null, the generic name at
                    // Width60 is used instead.
                    displayName = ApplicationProfileImages.GetSpecialActionDisplayName(evteFen, applicationProfile, actionString);
                    if (displayName is null)
                    {
                        displayName = ApplicationProfileImages.GetActionDisplayName(evteFen, applicationProfile, actionName, PluginImageSize.Width60, "    ");
                    }
                    description = pluginAction?.Description;
                }
                else
                {
                    // No source matched, so only a display name is produced and description stays
                    // null.
                    displayName = ApplicationProfileImages.GetActionDisplayName(evteFen, applicationProfile, actionName, PluginImageSize.Width60, "    ");
                }
            }
            else
            {
                return null;
            }

            // A null image gives a null image string rather than throwing.
            return new ApplicationProfileControlPreview(controlId, originalActionName, displayName, description, image?.ToBase64String());
        }

        public static Boolean TryReadFromString(String profilePreviewJsonString, out ApplicationProfilePreview applicationProfilePreview)
            => JsonHelpers.TryDeserializeAnyObject(profilePreviewJsonString, out applicationProfilePreview);

        public static Boolean TryReadFromFile(String profilePreviewFilePath, out ApplicationProfilePreview applicationProfilePreview)
            => JsonHelpers.TryDeserializeAnyObjectFromFile(profilePreviewFilePath, out applicationProfilePreview);

        public static Boolean TryReadFromProfilePackage(String profilePackageFilePath, out ApplicationProfilePreview applicationProfilePreview)
        {
            // A null result means the entry could not be extracted, and the method reports false
            // with a null preview.
            var jsonString = ZipHelpers.ExtractTextFile(profilePackageFilePath, Path.Combine(LibraryPackageMetadata.MetadataDirectoryName, ApplicationProfilePreview.FileName));
            if (jsonString is null)
            {
                applicationProfilePreview = null;
                return false;
            }
            return TryReadFromString(jsonString, out applicationProfilePreview);
        }

        public static Boolean TryReadFromPluginAssembly(String pluginAssemblyFilePath, DeviceType deviceType, out ApplicationProfilePreview applicationProfilePreview)
        {
            // found only becomes true after a resource has been located, saved and parsed.
            var found = false;
            var existingResourceFilePath = (String)null;

            applicationProfilePreview = null;
            using (var embeddedResourceReader = new EmbeddedResourceReader())
            {
                // If the assembly can't be opened, the method returns false and the output stays
                // null.
                if (!embeddedResourceReader.Open(pluginAssemblyFilePath))
                {
                    return false;
                }

                // One temporary path is reused for every candidate, so each saved resource
                // overwrites the one before. The directory is disposed when this scope ends.
                using var tempDirectory = new TemporaryDirectory();
                var profilePackageFilePath = tempDirectory.GetTempFileName();
                // Candidate names are tried in the order they are enumerated. The first one that
                // is found, saved and parsed ends the loop.
                foreach (var resourceFilePath in PluginPackage.EnumerateProfileFileNames(deviceType, null))
                {
                    // On success, existingResourceFilePath receives the resource path that was
                    // actually found, and SaveResource then uses it.
                    if (!embeddedResourceReader.TryFindResourceFilePath(resourceFilePath, ref existingResourceFilePath))
                    {
                        continue;
                    }

                    if (!embeddedResourceReader.SaveResource(existingResourceFilePath, profilePackageFilePath))
                    {
                        continue;
                    }

                    if (!ApplicationProfilePreview.TryReadFromProfilePackage(profilePackageFilePath, out applicationProfilePreview))
                    {
                        continue;
                    }

                    found = true;
                    break;
                }
            }

            return found;
        }
    }
}
