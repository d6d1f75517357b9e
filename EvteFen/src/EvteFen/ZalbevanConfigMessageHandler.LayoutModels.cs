/*
 * Builds in-memory models of a device profile layout from three source formats (the 10, 20 and 7
 * layout types) for use inside the config message handler. ModeDescriptor records a mode's name,
 * parent and workspace names, and WorkspaceModel records which touch, encoder and wheel pages each
 * workspace shows, by page name. Page models hold arrays of button or encoder controls. These
 * arrays are either fixed-size empty slots or built from a source page, which renumbers the
 * controls by position. For the 10 format, names are generated by putting a resource string in
 * front of the mode name.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public partial class ZalbevanConfigMessageHandler : EvteFenMessageHandler
    {
        private partial class ModeDescriptor
        {
            /// <summary>
            /// Workspace names of the mode in the order they were added; the constructors below
            /// fill it, and the 10-format constructor then picks the home workspace from it by
            /// index.
            /// </summary>
            private readonly List<String>      workspaceNames = new List<String>();

            /// <summary>
            /// The 10 format carries no workspace list, so names are generated from the mode name.
            /// One name is always added, and a second only when createWorkspacesNamesFromPageNumber
            /// is false. The two calls differ only in the flag passed to GetWorkspaceName10.
            /// </summary>
            public ModeDescriptor(Devices.Zalbevan1Devices.ProfileLayoutMode10 mode, Boolean createWorkspacesNamesFromPageNumber)
            {
                this.modeName = mode.ModeName;
                this.parentModeName = mode.ParentModeName;
                this.WorkspaceNames.Add(WorkspaceModel.GetWorkspaceName10(mode.ModeName, NumericConstants.azw(0) != 0));
                if (!createWorkspacesNamesFromPageNumber)
                {
                    this.WorkspaceNames.Add(WorkspaceModel.GetWorkspaceName10(mode.ModeName, NumericConstants.azw(1) != 0));
                }
                // Reads from the list filled just above, so it must stay after the Add calls or
                // the index would be out of range.
                this.homeWorkspaceName = this.WorkspaceNames[NumericConstants.azw(0)];
            }

            /// <summary>
            /// Copies the home workspace name as given by the source, separately from the workspace
            /// list, which keeps the source order.
            /// </summary>
            public ModeDescriptor(ProfileLayoutMode20 mode)
            {
                this.modeName = mode.ModeName;
                this.parentModeName = mode.ParentModeName;
                this.homeWorkspaceName = mode.HomeWorkspaceName;
                foreach (ProfileLayoutWorkspace20 workspace in mode.Workspaces)
                {
                    this.WorkspaceNames.Add(workspace.Name);
                }
            }

            /// <summary>
            /// Same mapping as the 20-format constructor, applied to the 7-format mode and
            /// workspace types.
            /// </summary>
            public ModeDescriptor(Devices.Zalbevan7Devices.ProfileLayoutMode7 mode)
            {
                this.modeName = mode.ModeName;
                this.parentModeName = mode.ParentModeName;
                this.homeWorkspaceName = mode.HomeWorkspaceName;
                foreach (Devices.Zalbevan7Devices.ProfileLayoutWorkspace7 workspace in mode.Workspaces)
                {
                    this.WorkspaceNames.Add(workspace.Name);
                }
            }
        }

        /// <summary>
        /// Common base for pages and workspaces that supplies the name, display name and
        /// description kept by ActionInfoBase. The parameterless form names the item with a fresh
        /// GUID, the name-only form leaves display name and description empty, and the source form
        /// copies all three.
        /// </summary>
        private abstract class PageItemBase : ActionInfoBase
        {
            public PageItemBase() : base(Helpers.NewGuid(), "", "")
            {
            }

            public PageItemBase(String name) : base(name, "", "")
            {
            }

            public PageItemBase(ProfileLayoutItem source) : base(source.Name, source.DisplayName, source.Description)
            {
            }
        }

        private class WorkspaceModel : PageItemBase
        {
            private readonly String              modeName;
            private readonly String[]            touchPageNames;
            private readonly String[]            encoderPageNames;
            private readonly String[]            wheelPageNames;

            public String                ModeName
            {
                get { return this.modeName; }
            }

            public String[]              TouchPageNames
            {
                get { return this.touchPageNames; }
            }

            public String[]              EncoderPageNames
            {
                get { return this.encoderPageNames; }
            }

            public String[]              WheelPageNames
            {
                get { return this.wheelPageNames; }
            }

            /// <summary>
            /// Used for generated workspaces: exactly one touch page and one encoder page.
            /// wheelPageNames stays null on this path, while the 7-format constructor sets an empty
            /// array, so readers of WheelPageNames meet both cases.
            /// </summary>
            public WorkspaceModel(String modeName, String workspaceName, String touchPageName, String encoderPageName, String workspaceDisplayName) : base(workspaceName)
            {
                this.touchPageNames = new String[] { touchPageName };
                this.encoderPageNames = new String[] { encoderPageName };
                this.modeName = modeName;
                this.DisplayName = workspaceDisplayName;
            }

            public WorkspaceModel(String modeName, ProfileLayoutWorkspace20 source) : base(source)
            {
                // ToArray copies the source lists, so later edits to the source do not change this
                // model.
                this.touchPageNames = source.TouchPageNames.ToArray();
                this.wheelPageNames = source.WheelPageNames.ToArray();
                this.encoderPageNames = source.EncoderPageNames.ToArray();
                this.modeName = modeName;
            }

            public WorkspaceModel(String modeName, Devices.Zalbevan7Devices.ProfileLayoutWorkspace7 source) : base(source)
            {
                // The 7 format has no wheel pages, so wheel names get an empty array; touch and
                // encoder names are fetched from one source by page type.
                this.touchPageNames = source.GetPageNames(Devices.Zalbevan7Devices.ProfileLayoutWorkspace7PageType.Touch);
                this.wheelPageNames = Array.Empty<String>();
                this.encoderPageNames = source.GetPageNames(Devices.Zalbevan7Devices.ProfileLayoutWorkspace7PageType.Encoder);
                this.modeName = modeName;
            }

            public static String GetWorkspaceName10(String modeName, Boolean showModeNameInWorkspaceName)
            {
                // For example, with the flag false the result is resource text 3870 followed
                // directly by modeName, with no separator added.
                if (!showModeNameInWorkspaceName)
                {
                    return StringResources.GetString(3870) + modeName;
                }
                return StringResources.GetString(3783) + modeName;
            }
        }

        /// <summary>
        /// Id and IsReadOnly are settable because pages renumber their controls and mark navigation
        /// controls after the controls are built.
        /// </summary>
        private class ControlBase
        {
            private Int32                controlId;
            private Boolean              isReadOnly;

            public Int32                 Id
            {
                get { return this.controlId; }
                set { this.controlId = value; }
            }

            public Boolean               IsReadOnly
            {
                get { return this.isReadOnly; }
                set { this.isReadOnly = value; }
            }
        }

        private class ControlPage<T> : PageItemBase where T : ButtonControl
        {
            private readonly T[]    controls;

            public T[]              Controls
            {
                get { return this.controls; }
            }

            /// <summary>
            /// Produces capacity slots that are all null, and the item is named by a fresh GUID;
            /// any code reading Controls must handle the null slots.
            /// </summary>
            public ControlPage(int capacity)
            {
                this.controls = new T[capacity];
            }

            public ControlPage(String name, int capacity):base(name)
            {
                this.controls = new T[capacity];
            }

            public ControlPage(ProfileLayoutItem source, IEnumerable<T> controls) : base(source)
            {
                // The callers pass a Select that creates new control objects on every enumeration.
                // Materializing it once keeps the Ids set below on the objects that are stored.
                this.controls = controls.ToArray();
                for (int index = 0; index < this.Controls.Length; index++)
                {
                    // Overwrites every Id with the array position, so the third control gets Id 2,
                    // replacing any control code set by a ButtonControl or EncoderControl
                    // constructor.
                    this.Controls[index].Id = index;
                }
            }
        }

        private class ButtonControl : ControlBase
        {
            private readonly String pressAction;
            private readonly String fnPressAction;

            public String           PressAction
            {
                get { return this.pressAction; }
            }

            public String           FnPressAction
            {
                get { return this.fnPressAction; }
            }

            /// <summary>
            /// Id keeps its default until a ControlPage assigns the position.
            /// </summary>
            public ButtonControl(ProfileLayoutButton source)
            {
                this.pressAction = source.PressAction;
                this.fnPressAction = source.FnPressAction;
            }

            public ButtonControl(DeviceControlCode controlCode, String pressAction, String fnPressAction)
            {
                // Id takes the numeric value of the control code; a source-built page may later
                // replace it with the position.
                this.Id =(int)controlCode;
                this.pressAction = pressAction;
                this.fnPressAction = fnPressAction;
            }

            /// <summary>
            /// The 7 format carries no Fn press action, so it passes null.
            /// </summary>
            public ButtonControl(Devices.Zalbevan7Devices.ProfileLayoutControl7 source) : this((DeviceControlCode)source.ControlId, source.PressAction, null)
            {
            }
        }

        private class PageModel : ControlPage<ButtonControl>
        {
            public PageModel(int capacity) : base(capacity)
            {
            }

            public PageModel(String name, int capacity) : base(name, capacity)
            {
            }

            public PageModel(ProfileLayoutButtonPage source) : base(source, source.Controls.Select((ProfileLayoutButton control) => new ButtonControl(control)))
            {
            }

            public PageModel(ProfileLayoutButtonPage source, DeviceType deviceType) : this(source)
            {
                // When the helper returns no indexes for this device type, the page keeps every
                // control editable.
                if (!PageNavigationHelper.TryGetTouchPagesNavigationControlIndexes(deviceType, out Int32 prevActionIndex, out Int32 nextActionIndex))
                {
                    return;
                }
                // Both the previous and next controls are checked; each is marked only if its slot
                // holds the expected navigation action.
                MarkNavigationControl(prevActionIndex, PageNavigationHelper.PrevPageActionName);
                MarkNavigationControl(nextActionIndex, PageNavigationHelper.NextPageActionName);
            }

            public PageModel(Devices.Zalbevan7Devices.ProfileLayoutPage7 source) : base(source, source.Controls.Select((Devices.Zalbevan7Devices.ProfileLayoutControl7 control) => new ButtonControl(control)))
            {
            }

            public static String GetButtonPageName10(String modeName, Boolean showModeNameInPageName)
            {
                // Same prefix-plus-mode-name scheme as GetWorkspaceName10, using the button page
                // resource strings.
                if (!showModeNameInPageName)
                {
                    return StringResources.GetString(3689) + modeName;
                }
                return StringResources.GetString(3679) + modeName;
            }

            private void MarkNavigationControl(int actionIndex, String actionName)
            {
                // Indexes at or past the end of the array are ignored instead of throwing.
                if (this.Controls.Length > actionIndex)
                {
                    ButtonControl? control = this.Controls[actionIndex];
                    // The null check covers empty slots from the capacity constructors. The action
                    // must match actionName case-insensitively, so a slot holding any other action
                    // is left unchanged.
                    if (control != null && control.PressAction.EqualsNoCase(actionName))
                    {
                        control.IsReadOnly = NumericConstants.azw(1) != 0;
                    }
                }
            }
        }

        private class EncoderControl : ButtonControl
        {
            private readonly String rotateAction;
            private readonly String fnRotateAction;

            public String            RotateAction
            {
                get { return this.rotateAction; }
            }

            public String            FnRotateAction
            {
                get { return this.fnRotateAction; }
            }

            /// <summary>
            /// Only RotateAction is copied from the source; FnRotateAction keeps its default here.
            /// </summary>
            public EncoderControl(ProfileLayoutEncoder source) : base(source)
            {
                this.rotateAction = source.RotateAction;
            }

            public EncoderControl(DeviceControlCode controlCode, String pressAction, String fnPressAction, String rotateAction, String fnRotateAction) : base(controlCode, pressAction, fnPressAction)
            {
                this.rotateAction = rotateAction;
                this.fnRotateAction = fnRotateAction;
            }

            /// <summary>
            /// The 7-format encoder keeps only its rotate action: both press actions and the Fn
            /// rotate action are null.
            /// </summary>
            public EncoderControl(Devices.Zalbevan7Devices.ProfileLayoutControl7 source) : base((DeviceControlCode)source.ControlId, null, null)
            {
                this.rotateAction = source.RotateAction;
                this.fnRotateAction = null;
            }
        }

        private class EncoderPageModel : ControlPage<EncoderControl>
        {
            public EncoderPageModel(ProfileLayoutEncoderPage source) : base(source, source.Controls.Select((ProfileLayoutEncoder control) => new EncoderControl(control)))
            {
            }

            public EncoderPageModel(int capacity) : base(capacity)
            {
            }

            public EncoderPageModel(String name, int capacity):base(name, capacity)
            {
            }

            public EncoderPageModel(Devices.Zalbevan7Devices.ProfileLayoutPage7 source) : base(source, source.Controls.Select((Devices.Zalbevan7Devices.ProfileLayoutControl7 control) => new EncoderControl(control)))
            {
            }

            public static String GetEncoderPageName10(String modeName, Boolean showModeNameInPageName)
            {
                // Same prefix-plus-mode-name scheme, using the encoder page resource strings.
                if (!showModeNameInPageName)
                {
                    return StringResources.GetString(3615) + modeName;
                }
                return StringResources.GetString(3551) + modeName;
            }
        }

        /// <summary>
        /// Wheel page described by a template name plus rotate and press actions that are read from
        /// the source's parameter dictionary instead of from controls.
        /// </summary>
        private class WheelPageModel : PageItemBase
        {
            private readonly String            templateName;
            private readonly String[]          rotateActions;
            private readonly String[]          pressActions;

            public String              TemplateName
            {
                get { return this.templateName; }
            }

            public String[]            RotateActions
            {
                get { return this.rotateActions; }
            }

            public String[]            PressActions
            {
                get { return this.pressActions; }
            }

            public WheelPageModel(ProfileLayoutWheelPage source) : base(source)
            {
                this.templateName = source.TemplateName;
                // Always a one-element array: the parameter stored under resource key 3424, or
                // NoAction when that key is absent.
                this.rotateActions = new String[] { source.Parameters.TryGetValue(StringResources.GetString(3424), out String value) ? value : ActionString.NoAction };
                // The press parameter can hold several actions, split on either of two separator
                // characters, and empty entries between adjacent separators are kept. When the key
                // is absent the result is a single NoAction.
                this.pressActions = (source.Parameters.TryGetValue(StringResources.GetString(3445), out String pressActionsString)) ? pressActionsString.Split(new Char[] { (Char)NumericConstants.azw(107), (Char)NumericConstants.azw(143) }) : new String[] { ActionString.NoAction };
            }
        }
    }
}
