/*
 * Builds the models the configuration window uses to show a profile's layout and its catalog of
 * actions. ModeModel reduces three layout mode formats to a mode name, a parent mode name, a home
 * workspace and a list of workspace names. LayoutItemBase and WorkspaceModel wrap layout items as
 * action models. ActionCatalog fills its Actions, ProfileActions and ProfileActionTemplates lists
 * from plugin actions, from application profile actions and from navigation commands built for
 * each mode's workspaces and pages. SortActions then orders those lists together with Macros, and
 * IsProfileActionSupported filters profile actions by the profile's device type.
 */
using EvteFen.Devices.Zalbevan1Devices;
using EvteFen.Devices.Zalbevan7Devices;

namespace EvteFen
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public partial class ConfigurationWindowMessageHandler : EvteFenMessageHandler
    {
        /// <summary>
        /// Holds the same mode data for every layout format, so later code can read mode name,
        /// parent, home workspace and workspace names without knowing which format the profile
        /// uses.
        /// </summary>
        private class ModeModel
        {
            public String ModeName => this.modeName;

            public String ParentModeName => this.parentModeName;

            public String HomeWorkspaceName => this.homeWorkspaceName;

            public List<String> WorkspaceNames => this.workspaceNames;

            /// <summary>
            /// Format-10 modes store no workspace list, so the names are derived from the mode
            /// name. The variant built with false always comes first and becomes the home
            /// workspace. With singleWorkspace true the list holds one name; with false it holds
            /// two, and the home is still the first.
            /// </summary>
            public ModeModel(ProfileLayoutMode10 mode, Boolean singleWorkspace)
            {
                this.modeName = mode.ModeName;
                this.parentModeName = mode.ParentModeName;
                this.WorkspaceNames.Add(WorkspaceModel.GetWorkspaceName10(mode.ModeName, false));
                if (!singleWorkspace)
                {
                    this.WorkspaceNames.Add(WorkspaceModel.GetWorkspaceName10(mode.ModeName, true));
                }
                this.homeWorkspaceName = this.WorkspaceNames[0];
            }

            private readonly String modeName;

            private readonly String parentModeName;

            private readonly String homeWorkspaceName;

            /// <summary>
            /// The list is created in the field initializer, which runs before any constructor
            /// body, so every constructor can add to it through WorkspaceNames.
            /// </summary>
            private readonly List<String> workspaceNames = new List<String>();

            /// <summary>
            /// The home workspace is taken as the mode stores it rather than derived from the list.
            /// Unlike the format-10 constructor, it need not be the first entry, and the list keeps
            /// the order of mode.Workspaces.
            /// </summary>
            public ModeModel(ProfileLayoutMode20 mode)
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
            /// Builds the model the same way as the format-20 constructor, but from a format-7
            /// mode.
            /// </summary>
            public ModeModel(ProfileLayoutMode7 mode)
            {
                this.modeName = mode.ModeName;
                this.parentModeName = mode.ParentModeName;
                this.homeWorkspaceName = mode.HomeWorkspaceName;
                foreach (ProfileLayoutWorkspace7 workspace in mode.Workspaces)
                {
                    this.WorkspaceNames.Add(workspace.Name);
                }
            }
        }

        /// <summary>
        /// Lets layout items share the action model base with a name, display name and description.
        /// </summary>
        private abstract class LayoutItemBase : ActionModelBase
        {
            /// <summary>
            /// With no arguments, the name is a fresh GUID and the display name and description are
            /// empty, so each such item gets a distinct name.
            /// </summary>
            public LayoutItemBase() : base(Helpers.NewGuid(), "", "")
            {
            }

            public LayoutItemBase(String name) : base(name, "", "")
            {
            }

            /// <summary>
            /// Copies the layout item's name, display name and description into the base model.
            /// </summary>
            public LayoutItemBase(ProfileLayoutItem item) : base(item.Name, item.DisplayName, item.Description)
            {
            }
        }

        private partial class WorkspaceModel : LayoutItemBase
        {
            private readonly String modeName;

            private readonly String[] touchPageNames;

            private readonly String[] encoderPageNames;

            private readonly String[] wheelPageNames;

            public String ModeName => this.modeName;

            public String[] TouchPageNames => this.touchPageNames;

            public String[] EncoderPageNames => this.encoderPageNames;

            public String[] WheelPageNames => this.wheelPageNames;

            /// <summary>
            /// Takes only one touch page and one encoder page, each wrapped in a one-element array
            /// so callers can treat it like the multi-page form.
            /// </summary>
            public WorkspaceModel(String modeName, String name, String touchPageName, String encoderPageName, String displayName) : base(name)
            {
                this.touchPageNames = new String[] { touchPageName };
                this.modeName = modeName;
                this.encoderPageNames = new String[] { encoderPageName };
                this.DisplayName = displayName;
            }
        }

        private partial class ActionCatalog
        {
            /// <summary>
            /// Sends each plugin action the device supports to one of two lists. Profile actions
            /// become templates. Parameterized actions become one model per parameter. All others
            /// become a single model in Actions.
            /// </summary>
            private void AppendPluginActions(DeviceType deviceType, Plugin plugin)
            {
                foreach (PluginAction item in plugin.GetActions().Where((PluginAction action) => action.IsDeviceSupported(deviceType)))
                {
                    // Widgets are left out for the original device family, even when the action
                    // says it supports that device.
                    if (DeviceTypeExtensions.IsZalbevanOriginalFamily(deviceType) && item.IsWidget)
                    {
                        continue;
                    }
                    // Profile actions go only to ProfileActionTemplates and never to Actions.
                    if (item.IsProfileAction)
                    {
                        ConfigurationWindowMessageHandler.ActionModel2 template = ConfigurationWindowMessageHandler.ActionModelFactory.CreatePluginActionModel(plugin, item);
                        this.ProfileActionTemplates.Add(template);
                        continue;
                    }
                    if (item.HasParameter)
                    {
                        String actionName = item.Name;
                        // A reset action has no parameters of its own. It takes the parameters of
                        // the adjustment it resets, so the lookup uses that adjustment's name.
                        Boolean isResetAction = item.IsResetAction();
                        if (isResetAction)
                        {
                            actionName = item.GetAdjustmentNameOfResetCommand();
                        }
                        PluginActionParameter[] actionParameters = this.evteFen.PluginManager.GetActionParameters(plugin, actionName, deviceType);
                        // If no parameter list comes back, a warning is logged and this action is
                        // skipped; the loop carries on with the rest.
                        if (actionParameters == null)
                        {
                            Tracer.Warning(StringResources.Lookup(16491) + actionName + StringResources.Lookup(16385));
                            continue;
                        }
                        // For a virtual plugin's reset action, only parameters that support a
                        // reset are kept. For example, three parameters with one HasReset give a
                        // single model.
                        if (isResetAction && plugin is VirtualPlugin)
                        {
                            actionParameters = actionParameters.Where((PluginActionParameter parameter) => parameter.HasReset).ToArray();
                        }
                        IEnumerable<ConfigurationWindowMessageHandler.ActionModel2> values = actionParameters.Select((PluginActionParameter parameter) => ConfigurationWindowMessageHandler.ActionModelFactory.CreatePluginActionModel(plugin, item, parameter));
                        this.Actions.AddRange(values);
                        continue;
                    }
                    ConfigurationWindowMessageHandler.ActionModel2 item2 = ConfigurationWindowMessageHandler.ActionModelFactory.CreatePluginActionModel(plugin, item);
                    this.Actions.Add(item2);
                }
            }

            /// <summary>
            /// Turns application actions into profile action models through the factory, keeping
            /// only those IsProfileActionSupported accepts.
            /// </summary>
            private void AppendProfileActions(List<ApplicationAction> actions)
            {
                IEnumerable<ConfigurationWindowMessageHandler.ProfileActionModel> values = from ApplicationAction action in actions
                                                                                           where this.IsProfileActionSupported(action.Name)
                                                                                           select ConfigurationWindowMessageHandler.ActionModelFactory.CreateProfileActionModel(this.evteFen, action);
                this.ProfileActions.AddRange(values);
            }

            /// <summary>
            /// Stored profile actions are checked by the name of their template action and are
            /// wrapped directly, not built through the factory.
            /// </summary>
            private void AppendProfileActions(List<ApplicationProfileAction> actions)
            {
                IEnumerable<ConfigurationWindowMessageHandler.ProfileActionModel> values = from ApplicationProfileAction action in actions
                                                                                           where this.IsProfileActionSupported(action.TemplateActionName)
                                                                                           select new ConfigurationWindowMessageHandler.ProfileActionModel(action);
                this.ProfileActions.AddRange(values);
            }

            /// <summary>
            /// Returns false only when the name is not an empty-group command, resolves to a known
            /// plugin action, and that action does not support the profile's device type. Unknown
            /// names and empty-group commands are kept.
            /// </summary>
            private Boolean IsProfileActionSupported(String actionName)
            {
                if (!GenericActions.IsEmptyGroupNameCommand(actionName) && this.evteFen.PluginManager.TryGetPluginAction(actionName, out var pluginAction) && pluginAction != null)
                {
                    return pluginAction.IsDeviceSupported(this.profile.DeviceType);
                }
                return true;
            }

            /// <summary>
            /// Same as the overload without a prefix, but also keeps only names that start with the
            /// prefix, as StartsWithNoCase compares them.
            /// </summary>
            private void AppendProfileActions(List<ApplicationAction> actions, String prefix)
            {
                IEnumerable<ConfigurationWindowMessageHandler.ProfileActionModel> values = from ApplicationAction action in actions
                                                                                           where action.Name.StartsWithNoCase(prefix) && this.IsProfileActionSupported(action.Name)
                                                                                           select ConfigurationWindowMessageHandler.ActionModelFactory.CreateProfileActionModel(this.evteFen, action);
                this.ProfileActions.AddRange(values);
            }

            /// <summary>
            /// Prefix form for stored profile actions, matched on TemplateActionName.
            /// </summary>
            private void AppendProfileActions(List<ApplicationProfileAction> actions, String prefix)
            {
                IEnumerable<ConfigurationWindowMessageHandler.ProfileActionModel> values = from ApplicationProfileAction action in actions
                                                                                           where action.TemplateActionName.StartsWithNoCase(prefix) && this.IsProfileActionSupported(action.TemplateActionName)
                                                                                           select new ConfigurationWindowMessageHandler.ProfileActionModel(action);
                this.ProfileActions.AddRange(values);
            }

            /// <summary>
            /// For each workspace, adds one command to switch to it. It then adds one command per
            /// touch, encoder and wheel page, but only for control kinds the device actually has.
            /// </summary>
            private void AppendNavigationActions(ProfileLayoutMode20 mode, Boolean useModeName, DeviceType deviceType)
            {
                foreach (ProfileLayoutWorkspace20 workspace in mode.Workspaces)
                {
                    // The mode name is attached to every command for this workspace only when
                    // useModeName is set; otherwise null is passed.
                    String text = ((!useModeName) ? null : mode.ModeName);
                    ConfigurationWindowMessageHandler.CommandActionModel item = new ConfigurationWindowMessageHandler.CommandActionModel(CommonStrings.GenericPluginName, StringResources.Lookup(17118), mode.ModeName + StringResources.Lookup(17086) + workspace.Name, workspace.DisplayName, workspace.Description, StringResources.Lookup(17888), GenericActions.NavigationSuperGroupName, text);
                    this.Actions.Add(item);
                    if (SupportedDevices.GetNumberOfTouchButtons(deviceType) != 0)
                    {
                        foreach (String touchPageName in workspace.TouchPageNames)
                        {
                            AppendPageNavigationAction(touchPageName, mode.GetTouchPage(touchPageName), StringResources.Lookup(17598), StringResources.Lookup(18297));
                        }
                    }
                    if (SupportedDevices.GetNumberOfEncoders(deviceType) != 0)
                    {
                        foreach (String encoderPageName in workspace.EncoderPageNames)
                        {
                            AppendPageNavigationAction(encoderPageName, mode.GetEncoderPage(encoderPageName), StringResources.Lookup(18228), StringResources.Lookup(18369));
                        }
                    }
                    // On a device with no wheels, continue skips the wheel pages. The local
                    // function below can still be used above, because local functions are visible
                    // throughout their enclosing block.
                    if (SupportedDevices.GetNumberOfWheels(deviceType) == 0)
                    {
                        continue;
                    }
                    foreach (String wheelPageName in workspace.WheelPageNames)
                    {
                        AppendPageNavigationAction(wheelPageName, mode.GetWheelPage(wheelPageName), StringResources.Lookup(18411), StringResources.Lookup(18426));
                    }

                    // Captures mode, workspace and text from the loop. It reuses the captured item
                    // variable, which is safe because the workspace command was already added. The
                    // page command name joins mode, workspace and page with a separator looked up
                    // separately from the one used for the workspace command.
                    void AppendPageNavigationAction(String pageName, ProfileLayoutItem page, String verb, String groupName)
                    {
                        String separator = StringResources.Lookup(23140);
                        item = new ConfigurationWindowMessageHandler.CommandActionModel(CommonStrings.GenericPluginName, verb, $"{mode.ModeName}{separator}{workspace.Name}{separator}{pageName}", page.DisplayName, page.Description, groupName, GenericActions.NavigationSuperGroupName, text);
                        this.Actions.Add(item);
                    }
                }
            }

            /// <summary>
            /// Format-7 modes have only press pages. The workspace switch command is added only
            /// when the mode has more than one workspace, so a one-workspace mode gets only its
            /// press-page commands.
            /// </summary>
            private void AppendNavigationActions(ProfileLayoutMode7 mode, Boolean useModeName)
            {
                foreach (ProfileLayoutWorkspace7 workspace in mode.Workspaces)
                {
                    String text = (useModeName ? mode.ModeName : null);
                    ConfigurationWindowMessageHandler.CommandActionModel item = new ConfigurationWindowMessageHandler.CommandActionModel(CommonStrings.GenericPluginName, StringResources.Lookup(18046), mode.ModeName + StringResources.Lookup(17942) + workspace.Name, workspace.DisplayName, workspace.Description, StringResources.Lookup(17981), GenericActions.NavigationSuperGroupName, text);
                    if (mode.Workspaces.Count > 1)
                    {
                        this.Actions.Add(item);
                    }
                    foreach (ProfileLayoutPage7 pressPage in workspace.PressPages)
                    {
                        // Uses the same separator lookup as the workspace command above, so page
                        // names share its prefix of mode and workspace.
                        String separator = StringResources.Lookup(17942);
                        ConfigurationWindowMessageHandler.CommandActionModel item2 = new ConfigurationWindowMessageHandler.CommandActionModel(CommonStrings.GenericPluginName, StringResources.Lookup(22942), $"{mode.ModeName}{separator}{workspace.Name}{separator}{pressPage.Name}", pressPage.DisplayName, pressPage.Description, StringResources.Lookup(22957), GenericActions.NavigationSuperGroupName, text);
                        this.Actions.Add(item2);
                    }
                }
            }

            /// <summary>
            /// Sorts each list with its element type's default ordering. Call it after all the
            /// Append methods, since anything added later stays unsorted.
            /// </summary>
            private void SortActions()
            {
                this.Actions.Sort();
                this.ProfileActions.Sort();
                this.Macros.Sort();
                this.ProfileActionTemplates.Sort();
            }
        }
    }
}
