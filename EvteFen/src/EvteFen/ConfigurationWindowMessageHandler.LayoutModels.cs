/*
 * Nested view models that turn saved profile layouts into objects for the configuration window:
 * buttons, encoders, wheel pages, workspaces and folder buttons. ControlGroup holds the array of
 * controls behind both button and encoder pages, since EncoderControl extends ButtonControl. A
 * group is either sized empty by a count or filled from a layout item. When filled from a layout
 * item, each control's Id is reset to its array position. The device-aware ButtonPageModel
 * constructor first builds the page through the plain one, then locks navigation buttons, so the
 * lock depends on Controls already being filled. The Get...Name10 helpers add an "MX10-" prefix
 * when their flag is true.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using EvteFen.Devices.Zalbevan7Devices;

    public partial class ConfigurationWindowMessageHandler : EvteFenMessageHandler
    {
        /// <summary>
        /// Holds the Id and read-only flag shared by every control kind.
        /// </summary>
        private class ControlBase
        {
            private Int32 controlIdValue;
            private Boolean readOnlyValue;
            public Int32 Id { get => controlIdValue; set => controlIdValue = value; }

            public Boolean IsReadOnly { get => readOnlyValue; set => readOnlyValue = value; }
        }

        private class ButtonControl : ControlBase
        {
            private readonly String pressActionValue;
            private readonly String fnPressActionValue;
            public String PressAction { get => pressActionValue; }

            public String FnPressAction { get => fnPressActionValue; }

            /// <summary>
            /// Id is left unset here; the ControlGroup constructor with assignIds set renumbers it
            /// afterwards.
            /// </summary>
            public ButtonControl(ProfileLayoutButton button)
            {
                pressActionValue = button.PressAction;
                fnPressActionValue = button.FnPressAction;
            }

            public ButtonControl(DeviceControlCode controlCode, String pressAction, String fnPressAction)
            {
                // Id here is the numeric value of the device control code, not an array position.
                Id = (Int32)controlCode;
                pressActionValue = pressAction;
                fnPressActionValue = fnPressAction;
            }

            /// <summary>
            /// Controls from layout 7 carry no Fn action, so FnPressAction is null.
            /// </summary>
            public ButtonControl(ProfileLayoutControl7 control)
            : this((DeviceControlCode)control.ControlId, control.PressAction, null)
            {
            }
        }

        private partial class ButtonPageModel : ControlGroup<ButtonControl>
        {
            /// <summary>
            /// The page gets controlCount null slots.
            /// </summary>
            public ButtonPageModel(Int32 controlCount)
            : base(controlCount)
            {
            }

            public ButtonPageModel(String name, Int32 controlCount)
            : base(name, controlCount)
            {
            }

            /// <summary>
            /// Controls get Ids 0 to n-1 in page order.
            /// </summary>
            public ButtonPageModel(ProfileLayoutButtonPage page)
            : base(page, page.Controls.Select(button => new ButtonControl(button)), true)
            {
            }

            public ButtonPageModel(ProfileLayoutButtonPage page, DeviceType deviceType)
            : this(page)
            {
                Int32 prevPageIndex;
                Int32 nextPageIndex;
                // Device types without touch navigation indexes return here and leave every
                // control editable.
                if (!PageNavigationHelper.TryGetTouchPagesNavigationControlIndexes(deviceType, out prevPageIndex, out nextPageIndex))
                {
                    return;
                }

                // A slot is locked only if it actually holds the matching action. For example, if
                // slot 3 is the previous-page index and holds that action, it becomes read-only;
                // if the user put another action there, it stays editable.
                MarkReadOnlyByAction(prevPageIndex, PageNavigationHelper.PrevPageActionName);
                MarkReadOnlyByAction(nextPageIndex, PageNavigationHelper.NextPageActionName);
            }

            private void MarkReadOnlyByAction(Int32 controlIndex, String actionName)
            {
                // An index at or past the end of Controls is ignored, so a page smaller than the
                // device's navigation layout is left unchanged.
                if (Controls.Length <= controlIndex)
                {
                    return;
                }

                var control = this.Controls[controlIndex];
                // Slots stay null on pages created from a count.
                if (control == null)
                {
                    return;
                }

                // Only a control whose press action matches the navigation action name is locked.
                if (!control.PressAction.EqualsNoCase(actionName))
                {
                    return;
                }

                control.IsReadOnly = true;
            }

            /// <summary>
            /// For example, "Main" gives "MX10-PageButtons-Main" when isMx10 is true and
            /// "PageButtons-Main" when it is false.
            /// </summary>
            public static String GetButtonPageName10(String name, Boolean isMx10) => isMx10 == true ? "MX10-PageButtons-" + name : "PageButtons-" + name;
        }

        private class EncoderControl : ButtonControl
        {
            private readonly String rotateActionValue;
            private readonly String fnRotateActionValue;
            public String RotateAction { get => rotateActionValue; }

            public String FnRotateAction { get => fnRotateActionValue; }

            /// <summary>
            /// The press actions come from the base constructor, and the Fn rotate action stays
            /// null.
            /// </summary>
            public EncoderControl(ProfileLayoutEncoder encoder)
            : base(encoder)
            {
                rotateActionValue = encoder.RotateAction;
            }

            public EncoderControl(DeviceControlCode controlCode, String pressAction, String fnPressAction, String rotateAction, String fnRotateAction)
            : base(controlCode, pressAction, fnPressAction)
            {
                rotateActionValue = rotateAction;
                fnRotateActionValue = fnRotateAction;
            }

            /// <summary>
            /// Layout 7 encoders keep only a rotate action, so both press actions are null.
            /// </summary>
            public EncoderControl(ProfileLayoutControl7 control)
            : base((DeviceControlCode)control.ControlId, null, null)
            {
                rotateActionValue = control.RotateAction;
                fnRotateActionValue = null;
            }
        }

        private class EncoderPageModel : ControlGroup<EncoderControl>
        {
            public EncoderPageModel(ProfileLayoutEncoderPage page)
            : base(page, page.Controls.Select(encoder => new EncoderControl(encoder)), true)
            {
            }

            public EncoderPageModel(Int32 controlCount)
            : base(controlCount)
            {
            }

            public EncoderPageModel(String name, Int32 controlCount)
            : base(name, controlCount)
            {
            }

            public EncoderPageModel(ProfileLayoutPage7 page)
            : base(page, page.Controls.Select(control => new EncoderControl(control)), true)
            {
            }

            /// <summary>
            /// For example, "Audio" with isMx10 true gives "MX10-PageEncoders-Audio".
            /// </summary>
            public static String GetEncoderPageName10(String name, Boolean isMx10) => isMx10 == true ? "MX10-PageEncoders-" + name : "PageEncoders-" + name;
        }

        private class WheelPageModel : LayoutItemBase
        {
            private readonly String templateNameValue;
            private readonly String[] rotateActionList;
            private readonly String[] pressActionList;
            public String TemplateName { get => templateNameValue; }

            public String[] RotateActions { get => rotateActionList; }

            public String[] PressActions { get => pressActionList; }

            public WheelPageModel(ProfileLayoutWheelPage page)
            : base(page)
            {
                templateNameValue = page.TemplateName;

                // The rotate list always has one entry: the raw "images" value if present,
                // otherwise NoAction.
                rotateActionList = new[] { page.Parameters.TryGetValue("images", out var images) == true ? images : ActionString.NoAction };

                // "buttonImages" is split on both commas and semicolons, so "a,b;c" gives three
                // actions. Empty pieces are kept, so "a,,b" gives three entries, one of them
                // empty. A missing key gives a single NoAction.
                pressActionList = page.Parameters.TryGetValue("buttonImages", out var buttonImages) == true ? buttonImages.Split(new[] { ',', ';' }) : new[] { ActionString.NoAction };
            }
        }

        private partial class WorkspaceModel : LayoutItemBase
        {
            /// <summary>
            /// The page name lists are copied into arrays, so later changes to the workspace's
            /// lists do not reach the model.
            /// </summary>
            public WorkspaceModel(String name, ProfileLayoutWorkspace20 workspace)
            : base(workspace)
            {
                modeName = name;
                touchPageNames = workspace.TouchPageNames.ToArray();
                encoderPageNames = workspace.EncoderPageNames.ToArray();
                wheelPageNames = workspace.WheelPageNames.ToArray();
            }

            public WorkspaceModel(String name, ProfileLayoutWorkspace7 workspace)
            : base(workspace)
            {
                modeName = name;
                touchPageNames = workspace.GetPageNames(ProfileLayoutWorkspace7PageType.ButtonsPage);
                encoderPageNames = workspace.GetPageNames(ProfileLayoutWorkspace7PageType.EncodersPage);
                // Layout 7 workspaces have no wheel pages, so this list is empty rather than null.
                wheelPageNames = Array.Empty<String>();
            }

            /// <summary>
            /// For example, "Home" becomes "MX10-Home" when isMx10 is true and stays "Home"
            /// otherwise.
            /// </summary>
            public static String GetWorkspaceName10(String name, Boolean isMx10) => isMx10 == true ? "MX10-" + name : name;
        }

        private class ControlGroup<TControl> : LayoutItemBase
        where TControl : ButtonControl
        {
            private readonly TControl[] controls;
            public TControl[] Controls { get => controls; }

            /// <summary>
            /// All elements are null until they are filled.
            /// </summary>
            public ControlGroup(Int32 controlCount)
            {
                controls = new TControl[controlCount];
            }

            public ControlGroup(String name, Int32 controlCount)
            : base(name)
            {
                controls = new TControl[controlCount];
            }

            public ControlGroup(ProfileLayoutItem item, IEnumerable<TControl> items, Boolean assignIds = true)
            : base(item)
            {
                // The sequence is enumerated once here, which is when the page constructors'
                // Select lambdas actually create the controls.
                controls = items.ToArray();
                if (assignIds)
                {
                    // This overwrites any Id the control constructors set, for example one taken
                    // from a control code.
                    for (var index = 0; index < Controls.Length; ++index)
                    {
                        Controls[index].Id = index;
                    }
                }
            }
        }

        private class FolderButton : ButtonControl
        {
            private readonly ButtonPageModel folder;
            public ButtonPageModel Folder { get => folder; }

            /// <summary>
            /// Folder stays null unless the press action is a profile action that names a buttons
            /// page found in the layout. Each early return leaves it null.
            /// </summary>
            public FolderButton(ProfileLayoutControl7 control, ProfileLayout7 layout)
            : base(control)
            {
                if (String.IsNullOrEmpty(control.PressAction))
                {
                    return;
                }

                var actionString = new ActionString(control.PressAction);
                if (actionString.IsProfileAction() == false)
                {
                    return;
                }

                if (layout == null)
                {
                    return;
                }

                // The action's parameter is used as the name of the buttons page to look up.
                if (layout.TryGetPage(ProfileLayoutWorkspace7PageType.ButtonsPage, actionString.ActionParameter, out var page) == false)
                {
                    return;
                }

                folder = new ButtonPageModel(page, layout);
            }
        }
    }
}
