/*
 * Keeps the live mapping from control ids to control assignments, layout controls and press and
 * rotate action names for one device, with all four maps guarded by a single lock.
 * UpdateControlAssignments builds a fresh set from a layout page and the folder pages it opens,
 * then swaps it in under the lock. UpdateControlAssignment re-resolves the actions of one
 * assignment already stored, from its recorded layout control. Control ids here are sequential
 * indices handed out while building, not ids taken from the layout.
 */
namespace EvteFen.Devices.Zalbevan7Devices
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public class DeviceState72ControlAssignmentCollection
    {
        /// <summary>
        /// Turns an action string into an action assignment; every use reads ActionName through ?.,
        /// so a null result becomes a null action name.
        /// </summary>
        private readonly Func<String, DeviceState72ControlActionAssignment> _createControlActionAssignment;
        private readonly Dictionary<Int32, DeviceState72ControlAssignment> _controlIdControlAssignments = new Dictionary<Int32, DeviceState72ControlAssignment>();
        private readonly Dictionary<Int32, ProfileLayoutControl7> _controlIdLayoutControls = new Dictionary<Int32, ProfileLayoutControl7>();
        /// <summary>
        /// A value may be null when the factory returned null, so TryGetPressActionName and
        /// TryGetRotateActionName can return true with a null name.
        /// </summary>
        private readonly Dictionary<Int32, String> _controlIdPressActionNames = new Dictionary<Int32, String>();
        private readonly Dictionary<Int32, String> _controlIdRotateActionNames = new Dictionary<Int32, String>();

        public DeviceState72ControlAssignmentCollection(Func<String, DeviceState72ControlActionAssignment> createControlActionAssignment)
            => this._createControlActionAssignment = createControlActionAssignment.CheckNullArgument(nameof(createControlActionAssignment));

        public void Clear()
        {
            // The assignments dictionary doubles as the lock object for every member, so readers
            // never see some maps cleared and others not.
            lock (this._controlIdControlAssignments)
            {
                this._controlIdControlAssignments.Clear();
                this._controlIdLayoutControls.Clear();
                this._controlIdPressActionNames.Clear();
                this._controlIdRotateActionNames.Clear();
            }
        }

        public Boolean TryGetPressActionName(Int32 controlId, out String actionName)
        {
            lock (this._controlIdControlAssignments)
            {
                return this._controlIdPressActionNames.TryGetValue(controlId, out actionName);
            }
        }

        public Boolean TryGetRotateActionName(Int32 controlId, out String actionName)
        {
            lock (this._controlIdControlAssignments)
            {
                return this._controlIdRotateActionNames.TryGetValue(controlId, out actionName);
            }
        }

        public List<DeviceState72ControlAssignment> GetControlAssignments(String actionName)
        {
            lock (this._controlIdControlAssignments)
            {
                // The ?. and == true skip null entries, and ToList copies the matches so the
                // caller can enumerate them after the lock is released.
                return this._controlIdControlAssignments.Values.Where(a => a?.ContainsActionName(actionName) == true).ToList();
            }
        }

        public void UpdateControlAssignment(DeviceState72ControlAssignment controlAssignment)
        {
            ProfileLayoutControl7 layoutControl;
            lock (this._controlIdControlAssignments)
            {
                // An id with no recorded layout control is unknown after the last rebuild, so the
                // call does nothing.
                if (!this._controlIdLayoutControls.TryGetValue(controlAssignment.ControlId, out layoutControl))
                {
                    return;
                }
            }

            // The factory runs outside the lock, so a rebuild may replace the maps in the
            // meantime.
            var pressActionAssignment = this._createControlActionAssignment(layoutControl.PressAction);
            var rotateActionAssignment = this._createControlActionAssignment(layoutControl.RotateAction);

            lock (this._controlIdControlAssignments)
            {
                // If a rebuild happened meanwhile, the passed object is no longer the one stored
                // for its id; the update is then dropped rather than written into the new set.
                if (!this._controlIdControlAssignments.TryGetValue(controlAssignment.ControlId, out var existingControlAssignment) || existingControlAssignment != controlAssignment)
                {
                    return;
                }

                controlAssignment.PressActionAssignment = pressActionAssignment;
                controlAssignment.RotateActionAssignment = rotateActionAssignment;
                this._controlIdPressActionNames[controlAssignment.ControlId] = pressActionAssignment?.ActionName;
                this._controlIdRotateActionNames[controlAssignment.ControlId] = rotateActionAssignment?.ActionName;
            }
        }

        public List<DeviceState72ControlAssignment> UpdateControlAssignments(ProfileLayout7 layout, ProfileLayoutPage7 page)
        {
            // One counter is shared through the recursion, so ids stay unique across the root page
            // and every nested page.
            var controlIndex = 0;
            var controlIdControlAssignments = new Dictionary<Int32, DeviceState72ControlAssignment>();
            var controlIdLayoutControls = new Dictionary<Int32, ProfileLayoutControl7>();
            var controlIdPressActionNames = new Dictionary<Int32, String>();
            var controlIdRotateActionNames = new Dictionary<Int32, String>();
            // The new set is built into local maps without holding the lock; readers keep seeing
            // the old set until the swap below.
            var controlAssignments = this.CreateControlAssignments(layout, page, ref controlIndex, controlIdControlAssignments, controlIdLayoutControls, controlIdPressActionNames, controlIdRotateActionNames);
            lock (this._controlIdControlAssignments)
            {
                // Clearing and refilling inside one lock makes the switch appear atomic to every
                // locked reader.
                this._controlIdLayoutControls.Clear();
                this._controlIdControlAssignments.Clear();
                this._controlIdPressActionNames.Clear();
                this._controlIdRotateActionNames.Clear();
                foreach (var kvp in controlIdControlAssignments)
                {
                    this._controlIdControlAssignments[kvp.Key] = kvp.Value;
                }

                foreach (var kvp in controlIdLayoutControls)
                {
                    this._controlIdLayoutControls[kvp.Key] = kvp.Value;
                }

                foreach (var kvp in controlIdPressActionNames)
                {
                    this._controlIdPressActionNames[kvp.Key] = kvp.Value;
                }

                foreach (var kvp in controlIdRotateActionNames)
                {
                    this._controlIdRotateActionNames[kvp.Key] = kvp.Value;
                }
            }

            // Only the root page's assignments are returned; nested ones are reached through
            // NestedControlAssignments.
            return controlAssignments;
        }

        /// <summary>
        /// Works in two passes: it numbers every control of the page first, then recurses into
        /// folder pages. For a page with a0 opening folder F (f0, f1) and a1 opening G (g0), the
        /// ids are a0=0, a1=1, f0=2, f1=3, g0=4.
        /// </summary>
        private List<DeviceState72ControlAssignment> CreateControlAssignments(
            ProfileLayout7 layout,
            ProfileLayoutPage7 page,
            ref Int32 controlIndex,
            Dictionary<Int32, DeviceState72ControlAssignment> controlIdControlAssignments,
            Dictionary<Int32, ProfileLayoutControl7> controlIdLayoutControls,
            Dictionary<Int32, String> controlIdPressActionNames,
            Dictionary<Int32, String> controlIdRotateActionNames)
        {
            var controlAssignments = new List<DeviceState72ControlAssignment>();
            foreach (var layoutControl in page.Controls)
            {
                var controlAssignment = this.CreateControlAssignment(layoutControl, ref controlIndex, controlIdControlAssignments, controlIdLayoutControls, controlIdPressActionNames, controlIdRotateActionNames);
                controlAssignments.Add(controlAssignment);
            }

            foreach (var controlAssignment in controlAssignments)
            {
                // The press action's name selects the folder page; a control without a press
                // assignment passes a null name. NestedControlAssignments is null when no folder
                // page is found.
                controlAssignment.NestedControlAssignments = layout.TryGetOpenFolderProfileActionFolderPage(controlAssignment.PressActionAssignment?.ActionName, out var nestedPage) ? this.CreateControlAssignments(layout, nestedPage, ref controlIndex, controlIdControlAssignments, controlIdLayoutControls, controlIdPressActionNames, controlIdRotateActionNames) : null;
            }

            return controlAssignments;
        }

        private DeviceState72ControlAssignment CreateControlAssignment(ProfileLayoutControl7 layoutControl, ref Int32 controlIndex, Dictionary<Int32, DeviceState72ControlAssignment> controlIdControlAssignments, Dictionary<int, ProfileLayoutControl7> controlIdLayoutControls, Dictionary<int, string> controlIdPressActionNames, Dictionary<int, string> controlIdRotateActionNames)
        {
            var pressActionAssignment = this._createControlActionAssignment(layoutControl.PressAction);
            var rotateActionAssignment = this._createControlActionAssignment(layoutControl.RotateAction);
            // The current index becomes the assignment's id and the key in all four maps, which is
            // how UpdateControlAssignment finds it again through ControlId.
            var controlAssignment = new DeviceState72ControlAssignment(controlIndex, pressActionAssignment, rotateActionAssignment);
            controlIdControlAssignments[controlIndex] = controlAssignment;
            controlIdLayoutControls[controlIndex] = layoutControl;
            controlIdPressActionNames[controlIndex] = pressActionAssignment?.ActionName;
            controlIdRotateActionNames[controlIndex] = rotateActionAssignment?.ActionName;
            // The increment comes after the map writes, so the next control, including one on a
            // nested page, gets the following id.
            controlIndex++;
            return controlAssignment;
        }
    }
}
