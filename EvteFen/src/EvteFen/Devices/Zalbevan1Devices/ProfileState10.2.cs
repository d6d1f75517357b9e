/*
 * Resolves action names for a running profile from its layout mode. The workspace index comes from
 * the CustomMode flag set on this state plus the Fn flag passed in. ProfileLayout10 uses the same
 * formula when editing, so edits and lookups land in the same workspace. Each Try method traces a
 * warning and returns false when the workspace or the control slot cannot be read.
 */
using System;

namespace EvteFen.Devices.Zalbevan1Devices
{
    using EvteFen = global::Zalbevan.EvteFen;

    public class ProfileState10 : ProfileState
    {
        #region Private Fields

        private readonly ProfileLayoutMode10 layoutMode10;
        private Boolean customMode;
        private Zalbevan1ColorMode hueSatLum;

        #endregion

        #region Constructor

        public ProfileState10(EvteFen evteFen, SupportedApplication application, String modeName, ApplicationProfile profile, ProfileLayoutMode layoutMode)
            : base(evteFen, application, modeName, profile, layoutMode)
        {
            // The as-cast leaves layoutMode10 null for a mode of another type, and both Try
            // methods then throw NullReferenceException, so the mode passed in must be a
            // ProfileLayoutMode10.
            this.layoutMode10 = layoutMode as ProfileLayoutMode10;
        }

        #endregion

        #region Properties

        public bool CustomMode
        {
            get => this.customMode;
            set => this.customMode = value;
        }

        public Zalbevan1ColorMode HueSatLum
        {
            get => this.hueSatLum;
            set => this.hueSatLum = value;
        }

        #endregion

        #region Public Methods

        private Int32 GetWorkspaceIndex(Boolean isFnPressed) => GetWorkspaceIndex(isFnPressed, this.CustomMode);

        /// <summary>
        /// Custom is bit 1 and Fn is bit 0, giving 0 to 3: plain is 0, Fn is 1, custom is 2, and
        /// custom with Fn is 3.
        /// </summary>
        public static Int32 GetWorkspaceIndex(Boolean isFnPressed, Boolean isCustomMode)
        {
            return (Convert.ToInt32(isCustomMode) << 1) + Convert.ToInt32(isFnPressed);
        }

        /// <summary>
        /// A true result can still carry a null or empty name, since workspace slots start null.
        /// </summary>
        public Boolean TryGetPressActionName(Boolean isFnPressed, DeviceControlCode deviceControlCode, out String actionName)
        {
            var workspaceIndex = this.GetWorkspaceIndex(isFnPressed);
            if (!this.layoutMode10.TryGetWorkspace(workspaceIndex, out var workspace))
            {
                Tracer.Warning($"ProfileLayoutWorkspace10: Could not find workspace {workspaceIndex}");
                actionName = null;
                return false;
            }

            if (!workspace.TryGetPressActionName(deviceControlCode, out actionName))
            {
                Tracer.Warning($"ProfileLayoutWorkspace10: Could not find press action for control {deviceControlCode.GetDisplayName()} in workspace {workspaceIndex}");
                return false;
            }

            return true;
        }

        public Boolean TryGetRotateActionName(Boolean isFnPressed, DeviceControlCode deviceControlCode, out String actionName)
        {
            var workspaceIndex = this.GetWorkspaceIndex(isFnPressed);
            if (!this.layoutMode10.TryGetWorkspace(workspaceIndex, out var workspace))
            {
                Tracer.Warning($"ProfileLayoutWorkspace10: Could not find workspace {workspaceIndex}");
                actionName = null;
                return false;
            }

            if (!workspace.TryGetRotateActionName(deviceControlCode, out actionName))
            {
                Tracer.Warning($"ProfileLayoutWorkspace10: Could not find rotate action for control {deviceControlCode.GetDisplayName()} in workspace {workspaceIndex}");
                return false;
            }

            return true;
        }

        #endregion
    }
}
