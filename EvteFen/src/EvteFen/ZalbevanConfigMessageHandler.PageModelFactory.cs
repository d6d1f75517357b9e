/*
 * Builds the models that describe a profile's pages and the actions that can be assigned on them.
 * Button and encoder pages pair each control's press and rotate action names from one workspace
 * with those of a second, active workspace. The action lists come from three sources: plugin
 * actions filtered by device support, profile actions filtered by name, and navigation commands
 * made from mode, workspace and page names joined with a separator. Each plugin-built model is
 * localized before it is stored. SortActions orders all four collections, so it belongs after the
 * Append methods have filled them.
 */
namespace EvteFen;
using System;
using System.Collections.Generic;
using System.Linq;

using Zalbevan;
using EvteFen.Devices.Zalbevan1Devices;
using EvteFen.Devices.Zalbevan7Devices;

public partial class ZalbevanConfigMessageHandler : EvteFenMessageHandler
{
    private partial class ModeDescriptor
    {
        /// <summary>
        /// These readonly fields can only be assigned in a constructor or initializer, so a
        /// descriptor's names are fixed once it is built.
        /// </summary>
        private readonly string modeName;

        private readonly string parentModeName;

        private readonly string homeWorkspaceName;

        public string ModeName => this.modeName;

        public string ParentModeName => this.parentModeName;

        public string HomeWorkspaceName => this.homeWorkspaceName;

        /// <summary>
        /// Returns the list instance itself, so callers that add or remove names change this
        /// descriptor's list.
        /// </summary>
        public List<string> WorkspaceNames => this.workspaceNames;
    }

    private partial class PageModelFactory
    {
        public static PageModel CreateButtonPageModel(string modeName, ProfileLayoutWorkspace10 workspace, ProfileLayoutWorkspace10 activeWorkspace, Boolean isScreensaver)
        {
            // The page is sized to ButtonControlCodes.Length and the loop fills every index, so
            // Controls[i] always belongs to ButtonControlCodes[i].
            var buttonPage = new PageModel(PageModel.GetButtonPageName10(modeName, isScreensaver), Zalbevan1DeviceControls.ButtonControlCodes.Length);
            String pressActionName;
            String pressActionName2;
            for (var index = 0; index < Zalbevan1DeviceControls.ButtonControlCodes.Length; index++)
            {
                var buttonControlCode = Zalbevan1DeviceControls.ButtonControlCodes[index];
                // The Try result is ignored, so a code with no mapping in a workspace still gets a
                // control, carrying whatever the out value holds on failure.
                workspace.TryGetPressActionName(buttonControlCode, out pressActionName);
                activeWorkspace.TryGetPressActionName(buttonControlCode, out pressActionName2);
                buttonPage.Controls[index] = new ButtonControl(buttonControlCode, pressActionName, pressActionName2);
            }
            return buttonPage;
        }

        /// <summary>
        /// Uses the same index-aligned scheme as the button page, but each encoder makes four
        /// lookups: press and rotate, each in both workspaces.
        /// </summary>
        public static EncoderPageModel CreateEncoderPageModel(string modeName, ProfileLayoutWorkspace10 workspace, ProfileLayoutWorkspace10 activeWorkspace, Boolean isScreensaver)
        {
            var encoderPage = new EncoderPageModel(EncoderPageModel.GetEncoderPageName10(modeName, isScreensaver), Zalbevan1DeviceControls.EncoderControlCodes.Length);
            String pressActionName;
            String pressActionName2;
            String rotateActionName;
            String rotateActionName2;
            for (var index = 0; index < Zalbevan1DeviceControls.EncoderControlCodes.Length; index++)
            {
                var encoderControlCode = Zalbevan1DeviceControls.EncoderControlCodes[index];
                workspace.TryGetPressActionName(encoderControlCode, out pressActionName);
                activeWorkspace.TryGetPressActionName(encoderControlCode, out pressActionName2);
                workspace.TryGetRotateActionName(encoderControlCode, out rotateActionName);
                activeWorkspace.TryGetRotateActionName(encoderControlCode, out rotateActionName2);
                encoderPage.Controls[index] = new EncoderControl(encoderControlCode, pressActionName, pressActionName2, rotateActionName, rotateActionName2);
            }
            return encoderPage;
        }

        private void AppendPluginActions(DeviceType deviceType, Plugin plugin)
        {
            // Only actions that support the device type reach the checks below, and each remaining
            // action lands in exactly one of ProfileActionTemplates or Actions, or is skipped.
            foreach (var action in from pluginAction in plugin.GetActions()
                            where pluginAction.IsDeviceSupported(deviceType)
                            select pluginAction)
            {
                // Widget actions are dropped for the original device family even when they report
                // support for it.
                if (deviceType.IsZalbevanOriginalFamily() && action.IsWidget)
                {
                    continue;
                }
                // One named action of the generic plugin is excluded. The name comes from a
                // resource and is compared without regard to case.
                if (ServiceStrings.IsGenericPlugin(plugin) && action.Name.EqualsNoCase(StringResources.GetString(408)))
                {
                    continue;
                }
                // Profile actions become templates rather than selectable actions, and they are
                // built without a parameter.
                if (action.IsProfileAction)
                {
                    var action2 = CreateActionModel(action, null);
                    this.ProfileActionTemplates.Add(action2);
                    continue;
                }
                if (!action.HasParameter)
                {
                    var action3 = CreateActionModel(action, null);
                    this.Actions.Add(action3);
                    continue;
                }
                var pluginActionName = action.Name;
                // A reset action has no parameter list of its own. Its parameters are looked up
                // under the name of the adjustment it resets.
                var flag = action.IsResetAction();
                if (flag)
                {
                    pluginActionName = action.GetAdjustmentNameOfResetCommand();
                }
                var actionParameters = this.service.PluginManager.GetActionParameters(plugin, pluginActionName, deviceType);
                // A null parameter result logs a warning and skips the action. An empty array
                // passes through and simply adds no models.
                if (actionParameters == null)
                {
                    Tracer.Warning(StringResources.GetString(364) + pluginActionName + StringResources.GetString(336));
                    continue;
                }
                // For reset actions of a VirtualPlugin, only parameters that support reset are
                // kept, so they alone get reset entries.
                if (flag && plugin is VirtualPlugin)
                {
                    actionParameters = (actionParameters.Where((param) => param.HasReset)).ToArray();
                }
                // Each parameter gets its own model for the same action. An action with three
                // parameters adds three entries to Actions.
                var collection = from x in actionParameters
                    select CreateActionModel(action, x);
                this.Actions.AddRange(collection);
            }

            // This local function captures plugin. A multi-state action takes precedence over the
            // command check, and anything else becomes a plain ActionModel.
            ActionItemModel CreateActionModel(PluginAction pluginAction, PluginActionParameter parameter)
            {
                ActionItemModel model;
                if (pluginAction.IsMultiStateAction())
                {
                    model = new MultiStateActionModel(plugin.Name, pluginAction, parameter);
                }
                else if (pluginAction.IsCommand)
                {
                    model = new CommandActionModel(plugin.Name, pluginAction, parameter);
                }
                else
                {
                    model = new ActionModel(plugin.Name, pluginAction, parameter);
                }
                this.TranslateAction(plugin, model);
                return model;
            }
        }

        private void AppendProfileActions(List<ApplicationAction> allActions)
        {
            var collection = from applicationAction in allActions
                             where IsProfileActionSupported(applicationAction.Name)
                             select ActionModelFactory.CreateProfileActionModel(this.service, applicationAction);
            this.ProfileActions.AddRange(collection);
        }

        /// <summary>
        /// Empty-group-name commands pass on any device. Any other name must resolve to a plugin
        /// action that supports the profile's device type. An unknown name yields null, which the
        /// ?? turns into false.
        /// </summary>
        private bool IsProfileActionSupported(String actionName)
            => GenericActions.IsEmptyGroupNameCommand(actionName) || (this.service.PluginManager.GetPluginAction(actionName)?.IsDeviceSupported(this.profile.DeviceType) ?? false);

        /// <summary>
        /// This overload adds only names that start with the prefix, compared without regard to
        /// case, and that are also supported.
        /// </summary>
        private void AppendProfileActions(List<ApplicationAction> allProfileActions, String prefix)
        {
            var collection = from applicationAction in allProfileActions
                             where applicationAction.Name.StartsWithNoCase(prefix) && IsProfileActionSupported(applicationAction.Name)
                             select ActionModelFactory.CreateProfileActionModel(this.service, applicationAction);
            this.ProfileActions.AddRange(collection);
        }

        /// <summary>
        /// Filters on TemplateActionName and wraps each entry directly, unlike the
        /// ApplicationAction overloads, which go through ActionModelFactory.
        /// </summary>
        private void AppendProfileActions(List<ApplicationProfileAction> profileActions, String prefix)
        {
            var collection = from applicationProfileAction in profileActions
                             where applicationProfileAction.TemplateActionName.StartsWithNoCase(prefix) && IsProfileActionSupported(applicationProfileAction.TemplateActionName)
                             select new ProfileActionModel(applicationProfileAction);
            this.ProfileActions.AddRange(collection);
        }

        private void AppendProfileActions(List<ApplicationProfileAction> allProfileActions)
        {
            var collection = from applicationProfileAction in allProfileActions
                             where IsProfileActionSupported(applicationProfileAction.TemplateActionName)
                             select new ProfileActionModel(applicationProfileAction);
            this.ProfileActions.AddRange(collection);
        }

        private void AppendNavigationActions(ProfileLayoutMode20 mode, Boolean isScreensaver, DeviceType deviceType)
        {
            // Every workspace gets a switch command, even a lone one, unlike the mode-7 version.
            // Its parameter is mode name, separator and workspace name.
            foreach (var workspace in mode.Workspaces)
            {
                // The mode filter is set only for screensaver layouts and stays null otherwise.
                var modeFilter = isScreensaver ? mode.ModeName : null;
                var item = new CommandActionModel(CommonStrings.GenericPluginName, StringResources.GetString(110), string.Concat(mode.ModeName, StringResources.GetString(34), workspace.Name), workspace.DisplayName, workspace.Description, StringResources.GetString(1910), GenericActions.NavigationSuperGroupName, modeFilter, false);
                this.Actions.Add(item);
                // Page navigation is added only for control kinds the device has. A device with no
                // touch buttons gets no touch-page commands even if the workspace lists pages.
                if (SupportedDevices.GetNumberOfTouchButtons(deviceType) != 0)
                {
                    foreach (var touchPageName in workspace.TouchPageNames)
                    {
                        AddPageNavigation(touchPageName, mode.GetTouchPage(touchPageName), StringResources.GetString(1833), StringResources.GetString(1845), mode, workspace, modeFilter);
                    }
                }
                if (SupportedDevices.GetNumberOfEncoders(deviceType) != 0)
                {
                    foreach (var encoderPageName in workspace.EncoderPageNames)
                    {
                        AddPageNavigation(encoderPageName, mode.GetEncoderPage(encoderPageName), StringResources.GetString(1771), StringResources.GetString(1291), mode, workspace, modeFilter);
                    }
                }
                // The wheel check uses continue, which works only because wheel pages are the last
                // step of the loop body.
                if (SupportedDevices.GetNumberOfWheels(deviceType) == 0)
                {
                    continue;
                }
                foreach (var wheelPageName in workspace.WheelPageNames)
                {
                    AddPageNavigation(wheelPageName, mode.GetWheelPage(wheelPageName), StringResources.GetString(1309), StringResources.GetString(1272), mode, workspace, modeFilter);
                }
            }
        }

        private void AppendNavigationActions(ProfileLayoutMode7 mode, bool isScreensaver)
        {
            foreach (var workspace in mode.Workspaces)
            {
                String modeFilter = null;
                if (isScreensaver)
                {
                    modeFilter = mode.ModeName;
                }
                // A workspace switch is offered only when the mode has more than one workspace.
                // With a single workspace its press pages still get commands.
                if (mode.Workspaces.Count > 1)
                {
                    var action = new CommandActionModel(CommonStrings.GenericPluginName, StringResources.GetString(1159), string.Concat(mode.ModeName, StringResources.GetString(1140), workspace.Name), workspace.DisplayName, workspace.Description, StringResources.GetString(1098), GenericActions.NavigationSuperGroupName, modeFilter, false);
                    this.Actions.Add(action);
                }
                var separator = StringResources.GetString(1140);
                foreach (var pressPage in workspace.PressPages)
                {
                    // The parameter joins mode, workspace and page name with the same separator
                    // used for the workspace command above.
                    var item = new CommandActionModel(CommonStrings.GenericPluginName, StringResources.GetString(1116), $"{mode.ModeName}{separator}{workspace.Name}{separator}{pressPage.Name}", pressPage.DisplayName, pressPage.Description, StringResources.GetString(31522), GenericActions.NavigationSuperGroupName, modeFilter, false);
                    this.Actions.Add(item);
                }
            }
        }

        private void TranslateAction(Plugin plugin, ActionItemModel action)
        {
            // Without plugin localization the names stay as the plugin gave them. The description
            // goes through the general GetString rather than a dedicated method.
            if (plugin.Localization != null)
            {
                action.GroupName = plugin.Localization.LocalizeGroupName(action.GroupName);
                action.DisplayName = plugin.Localization.LocalizeDisplayName(action.DisplayName);
                action.Description = plugin.Localization.GetString(action.Description);
            }
        }

        private void SortActions()
        {
            // Each list is sorted with its element type's default comparer. The lists are sorted
            // separately, so entries never move between them.
            this.Actions.Sort();
            this.ProfileActionTemplates.Sort();
            this.ProfileActions.Sort();
            this.Macros.Sort();
        }

        private void AddPageNavigation(string pageName, ProfileLayoutItem pageInfo, string commandName, string iconPath, ProfileLayoutMode20 mode, ProfileLayoutWorkspace20 workspace, string modeFilter)
        {
            // The command parameter has three parts, mode, workspace and page, joined by this
            // separator, as in the mode-7 press-page commands.
            var separator = StringResources.GetString(31397);
            var action = new CommandActionModel(CommonStrings.GenericPluginName, commandName, $"{mode.ModeName}{separator}{workspace.Name}{separator}{pageName}", pageInfo.DisplayName, pageInfo.Description, iconPath, GenericActions.NavigationSuperGroupName, modeFilter, false);
            this.Actions.Add(action);
        }
    }
}
