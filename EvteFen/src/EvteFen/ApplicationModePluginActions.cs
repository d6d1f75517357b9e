/*
 * Holds four lists of actions for a mode: plugin commands, plugin adjustments, and command and
 * adjustment templates for profiles. It can sort each list or set one super group name on every
 * action in all four. Both operations require all four lists to be non-null.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Generic;

    public class ApplicationModePluginActions
    {
        public List<ApplicationAction> PluginCommands { get; set; }

        public List<ApplicationAction> PluginAdjustments { get; set; }

        public List<ApplicationAction> ProfileCommandTemplates { get; set; }

        public List<ApplicationAction> ProfileAdjustmentTemplates { get; set; }

        public void Sort()
        {
            this.Sort(this.PluginCommands);
            this.Sort(this.PluginAdjustments);
            this.Sort(this.ProfileCommandTemplates);
            this.Sort(this.ProfileAdjustmentTemplates);
        }

        /// <summary>
        /// Each list is sorted in place. The group comparison is multiplied by 16384, so it decides
        /// the order whenever groups differ and the display-name comparison is smaller than that.
        /// Display name only breaks ties within a group; for example, "Audio"/"Zoom" sorts before
        /// "Video"/"Alpha".
        /// </summary>
        private void Sort<T>(List<T> list) where T : ApplicationAction => list.Sort((x, y) => ((x.GroupName.CompareToNoCase(y.GroupName) * 16384) + x.DisplayName.CompareToNoCase(y.DisplayName)));

        /// <summary>
        /// Overwrites the super group on every action in all four lists, replacing whatever the
        /// action constructors resolved.
        /// </summary>
        public void SetSuperGroupName(String superGroupName)
        {
            this.SetSuperGroupName(this.PluginCommands, superGroupName);
            this.SetSuperGroupName(this.PluginAdjustments, superGroupName);
            this.SetSuperGroupName(this.ProfileCommandTemplates, superGroupName);
            this.SetSuperGroupName(this.ProfileAdjustmentTemplates, superGroupName);
        }

        private void SetSuperGroupName<T>(List<T> list, String superGroupName) where T : ApplicationAction
        {
            foreach (var item in list)
            {
                item.SuperGroupName = superGroupName;
            }
        }
    }
}
