/*
 * A mode tree for a plugin, where each mode keeps its sub-modes in the order they were added.
 * Links to the parent are held by name only: adding a sub-mode overwrites the child's ParentName
 * with this mode's Name. The full constructor adds its sub-modes the same way. Lookups by name
 * ignore case.
 */
namespace Zalbevan
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// A mode of a plugin (a set of actions and layouts that is current at a time), with its
    /// sub-modes.
    /// </summary>
    public class PluginMode
    {
        private readonly List<PluginMode> _subModes = new List<PluginMode>();

        public PluginMode(String pluginName, String name, String displayName, String description, Boolean isCustomizable)
            : this(pluginName, name, displayName, description, isCustomizable, null, null)
        {
        }

        public PluginMode(String pluginName, String name, String displayName, String description, Boolean isCustomizable, String parentName, IEnumerable<PluginMode> subModes)
        {
            this.PluginName = pluginName;
            this.Name = name;
            // A null or empty display name falls back to the mode's name.
            this.DisplayName = String.IsNullOrEmpty(displayName) ? name : displayName;
            this.Description = description;
            this.IsCustomizable = isCustomizable;
            this.ParentName = parentName;
            if (subModes != null)
            {
                foreach (var subMode in subModes)
                {
                    // Going through AddSubMode sets each given sub-mode's ParentName to this
                    // mode's name, replacing whatever it was built with.
                    this.AddSubMode(subMode);
                }
            }
        }

        public String PluginName { get; }

        public String Name { get; }

        public String DisplayName { get; }

        public String Description { get; }

        public Boolean IsCustomizable { get; }

        /// <summary>
        /// The mode this one is a sub-mode of; null for a top-level mode.
        /// </summary>
        public String ParentName { get; private set; }

        public Boolean HasSubModes => this._subModes.Count > 0;

        public void AddSubMode(PluginMode subMode)
        {
            // Whatever ParentName the sub-mode held before is overwritten; adding it to another
            // mode later overwrites it again.
            subMode.ParentName = this.Name;
            this._subModes.Add(subMode);
        }

        /// <summary>
        /// Returns a copy, so callers cannot change this mode's list.
        /// </summary>
        public PluginMode[] GetSubModes() => this._subModes.ToArray();

        /// <summary>
        /// Compares names ignoring case; the first match in add order wins, and the result is null
        /// when none matches.
        /// </summary>
        public PluginMode GetSubMode(String name) => this._subModes.FirstOrDefault(m => String.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase));
    }
}
