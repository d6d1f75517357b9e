/*
 * Keeps a shared index of control assignments keyed by integer control ids. The index is built
 * from a profile layout page and from every folder page that a press action on it opens.
 * UpdateControlAssignments builds fresh maps without holding the lock, then swaps them into the
 * instance maps under a single lock, so readers see either the whole old set or the whole new set.
 * UpdateControlAssignment later refreshes one assignment from the layout control stored for its
 * id. The four maps all share the lock taken on controlIdToControlAssignmentMap.
 */
namespace EvteFen.Devices.Zalbevan7Devices
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public class DeviceState72ControlAssignmentCollection
    {
        /// <summary>
        /// Turns an action name from the layout into an action assignment; the code tolerates a
        /// null result by reading ActionName through ?. everywhere.
        /// </summary>
        private readonly Func<String, DeviceState72ControlActionAssignment> createControlActionAssignment;
        private readonly Dictionary<Int32, DeviceState72ControlAssignment> controlIdToControlAssignmentMap = new Dictionary<Int32, DeviceState72ControlAssignment>();
        /// <summary>
        /// The layout control each id was built from, kept so UpdateControlAssignment can run the
        /// factory again for that control.
        /// </summary>
        private readonly Dictionary<Int32, ProfileLayoutControl7> controlIdToLayoutControlMap = new Dictionary<Int32, ProfileLayoutControl7>();
        /// <summary>
        /// Values can be null when the factory returned null, in which case TryGetPressActionName
        /// still returns true with a null name.
        /// </summary>
        private readonly Dictionary<Int32, String> controlIdToPressActionNameMap = new Dictionary<Int32, String>();
        private readonly Dictionary<Int32, String> controlIdToRotateActionNameMap = new Dictionary<Int32, String>();

        public DeviceState72ControlAssignmentCollection(Func<String, DeviceState72ControlActionAssignment> createControlActionAssignment)
        {
            this.createControlActionAssignment = createControlActionAssignment.CheckNullArgument(nameof(createControlActionAssignment));
        }

        public void Clear()
        {
            // The assignment map doubles as the lock object, so all four maps are changed together
            // and never seen half-cleared.
            lock (this.controlIdToControlAssignmentMap)
            {
                this.controlIdToControlAssignmentMap.Clear();
                this.controlIdToPressActionNameMap.Clear();
                this.controlIdToRotateActionNameMap.Clear();
                this.controlIdToLayoutControlMap.Clear();
            }
        }

        public Boolean TryGetPressActionName(Int32 controlId, out String actionName)
        {
            lock (this.controlIdToControlAssignmentMap)
            {
                return this.controlIdToPressActionNameMap.TryGetValue(controlId, out actionName);
            }
        }

        public Boolean TryGetRotateActionName(Int32 controlId, out String actionName)
        {
            lock (this.controlIdToControlAssignmentMap)
            {
                return this.controlIdToRotateActionNameMap.TryGetValue(controlId, out actionName);
            }
        }

        public List<DeviceState72ControlAssignment> GetControlAssignments(String actionName)
        {
            lock (this.controlIdToControlAssignmentMap)
            {
                // Null entries are skipped, and ToList copies the matches so the caller can
                // enumerate them after the lock is released.
                return this.controlIdToControlAssignmentMap.Values.Where(a => a?.ContainsActionName(actionName) ?? false).ToList();
            }
        }

        public void UpdateControlAssignment(DeviceState72ControlAssignment controlAssignment)
        {
            ProfileLayoutControl7 layoutControl;

            lock (this.controlIdToControlAssignmentMap)
            {
                // Unknown ids, for example after Clear or after a rebuild with fewer controls,
                // leave the assignment untouched.
                if (!this.controlIdToLayoutControlMap.TryGetValue(controlAssignment.ControlId, out layoutControl))
                {
                    return;
                }
            }

            // The factory runs between the two locks so the lock is not held while it works; this
            // is why the map is checked again below.
            var pressActionAssignment = this.createControlActionAssignment(layoutControl.PressAction);
            var rotateActionAssignment = this.createControlActionAssignment(layoutControl.RotateAction);

            //
            // Update control assignment with new profile info...
            //
            lock (this.controlIdToControlAssignmentMap)
            {
                // The maps may have been cleared or rebuilt while the factory ran, and ids restart
                // at zero on each rebuild.
                if (!this.controlIdToControlAssignmentMap.TryGetValue(controlAssignment.ControlId, out var x))
                {
                    return;
                }

                //
                // Update only if the control assignment hasn't been replaced...
                //
                if (x == controlAssignment)
                {
                    controlAssignment.PressActionAssignment = pressActionAssignment;
                    controlAssignment.RotateActionAssignment = rotateActionAssignment;
                    // Keeps the name caches in step with the assignment object, so
                    // TryGetPressActionName and TryGetRotateActionName report the refreshed names.
                    this.controlIdToPressActionNameMap[controlAssignment.ControlId] = pressActionAssignment?.ActionName;
                    this.controlIdToRotateActionNameMap[controlAssignment.ControlId] = rotateActionAssignment?.ActionName;
                }
            }
        }

        /// <summary>
        /// Rebuilds the whole index for a page and numbers its controls from zero. Example: a page
        /// with controls A, B and C, where A opens a folder with X and Y and C opens a folder with
        /// Z, gives A=0, B=1, C=2, X=3, Y=4, Z=5.
        /// </summary>
        public List<DeviceState72ControlAssignment> UpdateControlAssignments(ProfileLayout7 layout, ProfileLayoutPage7 page)
        {
            var controlAssignmentMap = new Dictionary<Int32, DeviceState72ControlAssignment>();
            var controlIdDataMap = new Dictionary<Int32, ProfileLayoutControl7>();
            var controlIdToPressActionNameMap = new Dictionary<Int32, String>();
            var controlIdToRotateActionNameMap = new Dictionary<Int32, String>();
            var initialControlId = 0;

            // The new maps are filled without holding the lock; only the swap below is locked.
            var pageControlAssignments = this.CreateControlAssignments(layout, page, ref initialControlId, controlAssignmentMap, controlIdDataMap, controlIdToPressActionNameMap, controlIdToRotateActionNameMap);

            lock (this.controlIdToControlAssignmentMap)
            {
                // Clearing and copying inside one lock means no reader sees a mix of old and new
                // ids.
                this.controlIdToControlAssignmentMap.Clear();
                this.controlIdToPressActionNameMap.Clear();
                this.controlIdToRotateActionNameMap.Clear();
                this.controlIdToLayoutControlMap.Clear();

                foreach (var x in controlAssignmentMap)
                {
                    this.controlIdToControlAssignmentMap[x.Key] = x.Value;
                }

                foreach (var x in controlIdDataMap)
                {
                    this.controlIdToLayoutControlMap[x.Key] = x.Value;
                }

                foreach (var x in controlIdToPressActionNameMap)
                {
                    this.controlIdToPressActionNameMap[x.Key] = x.Value;
                }

                foreach (var x in controlIdToRotateActionNameMap)
                {
                    this.controlIdToRotateActionNameMap[x.Key] = x.Value;
                }
            }

            // Only this page's assignments are returned; folder contents are reached through each
            // assignment's NestedControlAssignments.
            return pageControlAssignments;
        }

        /// <summary>
        /// Works in two passes. It first gives every control on this page consecutive ids, then
        /// descends into the folder pages. The ref counter carries the next free id through the
        /// recursion, so ids stay unique across all pages.
        /// </summary>
        private List<DeviceState72ControlAssignment> CreateControlAssignments(ProfileLayout7 layout, ProfileLayoutPage7 page, ref Int32 controlId, Dictionary<Int32, DeviceState72ControlAssignment> controlAssignmentMap, Dictionary<Int32, ProfileLayoutControl7> controlIdDataMap, Dictionary<Int32, String> controlIdToPressActionNameMap, Dictionary<Int32, String> controlIdToRotateActionNameMap)
        {
            var controlAssignments = new List<DeviceState72ControlAssignment>();

            foreach (var layoutControl in page.Controls)
            {
                var controlAssignment = this.CreateControlAssignment(layoutControl, ref controlId, controlAssignmentMap, controlIdDataMap, controlIdToPressActionNameMap, controlIdToRotateActionNameMap);

                controlAssignments.Add(controlAssignment);
            }

            foreach (var controlAssignment in controlAssignments)
            {
                // Only press actions are looked up as folder openers; the lookup receives the name
                // even when it is null.
                if (!layout.TryGetOpenFolderProfileActionFolderPage(controlAssignment.PressActionAssignment?.ActionName, out var nestedPage))
                {
                    // When the press action opens no folder page, the nested list is null rather
                    // than empty.
                    controlAssignment.NestedControlAssignments = null;
                }
                else
                {
                    controlAssignment.NestedControlAssignments = this.CreateControlAssignments(layout, nestedPage, ref controlId, controlAssignmentMap, controlIdDataMap, controlIdToPressActionNameMap, controlIdToRotateActionNameMap);
                }
            }

            return controlAssignments;
        }

        private DeviceState72ControlAssignment CreateControlAssignment(ProfileLayoutControl7 layoutControl, ref Int32 controlId, Dictionary<Int32, DeviceState72ControlAssignment> controlAssignmentMap, Dictionary<Int32, ProfileLayoutControl7> controlIdDataMap, Dictionary<Int32, String> controlIdToPressActionNameMap, Dictionary<Int32, String> controlIdToRotateActionNameMap)
        {
            var pressActionAssignment = this.createControlActionAssignment(layoutControl.PressAction);
            var rotateActionAssignment = this.createControlActionAssignment(layoutControl.RotateAction);
            // The assignment takes the current counter value before the counter is advanced below.
            var controlAssignment = new DeviceState72ControlAssignment(controlId, pressActionAssignment, rotateActionAssignment);

            controlAssignmentMap[controlId] = controlAssignment;
            controlIdDataMap[controlId] = layoutControl;
            controlIdToPressActionNameMap[controlId] = pressActionAssignment?.ActionName;
            controlIdToRotateActionNameMap[controlId] = rotateActionAssignment?.ActionName;

            controlId++;

            return controlAssignment;
        }
    }
}
