/*
 * Turns an application profile's saved layout into UI page models. CreateLayout branches on the
 * device family and appends to the instance lists Modes, Workspaces, TouchPages, EncoderPages and
 * WheelPages. For the original family, each layout mode goes through
 * ConvertProfileLayoutToUiModel, which pairs a primary and a secondary workspace into one button
 * page and one encoder page. The CT and extended families map their layout objects directly and
 * add navigation actions per workspace. The remaining helpers fill Actions, ProfileActionTemplates
 * and ProfileActions, using the plugin manager reached through evteFen and filtering by the
 * profile's device type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Zalbevan;
using Newtonsoft.Json;
using WebSocketSharp;
using WebSocketSharp.Server;
using EvteFen.Devices.Zalbevan1Devices;
using EvteFen.Devices.Zalbevan7Devices;

namespace EvteFen
{
	public partial class ZalbevanWebSocketServer
	{
		private partial class PageModelFactory
		{
		/// <summary>
		/// Families are tested in order: original, then CT, then extended, and any other device
		/// throws. Each branch falls back to a layout built from the application's device type and
		/// modes when profile.Layout is missing or of another layout class, and logs an error.
		/// Results are appended, not replaced, so calling this twice duplicates entries.
		/// </summary>
		private void CreateLayout(ApplicationProfile profile, SupportedApplication application)
		{
			if (profile.DeviceType.IsZalbevanOriginalFamily())
			{
				ProfileLayout10 profileLayout = profile.Layout as ProfileLayout10;
				if (profileLayout == null)
				{
					Tracer.Error("Using empty profile layout on the Zalbevan Live device");
					profileLayout = new ProfileLayout10(application.DeviceType, application.Modes, ApplicationProfileFlags.None);
				}
				// With a native plugin name that resolves to a plugin, only modes whose names pass
				// the widget-mode check for that plugin are kept. An empty name or an unresolved
				// plugin keeps all modes.
				Plugin plugin = (string.IsNullOrEmpty(profile.NativePluginName) ? null : evteFen.PluginManager.GetPlugin(profile.NativePluginName));
				foreach (ProfileLayoutMode10 layoutMode in plugin == null ? profileLayout.LayoutModes : profileLayout.LayoutModes.Where((ProfileLayoutMode mode) => Zalbevan10WebSocket.IsValidWidgetModeName(mode.ModeName, plugin)).ToList())
				{
					// Each mode holds four workspaces, indexed by the (secondary, lock) flag pair:
					// a normal primary/secondary pair and a lock primary/secondary pair.
					ProfileLayoutWorkspace10 workspace = layoutMode.Workspaces[ProfileState10.GetWorkspaceIndex(false, false)];
					ProfileLayoutWorkspace10 secondaryWorkspace = layoutMode.Workspaces[ProfileState10.GetWorkspaceIndex(true, false)];
					ProfileLayoutWorkspace10 lockWorkspace = layoutMode.Workspaces[ProfileState10.GetWorkspaceIndex(false, true)];
					ProfileLayoutWorkspace10 lockSecondaryWorkspace = layoutMode.Workspaces[ProfileState10.GetWorkspaceIndex(true, true)];
					// A top-level mode yields two touch pages, two encoder pages and two
					// workspaces (normal and lock). A sub-mode yields only the normal set.
					bool isSubMode = layoutMode.ParentModeName != null;
					Modes.Add(new ModeModel(layoutMode, isSubMode));
					ConvertProfileLayoutToUiModel(layoutMode, workspace, secondaryWorkspace, false, isSubMode);
					if (!isSubMode)
					{
						ConvertProfileLayoutToUiModel(layoutMode, lockWorkspace, lockSecondaryWorkspace, true, false);
					}
				}
				return;
			}
			if (profile.DeviceType.IsZalbevanCtFamily())
			{
				ProfileLayout20 ctLayout = profile.Layout as ProfileLayout20;
				if (ctLayout == null)
				{
					Tracer.Error("Using empty profile layout on the Zalbevan Ct");
					ctLayout = new ProfileLayout20(application.DeviceType, application.Modes, ApplicationProfileFlags.None);
				}
				// The CT layout supplies its own round and square pages, whereas the extended
				// branch below uses empty pages named "Round" and "Square" with zero controls.
				RoundPage = new TouchPageModel(ctLayout.RoundPage);
				SquarePage = new TouchPageModel(ctLayout.SquarePage);
				Plugin ctPlugin = (string.IsNullOrEmpty(profile.NativePluginName) ? null : evteFen.PluginManager.GetPlugin(profile.NativePluginName));
				List<ProfileLayoutMode> ctModes = ((ctPlugin == null) ? ctLayout.LayoutModes : ctLayout.LayoutModes.Where((ProfileLayoutMode mode) => Zalbevan20WebSocket.IsValidWidgetModeName(mode.ModeName, ctPlugin)).ToList());
				// The count is taken after plugin filtering, so a layout with three modes of which
				// one survives counts as single-mode. Its navigation actions then get no mode
				// prefix.
				bool hasMultipleCtModes = ctModes.Count > 1;
				foreach (ProfileLayoutMode20 ctMode in ctModes)
				{
					Modes.Add(new ModeModel(ctMode));
					// Workspace models carry the owning mode name, because page and workspace
					// names alone can repeat across modes.
					Workspaces.AddRange(ctMode.Workspaces.Select((ProfileLayoutWorkspace20 workspace) => new WorkspaceModel(ctMode.ModeName, workspace)));
					TouchPages.AddRange(ctMode.TouchPages.Select((ProfileLayoutButtonPage page) => new TouchPageModel(page, profile.DeviceType)));
					EncoderPages.AddRange(ctMode.EncoderPages.Select((ProfileLayoutEncoderPage page) => new EncoderPageModel(page)));
					WheelPages.AddRange(ctMode.WheelPages.Select((ProfileLayoutWheelPage page) => new WheelPageModel(page)));
					// Navigation actions depend on page counts and device control counts, so they
					// are built per mode after that mode's pages are collected.
					AppendNavigationActions(ctMode, hasMultipleCtModes, profile.DeviceType);
				}
				return;
			}
			// Only the extended family reaches the code below, and it is handled without an early
			// return since it is the last branch.
			if (!profile.DeviceType.IsZalbevanExtendedFamily())
			{
				throw new ZalbevanException($"Application profiles is not supported for the device {profile.DeviceType}", ZalbevanErrorCodes.DeviceDoesNotSupportFunctionality);
			}
			ProfileLayout7 extendedLayout = profile.Layout as ProfileLayout7;
			if (extendedLayout == null)
			{
				Tracer.Error("Using empty profile layout on the Zalbevan Rise");
				extendedLayout = new ProfileLayout7(application.DeviceType, application.Modes, ApplicationProfileFlags.None);
			}
			RoundPage = new TouchPageModel("Round", 0);
			SquarePage = new TouchPageModel("Square", 0);
			Plugin extendedPlugin = (string.IsNullOrEmpty(profile.NativePluginName) ? null : evteFen.PluginManager.GetPlugin(profile.NativePluginName));
			List<ProfileLayoutMode> extendedModes = ((extendedPlugin == null) ? extendedLayout.LayoutModes : extendedLayout.LayoutModes.Where((ProfileLayoutMode mode) => Zalbevan7WebSocket.IsValidWidgetModeName(mode.ModeName, extendedPlugin)).ToList());
			bool hasMultipleExtendedModes = extendedModes.Count > 1;
			foreach (ProfileLayoutMode7 extendedMode in extendedModes)
			{
				Modes.Add(new ModeModel(extendedMode));
				Workspaces.AddRange(extendedMode.Workspaces.Select((ProfileLayoutWorkspace7 workspace) => new WorkspaceModel(extendedMode.ModeName, workspace)));
				// Extended modes store pages typed by ProfileLayoutWorkspace7PageType. Display
				// pages become touch pages and encoder pages become encoder pages. This branch
				// adds no wheel pages.
				TouchPages.AddRange(extendedMode.GetPages(ProfileLayoutWorkspace7PageType.DisplayPage).Select((ProfileLayoutPage7 page) => new TouchPageModel(page)));
				EncoderPages.AddRange(extendedMode.GetPages(ProfileLayoutWorkspace7PageType.EncoderPage).Select((ProfileLayoutPage7 page) => new EncoderPageModel(page)));
				AppendNavigationActions(extendedMode, hasMultipleExtendedModes);
			}
		}

		/// <summary>
		/// Builds one touch page, one encoder page and a workspace that links them by their
		/// generated names. isModeLock switches both the page and workspace naming, so normal and
		/// lock variants of the same mode get distinct entries.
		/// </summary>
		private void ConvertProfileLayoutToUiModel(ProfileLayoutMode10 mode, ProfileLayoutWorkspace10 workspace, ProfileLayoutWorkspace10 secondaryWorkspace, bool isModeLock, bool isSubMode = false)
		{
				TouchPageModel touchPage = CreateButtonPageModel(mode.ModeName, workspace, secondaryWorkspace, isModeLock);

				// The display name differs by case: a sub-mode shows its application display name,
				// and a top-level mode shows "Lock" or "Modifier".
				string modeName = GetModeDisplayName(isSubMode, isModeLock, mode.ModeName);
				string workspaceName10 = WorkspaceModel.GetWorkspaceName10(mode.ModeName, isModeLock);
				EncoderPageModel encoderPage = CreateEncoderPageModel(mode.ModeName, workspace, secondaryWorkspace, isModeLock);
				WorkspaceModel item = new WorkspaceModel(mode.ModeName, workspaceName10, touchPage.Name, encoderPage.Name, modeName);
				TouchPages.Add(touchPage);
				EncoderPages.Add(encoderPage);
				Workspaces.Add(item);
		}

		private string GetModeDisplayName(bool isSubMode, bool isModeLock, string modeName)
		{
			if (isSubMode)
			{
				return GetSubModeDisplayName(modeName);
			}
			return isModeLock ? "Lock" : "Modifier";
		}

		private string GetSubModeDisplayName(string modeName)
		{
			// This falls back to the raw mode name when the application has no mode with that name
			// or its DisplayName is null.
			return supportedApplication.Modes.FirstOrDefault((ApplicationMode mode) => mode.Name == modeName)?.DisplayName ?? modeName;
		}

		/// <summary>
		/// Creates one ButtonControl per entry of ButtonControlCodes, at the same index. Each
		/// control takes its press action from the primary workspace and its second action from the
		/// secondary one.
		/// </summary>
		public static TouchPageModel CreateButtonPageModel(string modeName, ProfileLayoutWorkspace10 workspace, ProfileLayoutWorkspace10 secondaryWorkspace, bool isModeLock)
		{
			TouchPageModel touchPage = new TouchPageModel(TouchPageModel.GetButtonPageName10(modeName, isModeLock), Zalbevan1DeviceControls.ButtonControlCodes.Length);
			for (int i = 0; i < Zalbevan1DeviceControls.ButtonControlCodes.Length; i++)
			{
				DeviceControlCode deviceControlCode = Zalbevan1DeviceControls.ButtonControlCodes[i];
				// The TryGet results are ignored, so whatever each call writes to its out value is
				// stored directly in the control.
				workspace.TryGetPressActionName(deviceControlCode, out string actionName);
				secondaryWorkspace.TryGetPressActionName(deviceControlCode, out string configurableActionName);
				touchPage.Controls[i] = new ButtonControl(deviceControlCode, actionName, configurableActionName);
			}
			return touchPage;
		}

		/// <summary>
		/// Mirrors CreateButtonPageModel for encoders. Each encoder gets four names: press and
		/// rotate from the primary workspace, and press and rotate from the secondary workspace,
		/// passed in that constructor order.
		/// </summary>
		public static EncoderPageModel CreateEncoderPageModel(string modeName, ProfileLayoutWorkspace10 workspace, ProfileLayoutWorkspace10 secondaryWorkspace, bool isModeLock)
		{
			EncoderPageModel encoderPage = new EncoderPageModel(EncoderPageModel.GetEncoderPageName10(modeName, isModeLock), Zalbevan1DeviceControls.EncoderControlCodes.Length);
			for (int i = 0; i < Zalbevan1DeviceControls.EncoderControlCodes.Length; i++)
			{
				DeviceControlCode deviceControlCode = Zalbevan1DeviceControls.EncoderControlCodes[i];
				string rotateActionName;
				string pressActionName;
				string fnPressActionName; 
				string fnRotateActionName;
				workspace.TryGetPressActionName(deviceControlCode, out pressActionName);
				secondaryWorkspace.TryGetPressActionName(deviceControlCode, out fnPressActionName);
				workspace.TryGetRotateActionName(deviceControlCode, out rotateActionName);
				secondaryWorkspace.TryGetRotateActionName(deviceControlCode, out fnRotateActionName);
				encoderPage.Controls[i] = new EncoderControl(deviceControlCode, pressActionName, fnPressActionName, rotateActionName, fnRotateActionName);
			}
			return encoderPage;
		}

		private void AppendPluginActions(DeviceType deviceType, Plugin plugin)
		{
			// Profile actions become profile action models by name with no parameter, and every
			// other action becomes a plugin action model bound to the given parameter.
			Action2 CreateAction(PluginAction action, PluginActionParameter parameter)
			{
				if (action.IsProfileAction)
				{
					return ModelFactory.CreateProfileActionModel(evteFen, action.Name, null);
				}
				return ZalbevanWebSocketServer.CreatePluginActionModel(action, parameter, plugin);
			}

			// Only actions that support the device type are considered. Widgets are skipped on the
			// original family, and the generic plugin's ConfigModeChange action is skipped,
			// matched case-insensitively.
			foreach (PluginAction item in plugin.GetActions().Where((PluginAction action) => action.IsDeviceSupported(deviceType)))
			{
				if (deviceType.IsZalbevanOriginalFamily() && item.IsWidget)
				{
					continue;
				}
				if (ServiceStrings.IsGenericPlugin(plugin) && item.Name.EqualsNoCase("ConfigModeChange"))
				{
					continue;
				}
				// Profile actions are stored as templates, not as ready actions, and never expand
				// by parameter.
				if (item.IsProfileAction)
				{
					Action2 template = CreateAction(item, null);
					ProfileActionTemplates.Add(template);
					continue;
				}
				// A parameterized action expands into one Action2 per parameter. For a reset
				// action, parameters are looked up under its adjustment name, so it lists the same
				// values as the adjustment it resets.
				if (item.HasParameter)
				{
					string actionName = item.Name;
					bool isResetAction = item.IsResetAction();
					if (isResetAction)
					{
						actionName = item.GetAdjustmentNameOfResetCommand();
					}
					PluginActionParameter[] actionParameters = evteFen.PluginManager.GetActionParameters(plugin, actionName, deviceType);
					// When no parameters are found, a warning is logged and the action is dropped
					// entirely rather than added without parameters.
					if (actionParameters == null)
					{
						Tracer.Warning("Action parameters for plugin action '" + actionName + "' are not found");
						continue;
					}
					if (isResetAction && plugin is VirtualPlugin)
					{
						// For reset actions of a VirtualPlugin, delay-hint slider parameters are
						// removed before expansion.
						actionParameters = actionParameters.Where((PluginActionParameter parameter) => parameter.Type != PluginActionParameterType.DelayHintSlider).ToArray();
					}
					// The Select is lazy, but AddRange enumerates it at once, so CreateAction runs
					// here for each parameter.
					IEnumerable<Action2> source = actionParameters.Select((PluginActionParameter parameter) => CreateAction(item, parameter));
					Actions.AddRange(source);
				}
				else
				{
					Action2 pluginActionModel = CreateAction(item, null);
					Actions.Add(pluginActionModel);
				}
			}
		}

		private void AppendProfileActions(List<ApplicationAction> actions)
		{
			// Filters by Name, while the ApplicationProfileAction overload below filters by
			// TemplateActionName. Both rely on IsProfileActionSupported.
			IEnumerable<ProfileActionModel> collection = from action in actions
				where IsProfileActionSupported(action.Name)
				select action into supportedAction
				select ModelFactory.CreateProfileActionModel(evteFen, supportedAction);
			ProfileActions.AddRange(collection);
		}

		private void AppendProfileActions(List<ApplicationProfileAction> actions)
		{
			IEnumerable<ProfileActionModel> collection = from action in actions
				where IsProfileActionSupported(action.TemplateActionName)
				select action into supportedAction
				select ModelFactory.CreateProfileActionModel(supportedAction);
			ProfileActions.AddRange(collection);
		}

		private bool IsProfileActionSupported(string actionName)
		{
			// Empty-group-name commands are always accepted. Any other name must resolve to a
			// plugin action that supports the profile's device type, and an unknown name yields
			// false.
			if (!GenericActions.IsEmptyGroupNameCommand(actionName))
			{
				return evteFen.PluginManager.GetPluginAction(actionName)?.IsDeviceSupported(applicationProfile.DeviceType) ?? false;
			}
			return true;
		}

		private void AppendProfileActions(List<ApplicationAction> actions, string prefix)
		{
			// Keeps only parameterized actions whose name starts with the prefix, compared
			// case-insensitively.
			IEnumerable<ProfileActionModel> collection = from action in actions
				where action.HasParameter && action.Name.StartsWithNoCase(prefix)
				select action into matchingAction
				select ModelFactory.CreateProfileActionModel(evteFen, matchingAction);
			ProfileActions.AddRange(collection);
		}

		private void AppendProfileActions(List<ApplicationProfileAction> actions, string prefix)
		{
			// DirectoryName must equal the prefix exactly. In addition, the action needs either a
			// non-empty Parameter or a DisplayGroupName equal to the prefix.
			IEnumerable<ProfileActionModel> collection = from action in actions
				where (!string.IsNullOrEmpty(action.Parameter) || action.DisplayGroupName == prefix) && action.DirectoryName == prefix
				select action into matchingAction
				select ModelFactory.CreateProfileActionModel(matchingAction);
			ProfileActions.AddRange(collection);
		}

		private void AppendNavigationActions(ProfileLayoutMode20 mode, bool hasMultipleModes, DeviceType deviceType)
		{
			// Each workspace gets a "Change page" action whose parameter is "mode/workspace". For
			// example, mode "Default" with workspace "Main" gives "Default/Main".
			foreach (ProfileLayoutWorkspace20 item in mode.Workspaces)
			{
				// The mode name is used as a grouping prefix only when several modes exist, and
				// null otherwise.
				string modePrefix = (hasMultipleModes ? mode.ModeName : null);
				Action2 changePageAction = new CommandActionModel(CommonStrings.GenericPluginName, "Change page", mode.ModeName + "/" + item.Name, item.DisplayName, item.Description, "GenericChangePage", GenericActions.NavigationSuperGroupName, modePrefix, false);
				Actions.Add(changePageAction);
				// Page navigation actions are added only for control kinds the device actually
				// has. A device with zero wheels gets no wheel-page actions even if the workspace
				// lists wheel pages.
				if (SupportedDevices.GetNumberOfTouchButtons(deviceType) != 0)
				{
					foreach (string touchPageName in item.TouchPageNames)
					{
						Action2 touchPageAction = CreateNavigationAction(touchPageName, mode.GetTouchPage(touchPageName), "NavigateToDisplayPage", "Navigate to", GenericActions.NavigationSuperGroupName, modePrefix);
						Actions.Add(touchPageAction);
					}
				}
				if (SupportedDevices.GetNumberOfEncoders(deviceType) != 0)
				{
					foreach (string encoderPageName in item.EncoderPageNames)
					{
						Action2 encoderPageAction = CreateNavigationAction(encoderPageName, mode.GetEncoderPage(encoderPageName), "NavigateToEncoderPage", "Navigate to", GenericActions.NavigationSuperGroupName, modePrefix);
						Actions.Add(encoderPageAction);
					}
				}
				if (SupportedDevices.GetNumberOfWheels(deviceType) != 0)
				{
					foreach (string wheelPageName in item.WheelPageNames)
					{
						Action2 wheelPageAction = CreateNavigationAction(wheelPageName, mode.GetWheelPage(wheelPageName), "NavigateToWheelPage", "Navigate to", GenericActions.NavigationSuperGroupName, modePrefix);
						Actions.Add(wheelPageAction);
					}
				}
			}
		}
		}
	}
}
