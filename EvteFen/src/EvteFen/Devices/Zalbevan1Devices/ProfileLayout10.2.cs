/*
 * Edits and walks the action names stored per control in the layouts of one device family. Each
 * named mode holds an array of workspaces, and a workspace is picked from two things: the Fn state
 * of the action type, and whether the workspace name starts with "custom". It uses the same index
 * formula as the runtime state's lookups. The two Modify methods check the control code against
 * the button or encoder set, write into the picked workspace and then call Save for that
 * workspace's name. ReplaceAction and ForEachAction go mode by mode, workspace by workspace and
 * control code by control code, adding up how many slots they rewrote.
 */
using System;
using System.Linq;

namespace EvteFen.Devices.Zalbevan1Devices
{
    public class ProfileLayout10 : ProfileLayout
    {
        public ProfileLayout10()
        { }

        public ProfileLayout10(DeviceType deviceType, ApplicationMode[] modes, ApplicationProfileFlags profileFlags)
            : base(deviceType, modes, profileFlags)
        { }

        /// <summary>
        /// Only the Fn part of actionType matters here, because whatever the type, the action is
        /// written to the press slot. Returns false after tracing an error for a code outside the
        /// button set or a failed workspace lookup, and nothing is saved then.
        /// </summary>
        public bool ModifyTouchPageControl(string modeName, string workspaceName, Int32 controlIndex, DeviceControlActionType actionType, String action)
        {   // Button

            // The int is cast to DeviceControlCode before the membership test, so any value that
            // is not one of the button codes is turned away before any workspace is touched.
            if (!Zalbevan1DeviceControls.ButtonControlCodes.Contains((DeviceControlCode)controlIndex))
            {
                Tracer.Error($"Invalid button control index {controlIndex}");
                return false;
            }

            var workspace = this.GetWorkspace(modeName, workspaceName, actionType);
            if (workspace == null)
            {
                Tracer.Error($"Unknown mode or workspace name {workspaceName}");
                return false;
            }

            workspace.SetPressActionName((DeviceControlCode)controlIndex, action);

            // Save runs only after the write; it is keyed by the workspace's Name, not by
            // modeName.
            Save(ProfileLayout10ItemType.Mode, workspace.Name);
            return true;
        }

        /// <summary>
        /// Same checks as the button path, but the slot is chosen by IsPressAction. PressDown,
        /// PressUp, HoldStart and their Fn forms go to the press array. Rotate, ScrollLeft,
        /// ScrollRight, their Fn forms and any unlisted type go to the rotate array. Example:
        /// FnScrollLeft on a workspace named "custom" picks index (1 &lt;&lt; 1) + 1 = 3 and writes
        /// the rotate slot.
        /// </summary>
        public bool ModifyEncoderPageControl(string modeName, string workspaceName, Int32 controlIndex, DeviceControlActionType actionType, String action)
        {   // Encoder

            if (!Zalbevan1DeviceControls.EncoderControlCodes.Contains((DeviceControlCode)controlIndex))
            {
                Tracer.Error($"Invalid encoder control index {controlIndex}");
                return false;
            }

            var workspace = this.GetWorkspace(modeName, workspaceName, actionType);
            if (workspace == null)
            {
                Tracer.Error($"Unknown mode or workspace name {workspaceName}");
                return false;
            }

            if (IsPressAction(actionType))
            {
                workspace.SetPressActionName((DeviceControlCode)controlIndex, action);
            }
            else
            {
                workspace.SetRotateActionName((DeviceControlCode)controlIndex, action);
            }

            Save(ProfileLayout10ItemType.Mode, workspace.Name);
            return true;
        }

        /// <summary>
        /// Returns null when TryGetLayoutMode fails for modeName, or when the chosen slot is still
        /// null, as in a mode built with the parameterless constructor. The workspace name counts
        /// only through its "custom" prefix, so any other name selects a non-custom workspace.
        /// Example: FnPressDown with "main" gives (0 &lt;&lt; 1) + 1 = 1.
        /// </summary>
        public ProfileLayoutWorkspace10 GetWorkspace(string modeName, string workspaceName, DeviceControlActionType actionType)
        {
            if (!this.TryGetLayoutMode(modeName, out var layoutMode))
            {
                return null;
            }

            var isFnPressed = IsFnPressed(actionType);
            var isCustomMode = IsCustomMode(workspaceName);
            var workspaceIndex = ProfileState10.GetWorkspaceIndex(isFnPressed, isCustomMode);
            return layoutMode.Workspaces[workspaceIndex];
        }

        /// <summary>
        /// Overload for callers that already know the Fn and custom flags; it uses the same index
        /// formula, so it matches the other overload for equal flags.
        /// </summary>
        public ProfileLayoutWorkspace10 GetWorkspace(string modeName, bool isFnPressed, bool isCustomMode)
        {
            if (!this.TryGetLayoutMode(modeName, out var layoutMode))
            {
                return null;
            }

            var workspaceIndex = ProfileState10.GetWorkspaceIndex(isFnPressed, isCustomMode);
            return layoutMode.Workspaces[workspaceIndex];
        }


        /// <summary>
        /// The concrete mode type comes from the SupportedDevices factory for deviceType, and the
        /// mode is registered in this layout before it is returned.
        /// </summary>
        public override ProfileLayoutMode CreateLayoutMode(DeviceType deviceType, string modeName)
        {
            var layoutMode = SupportedDevices.CreateProfileLayoutMode(deviceType, modeName);
            this.AddLayoutMode(layoutMode);

            return layoutMode;
        }

        /// <summary>
        /// The foreach casts every entry of LayoutModes to ProfileLayoutMode10, so an entry of
        /// another type throws InvalidCastException; the result is the sum of rewritten slots over
        /// all modes.
        /// </summary>
        protected override int ReplaceAction(Func<string, bool> predicate, string newActionName)
        {
            var totalReplacedActionsCount = 0;
            foreach (ProfileLayoutMode10 layoutMode in this.LayoutModes)
            {
                totalReplacedActionsCount += this.ReplaceActionFromLayoutMode(layoutMode, predicate, newActionName);
            }

            return totalReplacedActionsCount;
        }

        private int ReplaceActionFromLayoutMode(ProfileLayoutMode10 layoutMode, Func<string, bool> predicate, string newActionName)
        {
            var replacedCount = 0;

            var workspaces = layoutMode.Workspaces;
            for (var i = 0; i < workspaces.Length; i++)
            {
                var workspace = workspaces[i];
                replacedCount += this.ReplaceActionFromWorkspace(workspace, predicate, newActionName);
            }

            return replacedCount;
        }

        /// <summary>
        /// Scans control codes 0 to 126, matching the 127-entry arrays of a workspace. The press
        /// and rotate slots of one code are tested independently, so a single code can add 2 to the
        /// count. Null or empty names are skipped before predicate runs, so predicate never sees
        /// them.
        /// </summary>
        private int ReplaceActionFromWorkspace(ProfileLayoutWorkspace10 workspace, Func<string, bool> predicate, string newActionName)
        {
            var replacedCount = 0;

            // Loop through the controlCodes of the layout
            for (var controlCode = default(DeviceControlCode); (Int32)controlCode < 127; controlCode++)
            {
                // Replace press actions
                if (workspace.TryGetPressActionName(controlCode, out var actionName)
                    && !String.IsNullOrEmpty(actionName)
                    && predicate(actionName))
                {
                    workspace.SetPressActionName(controlCode, newActionName);
                    replacedCount++;
                }

                // Replace rotate actions
                if (!workspace.TryGetRotateActionName(controlCode, out actionName))
                {
                    continue;
                }

                if (String.IsNullOrEmpty(actionName) || !predicate(actionName))
                {
                    continue;
                }

                workspace.SetRotateActionName(controlCode, newActionName);
                replacedCount++;
            }

            return replacedCount;
        }

        /// <summary>
        /// Unlike ReplaceAction, func decides per name both whether to rewrite and the new value,
        /// through its out argument. The total counts only slots where func returned true, not
        /// every action visited.
        /// </summary>
        protected override int ForEachAction(ProfileLayout.ForEachActionFunc func)
        {
            var totalActionsCount = 0;
            foreach (ProfileLayoutMode10 layoutMode in this.LayoutModes)
            {
                totalActionsCount += this.ForEachActionInLayoutMode(layoutMode, func);
            }

            return totalActionsCount;
        }

        private int ForEachActionInLayoutMode(ProfileLayoutMode10 layoutMode, ProfileLayout.ForEachActionFunc func)
        {
            var totalActionsCount = 0;

            var workspaces = layoutMode.Workspaces;
            for (var i = 0; i < workspaces.Length; i++)
            {
                var workspace = workspaces[i];
                totalActionsCount += this.ForEachActionInWorkspace(workspace, func);
            }

            return totalActionsCount;
        }

        /// <summary>
        /// newActionName is shared by both slots and all iterations, but it is written only right
        /// after a call to func that returned true, so it always holds that call's output.
        /// </summary>
        private int ForEachActionInWorkspace(ProfileLayoutWorkspace10 workspace, ProfileLayout.ForEachActionFunc func)
        {
            var newActionName = default(String);
            var totalActionsCount = 0;
            // Loop through the controlCodes of the layout
            for (var controlCode = default(DeviceControlCode); (Int32)controlCode < 127; controlCode++)
            {
                // Replace press actions
                if (workspace.TryGetPressActionName(controlCode, out var actionName)
                    && !String.IsNullOrEmpty(actionName)
                    && func(actionName, out newActionName))
                {
                    // Whatever func put in newActionName is stored as is, including null or empty,
                    // and later scans then skip that slot.
                    workspace.SetPressActionName(controlCode, newActionName);
                    totalActionsCount++;
                }

                // Replace rotate actions
                if (!workspace.TryGetRotateActionName(controlCode, out actionName))
                {
                    continue;
                }

                if (String.IsNullOrEmpty(actionName))
                {
                    continue;
                }

                if (!func(actionName, out newActionName))
                {
                    continue;
                }

                workspace.SetRotateActionName(controlCode, newActionName);
                totalActionsCount++;
            }

            return totalActionsCount;
        }

        public bool TryGetLayoutMode(string modeName, out ProfileLayoutMode10 layoutMode) => this.TryGetLayoutMode<ProfileLayoutMode10>(modeName, out layoutMode);

        /// <summary>
        /// Any action type not listed falls to false, which selects a non-Fn workspace.
        /// </summary>
        private static bool IsFnPressed(DeviceControlActionType actionType)
        {
            switch (actionType)
            {
                case DeviceControlActionType.PressDown:
                case DeviceControlActionType.PressUp:
                case DeviceControlActionType.HoldStart:
                case DeviceControlActionType.Rotate:
                case DeviceControlActionType.ScrollLeft:
                case DeviceControlActionType.ScrollRight:
                    return false;
                case DeviceControlActionType.FnPressDown:
                case DeviceControlActionType.FnPressUp:
                case DeviceControlActionType.FnHoldStart:
                case DeviceControlActionType.FnRotate:
                case DeviceControlActionType.FnScrollLeft:
                case DeviceControlActionType.FnScrollRight:
                    return true;
            }

            return false;
        }

        private static bool IsPressAction(DeviceControlActionType actionType)
        {
            switch (actionType)
            {
                case DeviceControlActionType.PressDown:
                case DeviceControlActionType.PressUp:
                case DeviceControlActionType.HoldStart:
                case DeviceControlActionType.FnPressDown:
                case DeviceControlActionType.FnPressUp:
                case DeviceControlActionType.FnHoldStart:
                    return true;
                case DeviceControlActionType.Rotate:
                case DeviceControlActionType.ScrollLeft:
                case DeviceControlActionType.ScrollRight:
                case DeviceControlActionType.FnRotate:
                case DeviceControlActionType.FnScrollLeft:
                case DeviceControlActionType.FnScrollRight:
                    return false;
            }

            return false;
        }

        /// <summary>
        /// Case-sensitive prefix test, so "custom2" counts as custom and "Custom" does not; a null
        /// name throws NullReferenceException.
        /// </summary>
        public static bool IsCustomMode(string workspaceName) => workspaceName.StartsWith("custom");
    }
}
