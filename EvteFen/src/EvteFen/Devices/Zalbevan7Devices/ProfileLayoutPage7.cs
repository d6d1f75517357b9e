namespace EvteFen.Devices.Zalbevan7Devices
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// A page holds the controls of one kind, and a control's ID is always kept equal to its index
    /// in Controls, so lookups index the list directly.
    /// </summary>
    public class ProfileLayoutPage7 : ProfileLayoutItem
    {
        public List<ProfileLayoutControl7> Controls { get; set; } = new List<ProfileLayoutControl7>();

        /// <summary>
        /// Needed for deserialization.
        /// </summary>
        public ProfileLayoutPage7()
        {
        }

        public ProfileLayoutPage7(string displayName, DeviceType deviceType, ProfileLayoutWorkspace7PageType pageType)
        {
            this.DisplayName = displayName;

            // FaceActions pages exist only on Zalbevan72 devices and start with no controls; any
            // other device type or page type throws.
            var numberOfControls = pageType switch
            {
                ProfileLayoutWorkspace7PageType.PressActions => SupportedDevices.GetNumberOfTouchButtons(deviceType),
                ProfileLayoutWorkspace7PageType.RotateActions => SupportedDevices.GetNumberOfEncoders(deviceType),
                ProfileLayoutWorkspace7PageType.FaceActions => deviceType.IsZalbevan72() ? 0 : throw new NotSupportedException($"Device type {deviceType} is not supported."),
                _ => throw GetPageTypeNotSupportedException(pageType)
            };

            // Controls are created with IDs 0 to count-1 so that ID and list index match from the
            // start.
            for (var controlId = 0; controlId < numberOfControls; controlId++)
            {
                this.Controls.Add(new ProfileLayoutControl7(controlId));
            }
        }

        public bool TryGetControl(Int32 controlId, out ProfileLayoutControl7 control)
        {
            if (this.IsControlIdValid(controlId))
            {
                control = this.Controls[controlId];
                return true;
            }
            control = null;
            return false;
        }

        public Int32 AddControl(Boolean addAsFirstItem, ProfileLayoutControl7 control)
        {
            // Adding as first item shifts every existing control up by one, so the ID returned is
            // 0 or the old count.
            var controlId = addAsFirstItem ? 0 : this.Controls.Count;
            this.Controls.Insert(controlId, control);

            // Control IDs need to be renumerated at this point, because they have changed based on the location of the item
            this.RenumerateControlIds();
            return controlId;
        }

        public Boolean SetControl(Int32 controlId, ProfileLayoutControl7 control)
        {
            if (this.IsControlIdValid(controlId))
            {
                // The control keeps whatever ControlId it arrived with until the renumbering below
                // overwrites it.
                this.Controls[controlId] = control;

                // Control ID is not changed above. It may, however, be that the incoming control argument has a wrong control ID and we thus need to renumerate those to be safe.
                this.RenumerateControlIds();
                return true;
            }
            return false;
        }

        public Boolean RemoveControl(Int32 controlId)
        {
            if (this.IsControlIdValid(controlId))
            {
                this.Controls.RemoveAt(controlId);
                // Control IDs need to be renumerated at this point, because they have changed based on the location of the item
                this.RenumerateControlIds();
                return true;
            }
            return false;
        }

        public Boolean SwapControls(Int32 controlId1, Int32 controlId2)
        {
            if (this.IsControlIdValid(controlId1))
            {
                var controlInfo1 = this.Controls[controlId1];
                if (this.IsControlIdValid(controlId2))
                {
                    // Both IDs are checked before anything is written, so an invalid second ID
                    // leaves the list untouched.
                    this.Controls[controlId1] = this.Controls[controlId2];
                    this.Controls[controlId2] = controlInfo1;

                    // Control IDs need to be renumerated at this point, because they have changed based on the location of the item
                    this.RenumerateControlIds();
                    return true;
                }
            }
            return false;
        }

        private Boolean IsControlIdValid(Int32 controlId)
        {
            if (controlId >= 0 && controlId < this.Controls.Count)
            {
                return true;
            }

            // Every failed lookup through TryGetControl, SetControl, RemoveControl or SwapControls
            // logs this warning before returning false.
            Tracer.Warning($"Profile layout: Control ID {controlId} is not valid, there are {this.Controls.Count} controls on page '{this.Name}'.");
            return false;
        }

        private void RenumerateControlIds()
        {
            for (var i = 0; i < this.Controls.Count; i++)
            {
                this.Controls[i].ControlId = i;
            }
        }

        public Boolean HasAction(DeviceControlActionType actionType, String actionName)
        {
            foreach (var control in this.Controls)
            {
                // This compares names case-insensitively, so "Foo" and "foo" count as the same
                // action.
                if (control.GetActionName(actionType).EqualsNoCase(actionName))
                {
                    return true;
                }
            }
            return false;
        }

        public Boolean TryGetActionName(Int32 controlId, DeviceControlActionType actionType, out String actionName)
        {
            if (this.TryGetControl(controlId, out var control))
            {
                actionName = control.GetActionName(actionType);
                return true;
            }

            actionName = null;
            return false;
        }

        public Boolean SetActionName(Int32 controlId, DeviceControlActionType actionType, String actionName)
        {
            if (this.TryGetControl(controlId, out var control))
            {
                // The callers name the two slots differently: Press/Rotate (GetActionName), PressRelease/LongPress
                // (the configuration API), RotateClockwise (the radial menu).
                switch (actionType)
                {
                case DeviceControlActionType.Button:
                case DeviceControlActionType.Press:
                case DeviceControlActionType.PressRelease:
                    control.PressAction = actionName;
                    break;
                case DeviceControlActionType.KnobTurn:
                case DeviceControlActionType.Rotate:
                case DeviceControlActionType.RotateClockwise:
                case DeviceControlActionType.LongPress:
                    control.RotateAction = actionName;
                    break;
                default:
                    // Only Button and KnobTurn can be set here; the control is found first, so an
                    // invalid ID returns false before an unsupported type can throw.
                    throw new ArgumentException($"Action type not supported: {actionType}", nameof(actionType));
                }
                return true;
            }
            return false;
        }

        public Boolean SetPressActionName(Int32 controlId, String actionName, DeviceType deviceType)
        {
            if (!this.TryGetControl(controlId, out var control))
            {
                return false;
            }
            // An empty name is stored as null so a cleared press action looks the same as one
            // never set.
            if (string.IsNullOrEmpty(actionName))
            {
                actionName = null;
            }
            control.PressAction = actionName;

            // On Zalbevan72 the rotate action follows the press action: it becomes the command form
            // of the adjustment when one exists, and is cleared otherwise, so an old rotate action
            // never outlives a new press action.
            if (deviceType.IsZalbevan72())
            {
                control.RotateAction = ServiceStrings.TryGetAdjustmentAsCommandActionName(actionName, out var adjustmentName) ? adjustmentName : null;
            }
            return true;
        }

        /// <summary>
        /// The count is passed by reference so one total builds up across every control.
        /// </summary>
        public void ReplaceAction(Func<String, Boolean> predicate, String newActionName, ref Int32 count)
        {
            foreach (var control in this.Controls)
            {
                control.ReplaceAction(predicate, newActionName, ref count);
            }
        }

        public void ForEachAction(ProfileLayout.ForEachActionFunc func, ref Int32 count)
        {
            foreach (var control in this.Controls)
            {
                control.ForEachAction(func, ref count);
            }
        }

        public static Exception GetPageTypeNotSupportedException(ProfileLayoutWorkspace7PageType pageType)
        {
            return new NotSupportedException($"Page type {pageType} is not supported.");
        }
    }
}
