/*
 * Collects the per-state colours, images and metadata of one action, together with whichever macro
 * or profile action it came from. The Add methods create each list on first use, so a null list
 * means nothing of that kind was added. Every entry records the state it belongs to through the
 * shared nested base class.
 */
using System;
using System.Collections.Generic;
using Zalbevan;
using EvteFen;

internal class ActionStateData
{
    public ApplicationProfileMacro ProfileMacro { get; set; }
    public ApplicationAction ProfileAction1 { get; set; }
    public ApplicationProfileAction ProfileAction2 { get; set; }
    public List<ActionColorEntry> ActionColors { get; set; }
    public List<ActionImageEntry> ActionImages { get; set; }
    public List<ActionMetadataEntry> ActionMetadata { get; set; }

    /// <summary>
    /// Checks the macro first, then ProfileAction1, then ProfileAction2, and returns the first
    /// non-null super group name. The result is null when all three are null or none of them has a
    /// super group name.
    /// </summary>
    public String GetSuperGroupName()
    {
        return
            this.ProfileMacro?.SuperGroupName ??
            this.ProfileAction1?.SuperGroupName ??
            this.ProfileAction2?.SuperGroupName;
    }

    public void AddColor(String stateName, UInt32 colorValue)
    {
        if (this.ActionColors == null)
        {
            this.ActionColors = new List<ActionColorEntry>();
        }

        this.ActionColors.Add(new ActionColorEntry { StateName = stateName, ColorValue = colorValue });
    }

    public void AddImage(String stateName, BitmapImage imageValue)
    {
        if (this.ActionImages == null)
        {
            this.ActionImages = new List<ActionImageEntry>();
        }

        // The image is stored as the string that ToBase64String returns, not as the bitmap itself.
        this.ActionImages.Add(new ActionImageEntry { StateName = stateName, ImageValue = imageValue.ToBase64String() });
    }

    public void AddMetadata(String stateName, String metadataName, String metadataValue)
    {
        if (this.ActionMetadata == null)
        {
            this.ActionMetadata = new List<ActionMetadataEntry>();
        }

        this.ActionMetadata.Add(new ActionMetadataEntry { StateName = stateName, MetadataName = metadataName, MetadataValue = metadataValue });
    }

    internal abstract class ActionStateBase
    {
        public String StateName { get; set; }

        /// <summary>
        /// Passes the action name and this entry's StateName to ActionString.SetStateName and
        /// returns its result unchanged.
        /// </summary>
        public String GetActionNameWithStateName(String actionName)
        {
            return ActionString.SetStateName(actionName, this.StateName);
        }
    }

    internal class ActionColorEntry : ActionStateBase
    {
        public UInt32 ColorValue { get; set; }
    }

    internal class ActionImageEntry : ActionStateBase
    {
        public String ImageValue { get; set; }
    }

    internal class ActionMetadataEntry : ActionStateBase
    {
        public String MetadataName { get; set; }
        public String MetadataValue { get; set; }
    }
}
