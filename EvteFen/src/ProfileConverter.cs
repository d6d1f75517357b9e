/*
 * Supports copying and pasting profile actions through a JSON file in the temp directory.
 * CopyPasteTempFile gives the file path, its key names, deletion and operation parsing.
 * ProfileActionData holds one copied action with per-state colors, images and metadata, and each
 * state item can rebuild a state-qualified action name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Zalbevan;
using EvteFen;
using Newtonsoft.Json;

internal static class CopyPasteTempFile
{
    // JSON object keys
    public const String TimestampKey = "timestamp";
    public const String OperationKey = "operation";
    public const String GroupNameKey = "groupName";
    public const String ProfileInfoKey = "profileInfo";
    public const String ProfileActionsKey = "profileActions";

    public static String GetPath()
    {
        return Path.Combine(Helpers.GetZalbevanTempDirectory(), "$loc_profile_action_copy_paste_operation.json");
    }

    public static void Delete()
    {
        IoHelpers.DeleteFile(GetPath());
    }

    public static Boolean TryParseOperationName(String name, out ProfileActionCopyPasteOperation operation)
    {
        // The name is parsed case-sensitively, since ignoreCase is false. Any parsed value other
        // than Copy or Cut is rejected.
        return Enum.TryParse(name, false, out operation) && operation is ProfileActionCopyPasteOperation.Copy or ProfileActionCopyPasteOperation.Cut;
    }
}

// Information about the profile action, used to process an action copy per profile
internal class ProfileActionData
{
    /// <summary>
    /// The copied action (one of the three) with its colors, images and metadata: paste reads them back.
    /// </summary>
    public ApplicationProfileMacro ProfileMacro { get; set; }
    public ApplicationAction ProfileAction1 { get; set; }
    public ApplicationProfileAction ProfileAction2 { get; set; }

    public List<StateColor> ActionColors { get; set; }
    public List<StateImage> ActionImages { get; set; }
    public List<StateMetadata> ActionMetadata { get; set; }

    // Assumes the profile action belongs to a single super group
    public String GetSuperGroupName()
    {
        // Returns the first non-null super group in this order: macro, ProfileAction1,
        // ProfileAction2. It returns null if none is set.
        return this.ProfileMacro?.SuperGroupName ?? this.ProfileAction1?.SuperGroupName ?? this.ProfileAction2?.SuperGroupName;
    }

    #region Action Color

    public void AddColor(String stateName, UInt32 colorValue)
    {
        // The list is created on first add, so it stays null when no color was added, and readers
        // must allow for that. The same holds for images and metadata.
        if (this.ActionColors == null)
        {
            this.ActionColors = [];
        }

        this.ActionColors.Add(new StateColor()
        {
            StateName = stateName,
            ColorValue = colorValue,
        });
    }

    internal class StateColor : StateItemBase
    {
        public UInt32 ColorValue { get; set; }
    }

    #endregion

    #region Action Image

    public void AddImage(String stateName, BitmapImage image)
    {
        if (this.ActionImages == null)
        {
            this.ActionImages = [];
        }

        // The bitmap is stored as a base64 string rather than as the image object.
        this.ActionImages.Add(new StateImage()
        {
            StateName = stateName,
            ImageValue = image.ToBase64String(),
        });
    }

    internal class StateImage : StateItemBase
    {
        public String ImageValue { get; set; }
    }

    #endregion

    #region Action Metadata

    public void AddMetadata(String stateName, String metadataName, String metadataValue)
    {
        if (this.ActionMetadata == null)
        {
            this.ActionMetadata = [];
        }

        this.ActionMetadata.Add(new StateMetadata()
        {
            StateName = stateName,
            MetadataName = metadataName,
            MetadataValue = metadataValue,
        });
    }

    internal class StateMetadata : StateItemBase
    {
        public String MetadataName { get; set; }
        public String MetadataValue { get; set; }
    }

    #endregion

    #region Action Info Base

    internal abstract class StateItemBase
    {
        public String StateName { get; set; }

        /// <summary>
        /// Puts this item's state name into the given action name through
        /// ActionString.SetStateName, so a pasted value can be looked up under the state-qualified
        /// name.
        /// </summary>
        public String GetActionNameWithStateName(String actionName)
        {
            return ActionString.SetStateName(actionName, this.StateName);
        }
    }

    #endregion
}
