/*
 * Nested model types for a configuration window, built from three layout families: the
 * ProfileLayout*20 types, the Zalbevan7 layout types and the Zalbevan1 Mode10 type. Workspaces,
 * pages and modes all carry a name, display name and description through LayoutItemBase into
 * ActionInfoBase. ControlContainer holds a fixed array of controls, and TouchPageModel fills it
 * with ButtonControl entries. A FolderControl can nest a TouchPageModel for the page its press
 * action names. PageModelFactory turns modes, workspaces and pages into CommandActionModel entries
 * in its Actions list, and ProfileMode gathers each mode's workspace names.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EvteFen;

public partial class ConfigurationWindowMessageHandler : EvteFenMessageHandler
{
	/// <summary>
	/// Holds one array of page names per page kind, and each constructor fills them from a
	/// different source; the format-string constructor assigns no wheel array, so WheelPageNames is
	/// null for instances built that way.
	/// </summary>
	private class WorkspaceModel : LayoutItemBase
	{
		private readonly string modeName;

		private readonly string[] touchPageNames;

		private readonly string[] encoderPageNames;

		private readonly string[] wheelPageNames;

		public string ModeName => modeName;

		public string[] TouchPageNames => touchPageNames;

		public string[] EncoderPageNames => encoderPageNames;

		public string[] WheelPageNames => wheelPageNames;

		/// <summary>
		/// Prepends one of two resource strings, chosen by isHome, to the mode name; ProfileMode
		/// uses this to make workspace names for Mode10 layouts, which have no workspace list.
		/// </summary>
		public static string GetWorkspaceName10(string modeName, bool isHome)
		{
			if (!isHome)
			{
				return StringResources.GetString(7006) + modeName;
			}
			return StringResources.GetString(6602) + modeName;
		}

		/// <summary>
		/// Touch and encoder arrays each get a single element, holding the given format string.
		/// </summary>
		public WorkspaceModel(string modeName, string workspaceName, string touchWorkspaceFormat, string encoderWorkspaceFormat, string displayName)
			: base(workspaceName)
		{
			string[] touchNames = new string[NumericConstants.azw(1)];
			touchNames[NumericConstants.azw(0)] = touchWorkspaceFormat;
			touchPageNames = touchNames;
			string[] encoderNames = new string[NumericConstants.azw(1)];
			encoderNames[NumericConstants.azw(0)] = encoderWorkspaceFormat;
			encoderPageNames = encoderNames;
			this.modeName = modeName;
			DisplayName = displayName;
		}

		/// <summary>
		/// ToArray makes new arrays, so later changes to the workspace's page lists do not reach
		/// this model.
		/// </summary>
		public WorkspaceModel(string modeName, ProfileLayoutWorkspace20 workspace)
			: base(workspace)
		{
			touchPageNames = workspace.TouchPageNames.ToArray();
			encoderPageNames = workspace.EncoderPageNames.ToArray();
			wheelPageNames = workspace.WheelPageNames.ToArray();
			this.modeName = modeName;
		}

		/// <summary>
		/// Page names are fetched separately for each page type from the Zalbevan7 workspace.
		/// </summary>
		public WorkspaceModel(string modeName, EvteFen.Devices.Zalbevan7Devices.ProfileLayoutWorkspace7 workspace)
			: base(workspace)
		{
			touchPageNames = workspace.GetPageNames(EvteFen.Devices.Zalbevan7Devices.ProfileLayoutWorkspace7PageType.Touch);
			encoderPageNames = workspace.GetPageNames(EvteFen.Devices.Zalbevan7Devices.ProfileLayoutWorkspace7PageType.Encoder);
			// Zalbevan7 workspaces supply no wheel pages, so this gets an empty array rather than
			// null.
			wheelPageNames = Array.Empty<string>();
			this.modeName = modeName;
		}
	}

	/// <summary>
	/// Id and IsReadOnly stay settable after construction, because ControlContainer renumbers Ids
	/// and TouchPageModel marks navigation buttons read-only.
	/// </summary>
	private class ControlModel
	{
		public int Id { get; set; }

		public bool IsReadOnly { get; set; }
	}

	/// <summary>
	/// A fixed-length control array; the count-only constructors leave every slot null for the
	/// caller to fill, and the unnamed one gets a generated name from LayoutItemBase.
	/// </summary>
	private class ControlContainer<TControl> : LayoutItemBase where TControl : ButtonControl
	{
		private readonly TControl[] controlArray;

		public TControl[] Controls => controlArray;

		public ControlContainer(int numberOfControls)
		{
			controlArray = new TControl[numberOfControls];
		}

		public ControlContainer(string name, int numberOfControls)
			: base(name)
		{
			controlArray = new TControl[numberOfControls];
		}

		/// <summary>
		/// When addIndexes is set, each control's Id is overwritten with its array position,
		/// replacing any Id its own constructor set, so controls must then contain no null entries.
		/// </summary>
		public ControlContainer(ProfileLayoutItem layoutItem, IEnumerable<TControl> controls, bool addIndexes = true)
			: base(layoutItem)
		{
			controlArray = controls.ToArray();
			if (!addIndexes)
			{
				return;
			}
			for (int index = NumericConstants.azw(0); index < Controls.Length; index += NumericConstants.azw(1))
			{
				Controls[index].Id = index;
			}
		}
	}

	/// <summary>
	/// A button's normal and Fn press actions, fixed at construction.
	/// </summary>
	private class ButtonControl : ControlModel
	{
		private readonly string pressAction;

		private readonly string fnPressAction;

		public string PressAction => pressAction;

		public string FnPressAction => fnPressAction;

		/// <summary>
		/// Id is left at its default here; a ControlContainer built with addIndexes sets it from
		/// the control's position.
		/// </summary>
		public ButtonControl(ProfileLayoutButton button)
		{
			pressAction = button.PressAction;
			fnPressAction = button.FnPressAction;
		}

		/// <summary>
		/// The Id comes straight from the numeric value of the device control code.
		/// </summary>
		public ButtonControl(Zalbevan.DeviceControlCode index, string action, string fnAction)
		{
			Id = (int)index;
			pressAction = action;
			fnPressAction = fnAction;
		}

		/// <summary>
		/// Zalbevan7 controls carry no Fn action, so null is passed for it, and ControlId is cast
		/// to a DeviceControlCode to become the Id.
		/// </summary>
		public ButtonControl(EvteFen.Devices.Zalbevan7Devices.ProfileLayoutControl7 control)
			: this((Zalbevan.DeviceControlCode)control.ControlId, control.PressAction, null)
		{
		}
	}

	private class FolderControl : ButtonControl
	{
		private readonly TouchPageModel folder;

		public TouchPageModel Folder => folder;

		public FolderControl(EvteFen.Devices.Zalbevan7Devices.ProfileLayoutControl7 control, EvteFen.Devices.Zalbevan7Devices.ProfileLayout7 layout)
			: this(control, layout, NumericConstants.azw(0) != 0)
		{
		}

		/// <summary>
		/// Folder stays null unless all four checks pass: the press action is non-empty, the layout
		/// is present, ServiceStrings treats the action as a profile action, and the layout has a
		/// Button page named by the action parameter. Callers must therefore check Folder for null.
		/// </summary>
		public FolderControl(EvteFen.Devices.Zalbevan7Devices.ProfileLayoutControl7 control, EvteFen.Devices.Zalbevan7Devices.ProfileLayout7 layout, bool reportFolderContents)
			: base(control)
		{
			if (string.IsNullOrEmpty(control.PressAction))
			{
				return;
			}
			if (layout == null)
			{
				return;
			}
			ActionString actionString = new ActionString(control.PressAction);
			if (!ServiceStrings.IsProfileAction(actionString))
			{
				return;
			}
			if (!layout.TryGetPage(EvteFen.Devices.Zalbevan7Devices.ProfileLayoutWorkspace7PageType.Button, actionString.ActionParameter, out EvteFen.Devices.Zalbevan7Devices.ProfileLayoutPage7 page))
			{
				return;
			}
			folder = new TouchPageModel(page, layout, reportFolderContents);
			// When folder contents are reported, the nested page's display name and description
			// are cleared.
			if (reportFolderContents)
			{
				Folder.DisplayName = null;
				Folder.Description = null;
			}
		}
	}

	private partial class TouchPageModel : ControlContainer<ButtonControl>
	{
		/// <summary>
		/// Works like GetWorkspaceName10, but with its own pair of resource prefixes for button
		/// pages.
		/// </summary>
		public static string GetButtonPageName10(string modeName, bool isHome)
		{
			if (!isHome)
			{
				return StringResources.GetString(6818) + modeName;
			}
			return StringResources.GetString(6802) + modeName;
		}

		/// <summary>
		/// Slots start out null until a caller fills them.
		/// </summary>
		public TouchPageModel(int numberOfControls)
			: base(numberOfControls)
		{
		}

		public TouchPageModel(string name, int numberOfControls)
			: base(name, numberOfControls)
		{
		}

		/// <summary>
		/// Wraps each layout button in a ButtonControl and passes a flag that controls whether the
		/// base assigns Ids from array positions.
		/// </summary>
		public TouchPageModel(ProfileLayoutButtonPage page)
			: base(page, page.Controls.Select((ProfileLayoutButton button) => new ButtonControl(button)), NumericConstants.azw(1) != 0)
		{
		}

		/// <summary>
		/// The device type decides which two slots hold the previous-page and next-page buttons; if
		/// the helper reports none, no control is changed.
		/// </summary>
		public TouchPageModel(ProfileLayoutButtonPage page, DeviceType deviceType)
			: this(page)
		{
			int controlIndex;
			int controlIndex2;
			if (PageNavigationHelper.TryGetTouchPagesNavigationControlIndexes(deviceType, out controlIndex, out controlIndex2))
			{
				ApplyNavigationControl(controlIndex, PageNavigationHelper.PrevPageActionName);
				ApplyNavigationControl(controlIndex2, PageNavigationHelper.NextPageActionName);
			}
		}

		/// <summary>
		/// An index past the end or an empty slot is ignored. The slot is marked read-only only
		/// when its press action matches the navigation action under EqualsNoCase, so a
		/// user-reassigned button stays editable.
		/// </summary>
		private void ApplyNavigationControl(int controlIndex, string navigationAction)
		{
			if (base.Controls.Length <= controlIndex)
			{
				return;
			}
			ButtonControl control = base.Controls[controlIndex];
			if (control == null)
			{
				return;
			}
			if (control.PressAction.EqualsNoCase(navigationAction))
			{
				control.IsReadOnly = true;
			}
		}
	}

	private partial class EncoderControl : ButtonControl
	{
		/// <summary>
		/// Adds rotate actions for the normal and Fn layers on top of the button press actions.
		/// </summary>
		private readonly string rotateAction;

		private readonly string fnRotateAction;

		public string RotateAction => rotateAction;

		public string FnRotateAction => fnRotateAction;

		/// <summary>
		/// The layout encoder is passed to the ButtonControl constructor for its press actions;
		/// fnRotateAction is left null on this path.
		/// </summary>
		public EncoderControl(ProfileLayoutEncoder encoder)
			: base(encoder)
		{
			rotateAction = encoder.RotateAction;
		}

		public EncoderControl(Zalbevan.DeviceControlCode index, string action, string fnAction, string rotateAction, string fnRotateAction)
			: base(index, action, fnAction)
		{
			this.rotateAction = rotateAction;
			this.fnRotateAction = fnRotateAction;
		}
	}

	private partial class PageModelFactory
	{
		/// <summary>
		/// Adds one workspace-level action per workspace, only when the mode has more workspaces
		/// than NumericConstants.azw(1), and one action per press page. Names join mode, workspace
		/// and page names with resource separator 2363. The super-group is the mode name only when
		/// workspaceIsHome is set, and null otherwise.
		/// </summary>
		private void AppendNavigationActions(EvteFen.Devices.Zalbevan7Devices.ProfileLayoutMode7 modeLayout, bool workspaceIsHome)
		{
			foreach (EvteFen.Devices.Zalbevan7Devices.ProfileLayoutWorkspace7 workspace in modeLayout.Workspaces)
			{
				string superGroupName = workspaceIsHome ? modeLayout.ModeName : null;
				if (modeLayout.Workspaces.Count > NumericConstants.azw(1))
				{
					CommandActionModel action = new CommandActionModel(CommonStrings.GenericPluginName, StringResources.GetString(2388), modeLayout.ModeName + StringResources.GetString(2363) + workspace.Name, workspace.DisplayName, workspace.Description, StringResources.GetString(2361), GenericActions.NavigationSuperGroupName, superGroupName, NumericConstants.azw(0) != 0);
					Actions.Add(action);
				}
				foreach (EvteFen.Devices.Zalbevan7Devices.ProfileLayoutPage7 page in workspace.PressPages)
				{
					CommandActionModel action2 = new CommandActionModel(CommonStrings.GenericPluginName, StringResources.GetString(2308), modeLayout.ModeName + StringResources.GetString(2363) + workspace.Name + StringResources.GetString(2363) + page.Name, page.DisplayName, page.Description, StringResources.GetString(2272), GenericActions.NavigationSuperGroupName, superGroupName, NumericConstants.azw(0) != 0);
					Actions.Add(action2);
				}
			}
		}

		/// <summary>
		/// Sorts each of the four lists in place with its default ordering.
		/// </summary>
		private void SortActions()
		{
			Actions.Sort();
			ProfileActionTemplates.Sort();
			ProfileActions.Sort();
			Macros.Sort();
		}

		/// <summary>
		/// Joins mode, workspace and button names with resource separator 3885. The new action is
		/// stored in actionContext.Action, so the caller sees it through the ref.
		/// actionContext.Label goes in the argument slot where AppendNavigationActions passes the
		/// super-group name.
		/// </summary>
		private void AppendPageAction(string buttonName, ProfileLayoutItem templateFolderLayoutItem, string id, string icon, ref ModeContext modeContext, ref WorkspaceContext workspaceContext, ref ActionContext actionContext)
		{
			string name = CommonStrings.GenericPluginName;
			string actionName = modeContext.Mode.ModeName + StringResources.GetString(3885) + workspaceContext.Workspace.Name + StringResources.GetString(3885) + buttonName;
			actionContext.Action = new CommandActionModel(name, id, actionName, templateFolderLayoutItem.DisplayName, templateFolderLayoutItem.Description, icon, GenericActions.NavigationSuperGroupName, actionContext.Label, NumericConstants.azw(0) != 0);
			Actions.Add(actionContext.Action);
		}

		/// <summary>
		/// These small structs are passed by ref, so AppendPageAction can write its result back
		/// into ActionContext.
		/// </summary>
		private struct ModeContext
		{
			public ProfileLayoutMode20 Mode;

			public PageModelFactory Owner;
		}

		private struct WorkspaceContext
		{
			public ProfileLayoutWorkspace20 Workspace;
		}

		private struct ActionContext
		{
			public CommandActionModel Action;

			public string Label;
		}
	}

	private class ProfileMode
	{
		private readonly string modeName;

		private readonly string parentModeName;

		private readonly string homeWorkspaceName;

		public string ModeName => modeName;

		public string ParentModeName => parentModeName;

		public string HomeWorkspaceName => homeWorkspaceName;

		public List<string> WorkspaceNames => workspaceNames;

		/// <summary>
		/// A Mode10 layout lists no workspaces, so names are made with GetWorkspaceName10: one for
		/// a preview, two otherwise. The first name always becomes homeWorkspaceName.
		/// </summary>
		public ProfileMode(EvteFen.Devices.Zalbevan1Devices.ProfileLayoutMode10 modeLayout, bool isPreview)
		{
			workspaceNames = new List<string>();
			modeName = modeLayout.ModeName;
			parentModeName = modeLayout.ParentModeName;
			WorkspaceNames.Add(ConfigurationWindowMessageHandler.WorkspaceModel.GetWorkspaceName10(modeLayout.ModeName, NumericConstants.azw(0) != 0));
			if (!isPreview)
			{
				WorkspaceNames.Add(ConfigurationWindowMessageHandler.WorkspaceModel.GetWorkspaceName10(modeLayout.ModeName, NumericConstants.azw(1) != 0));
			}
			homeWorkspaceName = WorkspaceNames[NumericConstants.azw(0)];
		}

		/// <summary>
		/// The initializer runs before any constructor body, so WorkspaceNames is non-null in the
		/// other two constructors.
		/// </summary>
		private readonly List<string> workspaceNames = new List<string>();

		/// <summary>
		/// Workspace names are copied in layout order; the home workspace name comes from the
		/// layout and is not checked against this list.
		/// </summary>
		public ProfileMode(ProfileLayoutMode20 modeLayout)
		{
			modeName = modeLayout.ModeName;
			parentModeName = modeLayout.ParentModeName;
			homeWorkspaceName = modeLayout.HomeWorkspaceName;
			foreach (ProfileLayoutWorkspace20 workspace in modeLayout.Workspaces)
			{
				WorkspaceNames.Add(workspace.Name);
			}
		}

		public ProfileMode(EvteFen.Devices.Zalbevan7Devices.ProfileLayoutMode7 modeLayout)
		{
			modeName = modeLayout.ModeName;
			parentModeName = modeLayout.ParentModeName;
			homeWorkspaceName = modeLayout.HomeWorkspaceName;
			foreach (EvteFen.Devices.Zalbevan7Devices.ProfileLayoutWorkspace7 workspace in modeLayout.Workspaces)
			{
				WorkspaceNames.Add(workspace.Name);
			}
		}
	}

	/// <summary>
	/// Maps a layout item's name, display name and description onto ActionInfoBase.
	/// </summary>
	private abstract class LayoutItemBase : ActionInfoBase
	{
		/// <summary>
		/// Each unnamed item takes a value from Zalbevan.Helpers.NewGuid as its name, with empty
		/// display name and description.
		/// </summary>
		public LayoutItemBase()
			: base(Zalbevan.Helpers.NewGuid(), "", "")
		{
		}

		/// <summary>
		/// A named item starts with an empty display name and description.
		/// </summary>
		public LayoutItemBase(string name)
			: base(name, "", "")
		{
		}

		public LayoutItemBase(ProfileLayoutItem layoutItem)
			: base(layoutItem.Name, layoutItem.DisplayName, layoutItem.Description)
		{
		}
	}
}
