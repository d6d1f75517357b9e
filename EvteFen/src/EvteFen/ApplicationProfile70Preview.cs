/*
 * Builds the control previews shown for an application profile and loads saved previews from JSON.
 * ApplicationProfile70Preview nests modes, each mode holds pages, and each page holds control
 * previews. ApplicationProfilePreview instead keeps two flat lists of control previews.
 * CreateControlPreview pairs a base64 image with a display name and description, taken from the
 * first of several lookups that succeeds. The loaders chain together: an assembly resource is
 * saved as a package file, the package's metadata entry is extracted as text, and that text is
 * deserialized.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using EvteFen = global::Zalbevan.EvteFen;

    public class ApplicationProfile70ModePreview
    {
        private readonly List<ApplicationProfile70PagePreview> pages = new List<ApplicationProfile70PagePreview>();

        public List<ApplicationProfile70PagePreview> Pages => this.pages;
        public string ModeName { get; set; }
    }

    public class ApplicationProfile70PagePreview
    {
        private readonly List<ApplicationProfileControlPreview> controls = new List<ApplicationProfileControlPreview>();

        public List<ApplicationProfileControlPreview> Controls => this.controls;
        public string PageName { get; set; }
    }

    public class ApplicationProfile70Preview
    {
        private readonly List<ApplicationProfile70ModePreview> modes = new List<ApplicationProfile70ModePreview>();

        public List<ApplicationProfile70ModePreview> Modes => this.modes;
    }

    public class ApplicationProfileControlPreview
    {
        /// <summary>
        /// All five values are fixed here; the properties have no setters, so a preview never
        /// changes after it is built.
        /// </summary>
        public ApplicationProfileControlPreview(int controlId, string actionName, string displayName, string description, string image)
        {
            this.ControlId = controlId;
            this.ActionName = actionName;
            this.DisplayName = displayName;
            this.Description = description;
            this.Image = image;
        }

        public int ControlId { get; }

        public string ActionName { get; }

        public string DisplayName { get; }

        public string Description { get; }

        public string Image { get; }
    }

    public class ApplicationProfilePreview
    {
        /// <summary>
        /// The file name of the preview entry; TryReadFromProfilePackage uses the same name, joined
        /// to the metadata directory.
        /// </summary>
        public const String FileName = "ProfilePreview.json";

        /// <summary>
        /// Holds control previews, not pages; the property below hands out this same list, so
        /// callers fill it in place.
        /// </summary>
        private readonly List<ApplicationProfileControlPreview> buttonPages = new List<ApplicationProfileControlPreview>();

        private readonly List<ApplicationProfileControlPreview> encoderPages = new List<ApplicationProfileControlPreview>();

        public List<ApplicationProfileControlPreview> ButtonPages => this.buttonPages;

        public List<ApplicationProfileControlPreview> EncoderPages => this.encoderPages;

        /// <summary>
        /// Uses a 90-wide unrotated image and adds the circled flag only for Zalbevan72 device
        /// types. Returns null when the name is not an action, because the overload it calls does.
        /// </summary>
        public static ApplicationProfileControlPreview CreateControlPreview(EvteFen evteFen, ApplicationProfile applicationProfile, Int32 controlId, String actionName)
        {
            var flags = ActionImageBuilderFlags.PreviewPersonality;

            if (applicationProfile.DeviceType.IsZalbevan72())
            {
                flags |= ActionImageBuilderFlags.Circled;
            }

            // The image is built before the overload checks whether the name is an action, so it
            // is also built for names that end up returning null.
            var image = ApplicationProfileImages.CreateActionImage(evteFen, applicationProfile, actionName, PluginImageSize.Width90, BitmapRotation.Unrotated, flags);

            return ApplicationProfilePreview.CreateControlPreview(evteFen, applicationProfile, controlId, actionName, image);
        }

        public static ApplicationProfileControlPreview CreateControlPreview(EvteFen evteFen, ApplicationProfile applicationProfile, Int32 controlId, String originalActionName, BitmapImage image)
        {
            // The original name is kept because ExtractAdjustmentAsCommand may rewrite actionName
            // through ref, and the preview must record what the caller passed in.
            var actionName = originalActionName;

            var actionString = new ActionString(actionName);

            if (!actionString.IsAction())
            {
                return null;
            }

            // Lookups below use the rewritten actionName, except the macro and folder checks,
            // which read the parsed actionString.
            actionString = ServiceStrings.ExtractAdjustmentAsCommand(actionString, ref actionName);

            String displayName = null;
            String description = null;

            // Sources are tried in a fixed order and only the first match supplies the text:
            // profile action, command or adjustment, macro, dynamic folder, plugin action, then a
            // generated fallback name.
            if (applicationProfile.TryGetProfileAction(actionName, out var applicationProfileAction))
            {
                displayName = applicationProfileAction?.DisplayName;
                description = applicationProfileAction?.Description;
            }
            else if (applicationProfile.TryGetProfileCommandOrAdjustment(actionName, out var applicationAction))
            {
                displayName = applicationAction?.DisplayName;
                description = applicationAction?.Description;
            }
            else if (actionString.IsMacroAction() && applicationProfile.TryGetMacroAction(actionString.ActionParameter, out var applicationProfileMacro))
            {
                displayName = applicationProfileMacro?.DisplayName;
                description = applicationProfileMacro?.Description;
            }
            else if (actionString.ActionName.EqualsNoCase("OpenFolder") && evteFen.PluginManager.TryGetDynamicFolder(actionString.PluginName, actionString.ActionParameter, out var dynamicFolder))
            {
                displayName = dynamicFolder?.DisplayName;
                description = dynamicFolder?.Description;
            }
            else if (evteFen.PluginManager.TryGetPluginAction(actionName, out var pluginAction))
            {
                // When a special display name exists, it wins and description stays null; the
                // plugin's own description is used only with the generated name.
                displayName = ApplicationProfileImages.GetSpecialActionDisplayName(evteFen, applicationProfile, actionString);
                if (displayName == null)
                {
                    displayName = ApplicationProfileImages.GetActionDisplayName(evteFen, applicationProfile, actionName, PluginImageSize.Width60, "fallback_action");
                    description = pluginAction?.Description;
                }
            }
            else
            {
                // Nothing matched, so only a generated name is set and description stays null;
                // this call, like the one in the plugin branch, asks for width 60 with
                // "fallback_action", whatever the image size.
                displayName = ApplicationProfileImages.GetActionDisplayName(evteFen, applicationProfile, actionName, PluginImageSize.Width60, "fallback_action");
            }

            // A null image gives a null Image string instead of throwing.
            return new ApplicationProfileControlPreview(controlId, originalActionName, displayName, description, image?.ToBase64String());
        }

        public static Boolean TryReadFromString(String profilePreviewJsonString, out ApplicationProfilePreview applicationProfilePreview)
        {
            return JsonHelpers.TryDeserializeAnyObject(profilePreviewJsonString, out applicationProfilePreview);
        }

        public static Boolean TryReadFromFile(String profilePreviewFilePath, out ApplicationProfilePreview applicationProfilePreview)
        {
            return JsonHelpers.TryDeserializeAnyObjectFromFile(profilePreviewFilePath, out applicationProfilePreview);
        }

        public static Boolean TryReadFromProfilePackage(String profilePackageFilePath, out ApplicationProfilePreview applicationProfilePreview)
        {
            // The entry path is the metadata directory plus the preview file name inside the zip
            // package.
            var profilePreviewJsonString = ZipHelpers.ExtractTextFile(profilePackageFilePath, Path.Combine(LibraryPackageMetadata.MetadataDirectoryName, "ProfilePreview.json"));

            // A null result means the entry could not be extracted; the method then reports
            // failure with a null preview.
            if (profilePreviewJsonString == null)
            {
                applicationProfilePreview = null;

                return false;
            }

            return TryReadFromString(profilePreviewJsonString, out applicationProfilePreview);
        }

        public static Boolean TryReadFromPluginAssembly(String pluginAssemblyFilePath, DeviceType deviceType, out ApplicationProfilePreview applicationProfilePreview)
        {
            // Set up front so the early return, when the assembly cannot be opened, leaves the out
            // value null.
            applicationProfilePreview = null;

            using (var reader = new EmbeddedResourceReader())
            {
                if (!reader.Open(pluginAssemblyFilePath))
                {
                    return false;
                }

                using (var tempDirectory = new TemporaryDirectory())
                {
                    // One temporary path is reused; each candidate resource that is saved writes
                    // to the same path, and it is read before the next one is tried.
                    var profilePackageFilePath = tempDirectory.GetTempFileName();

                    // Filled through ref by TryFindResourceFilePath for the current candidate
                    // name.
                    String profilePackageResourceFilePath = null;

                    // Candidate profile names for the device type are tried in order; the first
                    // one that is found, saved and parsed wins, and the rest are skipped.
                    foreach (var profileFileName in PluginPackage.EnumerateProfileFileNames(deviceType))
                    {
                        if (!reader.TryFindResourceFilePath(profileFileName, ref profilePackageResourceFilePath))
                        {
                            continue;
                        }

                        if (!reader.SaveResource(profilePackageResourceFilePath, profilePackageFilePath))
                        {
                            continue;
                        }

                        if (!TryReadFromProfilePackage(profilePackageFilePath, out applicationProfilePreview))
                        {
                            continue;
                        }

                        return true;
                    }

                    // No candidate produced a preview; the out value is whatever the last attempt
                    // left in it.
                    return false;
                }
            }
        }
    }
}
