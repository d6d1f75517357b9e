namespace EvteFen.Devices.Zalbevan2Devices
{
    using System;

    /// <summary>
    /// Holds one shared palette of colors for device buttons, with lookup helpers that pick a color
    /// from whether Fn is held and, for workspace, mode and page buttons, whether that item is
    /// active.
    /// </summary>
    public static class DeviceState20Colors
    {
        /// <summary>
        /// Each backing field is static readonly, so it can be set only in the static constructor
        /// below and is shared by every caller afterwards.
        /// </summary>
        private static readonly BitmapColor _Function;
        private static readonly BitmapColor _WheelLock;
        private static readonly BitmapColor _HomeNormal;
        private static readonly BitmapColor _HomeLocked;
        private static readonly BitmapColor _Keyboard;
        private static readonly BitmapColor _KeyboardFn;
        private static readonly BitmapColor _Action;
        private static readonly BitmapColor _ActionFn;
        private static readonly BitmapColor _Workspace;
        private static readonly BitmapColor _WorkspaceActive;
        private static readonly BitmapColor _WorkspaceActiveFn;
        private static readonly BitmapColor _Mode;
        private static readonly BitmapColor _ModeActive;
        private static readonly BitmapColor _ModeActiveFn;
        private static readonly BitmapColor _Page;
        private static readonly BitmapColor _PageActive;
        private static readonly BitmapColor _PageActiveFn;
        private static readonly BitmapColor _DynamicFolder;
        private static readonly BitmapColor _DynamicFolderFn;

        /// <summary>
        /// These properties return the stored instances directly; the Get...Color helpers below
        /// choose among them rather than building new colors.
        /// </summary>
        public static BitmapColor Function => _Function;
        public static BitmapColor WheelLock => _WheelLock;
        public static BitmapColor HomeNormal => _HomeNormal;
        public static BitmapColor HomeLocked => _HomeLocked;
        public static BitmapColor Keyboard => _Keyboard;
        public static BitmapColor KeyboardFn => _KeyboardFn;
        /// <summary>
        /// Returns KeyboardFn when isFnPressed is true and Keyboard otherwise; GetActionColor and
        /// GetDynamicFolderColor follow the same one-flag pattern.
        /// </summary>
        public static BitmapColor GetKeyboardColor(Boolean isFnPressed) => isFnPressed ? DeviceState20Colors.KeyboardFn : DeviceState20Colors.Keyboard;

        public static BitmapColor Action => _Action;
        public static BitmapColor ActionFn => _ActionFn;
        public static BitmapColor GetActionColor(Boolean isFnPressed) => isFnPressed ? DeviceState20Colors.ActionFn : DeviceState20Colors.Action;

        public static BitmapColor Workspace => _Workspace;
        public static BitmapColor WorkspaceActive => _WorkspaceActive;
        public static BitmapColor WorkspaceActiveFn => _WorkspaceActiveFn;
        /// <summary>
        /// Active status is checked first, then Fn. Active with Fn gives WorkspaceActiveFn, and
        /// active without Fn gives WorkspaceActive. Inactive with Fn gives WorkspaceActive, and
        /// inactive without Fn gives Workspace. So holding Fn on an inactive workspace shows the
        /// plain active color, not the Fn variant.
        /// </summary>
        public static BitmapColor GetWorkspaceColor(Boolean isFnPressed, Boolean isWorkspaceActive) => isWorkspaceActive ?
                                isFnPressed ? DeviceState20Colors.WorkspaceActiveFn : DeviceState20Colors.WorkspaceActive :
                                                                                isFnPressed ? DeviceState20Colors.WorkspaceActive : DeviceState20Colors.Workspace;

        public static BitmapColor Mode => _Mode;
        public static BitmapColor ModeActive => _ModeActive;
        public static BitmapColor ModeActiveFn => _ModeActiveFn;
        /// <summary>
        /// Uses the same two-flag table as GetWorkspaceColor. For example, isFnPressed true with
        /// isModeActive false returns ModeActive.
        /// </summary>
        public static BitmapColor GetModeColor(Boolean isFnPressed, Boolean isModeActive) => isModeActive ?
                                isFnPressed ? DeviceState20Colors.ModeActiveFn : DeviceState20Colors.ModeActive :
                                                                                isFnPressed ? DeviceState20Colors.ModeActive : DeviceState20Colors.Mode;



        public static BitmapColor Page => _Page;
        public static BitmapColor PageActive => _PageActive;
        public static BitmapColor PageActiveFn => _PageActiveFn;
        /// <summary>
        /// Follows the same table. PageActive and PageActiveFn are built from the same lookup
        /// index, so an active page shows the same color whether or not Fn is held. An inactive
        /// page with Fn also gets that color.
        /// </summary>
        public static BitmapColor GetPageColor(Boolean isFnPressed, Boolean isPageActive) => isPageActive ?
                                isFnPressed ? DeviceState20Colors.PageActiveFn : DeviceState20Colors.PageActive :
                                                                                isFnPressed ? DeviceState20Colors.PageActive : DeviceState20Colors.Page;


        public static BitmapColor DynamicFolder => _DynamicFolder;
        public static BitmapColor DynamicFolderFn => _DynamicFolderFn;
        public static BitmapColor GetDynamicFolderColor(Boolean isFnPressed) => isFnPressed ? DeviceState20Colors.DynamicFolderFn : DeviceState20Colors.DynamicFolder;


        
        /// <summary>
        /// Runs once, before the first access to any member of the class. Each field except
        /// HomeLocked is built from a UInt32 returned by NumericConstants.azw for a fixed index.
        /// Because several indices are reused, some differently named colors end up with equal
        /// values.
        /// </summary>
        static DeviceState20Colors()
        {
            DeviceState20Colors._Function = new BitmapColor((UInt32)NumericConstants.azw(279));
            DeviceState20Colors._WheelLock = new BitmapColor((UInt32)NumericConstants.azw(280));
            DeviceState20Colors._HomeNormal = new BitmapColor((UInt32)NumericConstants.azw(281));
            // HomeLocked is the only color given as a literal value instead of through an azw
            // lookup.
            DeviceState20Colors._HomeLocked = new BitmapColor(0xffffffff);
            DeviceState20Colors._Keyboard = new BitmapColor((UInt32)NumericConstants.azw(282));
            DeviceState20Colors._KeyboardFn = new BitmapColor((UInt32)NumericConstants.azw(283));
            DeviceState20Colors._Action = new BitmapColor((UInt32)NumericConstants.azw(284));
            DeviceState20Colors._ActionFn = new BitmapColor((UInt32)NumericConstants.azw(285));
            // Workspace uses index 281, the same as HomeNormal, so an inactive workspace with Fn
            // released matches the normal home color.
            DeviceState20Colors._Workspace = new BitmapColor((UInt32)NumericConstants.azw(281));
            DeviceState20Colors._WorkspaceActive = new BitmapColor((UInt32)NumericConstants.azw(286));
            DeviceState20Colors._WorkspaceActiveFn = new BitmapColor((UInt32)NumericConstants.azw(287));
            DeviceState20Colors._Mode = new BitmapColor((UInt32)NumericConstants.azw(288));
            DeviceState20Colors._ModeActive = new BitmapColor((UInt32)NumericConstants.azw(289));
            // Uses index 287, the same as WorkspaceActiveFn, so both Fn-active states share one
            // color.
            DeviceState20Colors._ModeActiveFn = new BitmapColor((UInt32)NumericConstants.azw(287));
            DeviceState20Colors._Page = new BitmapColor((UInt32)NumericConstants.azw(290));
            DeviceState20Colors._PageActive = new BitmapColor((UInt32)NumericConstants.azw(291));
            // Uses index 291, the same as PageActive on the line above.
            DeviceState20Colors._PageActiveFn = new BitmapColor((UInt32)NumericConstants.azw(291));
            // Uses index 288, the same as Mode, so a dynamic folder without Fn matches an inactive
            // mode button.
            DeviceState20Colors._DynamicFolder = new BitmapColor((UInt32)NumericConstants.azw(288));
            DeviceState20Colors._DynamicFolderFn = new BitmapColor((UInt32)NumericConstants.azw(292));
        }

    }
}
