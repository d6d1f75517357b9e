namespace EvteFen
{
    using System;

    using Zalbevan;

    public static partial class ApplicationProfileImages
    {
        /// <summary>
        /// The image of an action of a profile, as the device and the configuration window show
        /// it. The first source that has one wins: the icon the profile keeps for the
        /// adjustment's current value, the profile's own icon of the action, the action's image
        /// (profile, state or plugin, with the action's name on it), the plugin's icon template,
        /// the action's name as text; else the image of an unknown action. No action gives the
        /// empty image.
        /// </summary>
        public static BitmapImage CreateActionImage(EvteFen evteFen, ApplicationProfile applicationProfile, ProfileState profileState, String actionName, PluginImageSize imageSize, BitmapRotation bitmapRotation, ActionImageBuilderFlags flags)
        {
            if (!ActionString.TryGetNonEmptyAction(actionName, out ActionString actionString))
            {
                return ApplicationProfileImages.GetEmptyBitmap(imageSize, bitmapRotation);
            }

            var parameters = new ImageRequestContext
            {
                ActionName = actionName,
                ImageSize = imageSize,
                Rotation = bitmapRotation,
                Flags = flags,
                Service = evteFen,
                ProfileState = profileState,
                ApplicationProfile = applicationProfile ?? profileState?.Profile,
            };
            var adjustmentParameters = new ActionValueContext { ActionString = actionString };
            if (evteFen.PluginManager.TryGetPluginAdjustmentValue(actionName, out var adjustmentValue))
            {
                adjustmentParameters.AdjustmentValue = adjustmentValue;
            }

            var valueString = adjustmentParameters.AdjustmentValue?.GetValueString();
            if (parameters.ApplicationProfile != null && !String.IsNullOrEmpty(valueString)
                && ApplicationProfileImages.TryGetIconFromAdjustmentValue(valueString, out var valueImage, ref parameters, ref adjustmentParameters))
            {
                return valueImage;
            }

            if (parameters.ApplicationProfile?.TryGetActionIcon(actionString, out ActionIcon profileIcon) == true)
            {
                return ApplicationProfileImages.CreateActionImage(profileIcon, ref parameters, ref adjustmentParameters);
            }

            var image = ApplicationProfileImages.GetActionImage(evteFen, parameters.ApplicationProfile, profileState, actionName, imageSize);
            if (image != null)
            {
                var text = ApplicationProfileImages.GetActionDisplayName(evteFen, parameters.ApplicationProfile, actionName, imageSize, null);
                return ApplicationProfileImages.CreateActionImage(image, text, null, ref parameters, ref adjustmentParameters);
            }

            if (evteFen.PluginManager.TryGetPluginActionIconTemplate(actionString, out ActionIcon iconTemplate))
            {
                return ApplicationProfileImages.CreateActionImage(iconTemplate, ref parameters, ref adjustmentParameters);
            }

            var displayName = ApplicationProfileImages.GetActionDisplayName(evteFen, parameters.ApplicationProfile, actionName, imageSize, null);
            if (!String.IsNullOrEmpty(displayName))
            {
                return ApplicationProfileImages.CreateActionImage(displayName, ref parameters, ref adjustmentParameters);
            }

            return ApplicationProfileImages.GetUnknownBitmap(imageSize, bitmapRotation, flags);
        }
    }
}
