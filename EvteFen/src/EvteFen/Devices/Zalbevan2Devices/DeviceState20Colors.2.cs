/*
 * Supplies fixed colors for device-state buttons. Each value is read once from embedded data when
 * the class is first used and then returned unchanged through properties. The Get…Color methods
 * choose between a base color and its Fn variant by whether Fn is pressed. For mode, page and
 * workspace they also use whether that item is active.
 */
namespace EvteFen.Devices.Zalbevan2Devices
{
    using System;

    public static class DeviceState20Colors
    {
        /// <summary>
        /// Each field is built once in the static initializer from an EmbeddedData integer cast to
        /// UInt32, so an exception thrown there surfaces as a type initialization error on first
        /// use of the class.
        /// </summary>
        private static readonly BitmapColor function = new BitmapColor((UInt32)EmbeddedData.GetInt(270));
        private static readonly BitmapColor wheelLock = new BitmapColor((UInt32)EmbeddedData.GetInt(271));
        private static readonly BitmapColor homeNormal = new BitmapColor((UInt32)EmbeddedData.GetInt(272));
        /// <summary>
        /// This is the only color that does not come from EmbeddedData; it uses the value with all
        /// bits set.
        /// </summary>
        private static readonly BitmapColor homeLocked = new BitmapColor(UInt32.MaxValue);
        private static readonly BitmapColor keyboard = new BitmapColor((UInt32)EmbeddedData.GetInt(273));
        private static readonly BitmapColor keyboardFn = new BitmapColor((UInt32)EmbeddedData.GetInt(274));
        private static readonly BitmapColor action = new BitmapColor((UInt32)EmbeddedData.GetInt(275));
        private static readonly BitmapColor actionFn = new BitmapColor((UInt32)EmbeddedData.GetInt(276));
        /// <summary>
        /// Reads index 272, the same index as homeNormal, so both fields hold the same value.
        /// </summary>
        private static readonly BitmapColor workspace = new BitmapColor((UInt32)EmbeddedData.GetInt(272));
        private static readonly BitmapColor workspaceActive = new BitmapColor((UInt32)EmbeddedData.GetInt(277));
        private static readonly BitmapColor workspaceActiveFn = new BitmapColor((UInt32)EmbeddedData.GetInt(278));
        private static readonly BitmapColor mode = new BitmapColor((UInt32)EmbeddedData.GetInt(279));
        private static readonly BitmapColor modeActive = new BitmapColor((UInt32)EmbeddedData.GetInt(280));
        /// <summary>
        /// Reads index 278, shared with workspaceActiveFn.
        /// </summary>
        private static readonly BitmapColor modeActiveFn = new BitmapColor((UInt32)EmbeddedData.GetInt(278));
        private static readonly BitmapColor page = new BitmapColor((UInt32)EmbeddedData.GetInt(281));
        private static readonly BitmapColor pageActive = new BitmapColor((UInt32)EmbeddedData.GetInt(282));
        /// <summary>
        /// Both page-active fields read index 282, so an active page gets the same color with or
        /// without Fn.
        /// </summary>
        private static readonly BitmapColor pageActiveFn = new BitmapColor((UInt32)EmbeddedData.GetInt(282));
        /// <summary>
        /// Reads index 279, shared with mode.
        /// </summary>
        private static readonly BitmapColor dynamicFolder = new BitmapColor((UInt32)EmbeddedData.GetInt(279));
        private static readonly BitmapColor dynamicFolderFn = new BitmapColor((UInt32)EmbeddedData.GetInt(283));

        /// <summary>
        /// The flag only picks between the two dynamic folder colors: false gives DynamicFolder and
        /// true gives DynamicFolderFn.
        /// </summary>
        public static BitmapColor GetDynamicFolderColor(Boolean isFnPressed) => 
            !isFnPressed ? DynamicFolder : DynamicFolderFn;

        public static BitmapColor Function => function;

        public static BitmapColor WheelLock => wheelLock;

        public static BitmapColor HomeNormal => homeNormal;

        public static BitmapColor HomeLocked => homeLocked;

        public static BitmapColor Keyboard => keyboard;

        public static BitmapColor KeyboardFn => keyboardFn;

        public static BitmapColor Action => action;

        public static BitmapColor ActionFn => actionFn;

        public static BitmapColor Workspace => workspace;

        public static BitmapColor WorkspaceActive => workspaceActive;

        public static BitmapColor WorkspaceActiveFn => workspaceActiveFn;

        public static BitmapColor Mode => mode;

        public static BitmapColor ModeActive => modeActive;

        public static BitmapColor ModeActiveFn => modeActiveFn;

        public static BitmapColor Page => page;

        public static BitmapColor PageActive => pageActive;

        public static BitmapColor PageActiveFn => pageActiveFn;

        public static BitmapColor DynamicFolder => dynamicFolder;

        public static BitmapColor DynamicFolderFn => dynamicFolderFn;

        public static BitmapColor GetActionColor(Boolean isFnPressed) => 
            !isFnPressed ? Action : ActionFn;

        public static BitmapColor GetKeyboardColor(Boolean isFnPressed) => 
            !isFnPressed ? Keyboard : KeyboardFn;

        /// <summary>
        /// The four cases are: inactive without Fn gives Mode, inactive with Fn gives ModeActive,
        /// active without Fn gives ModeActive, and active with Fn gives ModeActiveFn. Pressing Fn
        /// therefore shows an inactive mode in the active color.
        /// </summary>
        public static BitmapColor GetModeColor(Boolean isFnPressed, Boolean isModeActive)
        {
            if (!isModeActive)
            {
                return !isFnPressed ? Mode : ModeActive;
            }
            return !isFnPressed ? ModeActive : ModeActiveFn;
        }

        /// <summary>
        /// Follows the same four-case pattern as GetModeColor. Because PageActive and PageActiveFn
        /// share a value, three of the four cases return that same color.
        /// </summary>
        public static BitmapColor GetPageColor(Boolean isFnPressed, Boolean isPageActive)
        {
            if (!isPageActive)
            {
                return !isFnPressed ? Page : PageActive;
            }
            return !isFnPressed ? PageActive : PageActiveFn;
        }

        /// <summary>
        /// Follows the same pattern as well, for example an inactive workspace with Fn pressed
        /// returns WorkspaceActive.
        /// </summary>
        public static BitmapColor GetWorkspaceColor(Boolean isFnPressed, Boolean isWorkspaceActive)
        {
            if (!isWorkspaceActive)
            {
                return !isFnPressed ? Workspace : WorkspaceActive;
            }
            return !isFnPressed ? WorkspaceActive : WorkspaceActiveFn;
        }
    }
}
