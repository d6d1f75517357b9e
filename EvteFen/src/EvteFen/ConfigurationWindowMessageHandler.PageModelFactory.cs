/*
 * Builds the UI models a configuration window works with: plugin actions, profile action
 * templates, profile actions, macros, workspaces and their touch, encoder and wheel pages. Each
 * constructor first appends plugin actions, then whatever profile data it uses, and finally calls
 * SortActions, so sorting sees every action added during construction. The full-profile
 * constructor gathers actions from several plugins and filters profile actions by device support.
 * The plugin-scoped constructor keeps only profile actions and colors whose names start with a
 * prefix built from the generic plugin's name. The layout helpers turn profile layout modes into
 * page models that refer to one another by page name.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net.NetworkInformation;
    using System.Xml.Serialization;

    using EvteFen.Devices.Zalbevan1Devices;
    using EvteFen.Devices.Zalbevan2Devices;

    using Newtonsoft.Json;

    using EvteFen = global::Zalbevan.EvteFen;

    public partial class ConfigurationWindowMessageHandler : EvteFenMessageHandler
    {
        private partial class PageModelFactory
        {
            private readonly List<ConfigurationWindowMessageHandler.ActionModel> actionList = new List<ConfigurationWindowMessageHandler.ActionModel>();
            private readonly List<ConfigurationWindowMessageHandler.ActionModel> actionTemplates = new List<ConfigurationWindowMessageHandler.ActionModel>();
            private readonly List<ConfigurationWindowMessageHandler.ProfileActionModel> profileActionList = new List<ConfigurationWindowMessageHandler.ProfileActionModel>();
            private readonly List<ConfigurationWindowMessageHandler.MacroCommandModel> macroList = new List<ConfigurationWindowMessageHandler.MacroCommandModel>();
            private readonly List<ConfigurationWindowMessageHandler.ProfileMode> modeList = new List<ConfigurationWindowMessageHandler.ProfileMode>();
            private readonly List<ConfigurationWindowMessageHandler.WorkspaceModel> workspaceList = new List<ConfigurationWindowMessageHandler.WorkspaceModel>();
            private readonly List<ConfigurationWindowMessageHandler.TouchPageModel> touchPageList = new List<ConfigurationWindowMessageHandler.TouchPageModel>();
            private readonly List<ConfigurationWindowMessageHandler.EncoderPageModel> encoderPageList = new List<ConfigurationWindowMessageHandler.EncoderPageModel>();
            /// <summary>
            /// Filled directly by AppendNavigationActions, with one WheelPageModel per wheel page
            /// name of each workspace, and only when the device type has wheels.
            /// </summary>
            private readonly List<ConfigurationWindowMessageHandler.WheelPageModel> wheelPageList = new List<ConfigurationWindowMessageHandler.WheelPageModel>();

            /// <summary>
            /// Plugins are appended in a fixed order: generic, default, native (when a plugin with
            /// that name is found), then the device type's additional plugins. Profile commands,
            /// adjustments and actions follow, each filtered through IsProfileActionSupported.
            /// Macros, layout, colors and settings come after that.
            /// </summary>
            public PageModelFactory(EvteFen service, SupportedApplication application, ApplicationProfile profile)
            {
                this.evteFen = service;
                this.application = application;
                this.profile = profile;

                // 1) Load default plugin actions
                var genericPlugin = this.evteFen.PluginManager.GetGenericPlugin();
                this.AppendPluginActions(profile.DeviceType, genericPlugin);

                // 2) Load actions for the selected application
                this.profileInfo = new ApplicationProfileInfo((ApplicationProfileInfo)profile, application);

                // The default plugin is appended after profileInfo is built, whereas the generic
                // plugin is appended before it.
                var defaultPlugin = this.evteFen.PluginManager.GetDefaultPlugin();
                this.AppendPluginActions(profile.DeviceType, defaultPlugin);

                // When no plugin matches the native plugin name, TryGetPlugin fails and that
                // plugin contributes no actions; construction carries on with the additional
                // plugins.
                if (this.evteFen.PluginManager.TryGetPlugin(profile.NativePluginName, out var nativePlugin))
                {
                    this.AppendPluginActions(profile.DeviceType, nativePlugin);
                }

                // The additional plugins are chosen by device type alone, independent of the
                // application or profile.
                var additionalPlugins = this.evteFen.PluginManager.GetAdditionalPlugins(profile.DeviceType);
                for (var i = 0; i < additionalPlugins.Length; i++)
                {
                    var additionalPlugin = additionalPlugins[i];
                    this.AppendPluginActions(profile.DeviceType, additionalPlugin);
                }

                // 3) Load profile actions
                this.AppendProfileActions(profile.ProfileCommands);
                // Commands, adjustments and actions all go into the same ProfileActions
                // collection, and each passes the same device-support filter.
                this.AppendProfileActions(profile.ProfileAdjustments);
                this.AppendProfileActions(profile.ProfileActions);

                // 4) Load macros
                this.Macros.AddRange(profile.MacroCommands.Select(x => new ConfigurationWindowMessageHandler.MacroCommandModel(x)));
                // Macro commands are added before macro adjustments; each source item is wrapped
                // in its own model type.
                this.Macros.AddRange(profile.MacroAdjustments.Select(x => new ConfigurationWindowMessageHandler.MacroAdjustmentModel(x)));

                // 5) Load layout
                this.CreateLayout(profile, application);

                // 6) Action colors
                var nativePluginName = profile.NativePluginName;
                // An empty or null native plugin name yields false here without calling GetPlugin.
                // Otherwise the named plugin's availability is queried.
                var nativePluginIsUnavailable = string.IsNullOrEmpty(nativePluginName) ? false : service.PluginManager.GetPlugin(nativePluginName).IsUnavailable();
                // Colors start empty only when a native plugin is named and that plugin reports
                // itself unavailable. In every other case they come from the profile's action
                // colors through CreateDeepCopy.
                this.actionColors = nativePluginIsUnavailable && !string.IsNullOrEmpty(nativePluginName) ? new Dictionary<String, UInt32>() : profile.GetActionColors().CreateDeepCopy(true);

                // 7) Load profile settings
                this.settings = profile.ProfileSettings.CreateDeepCopy(true);

                // 8) Sort actions
                this.SortActions();
            }

            /// <summary>
            /// Initialize without <see cref="ApplicationProfile"/> for selecting all of the plugin actions in the "custom" group.
            /// </summary>
            public PageModelFactory(EvteFen service, DeviceType deviceType, Plugin genericPlugin)
            {
                // This constructor never sets profileInfo, appends no profile actions or macros
                // and builds no layout. As a result, the methods that read this.profile or
                // this.application (IsProfileActionSupported, GetSubModeDisplayName) are not
                // reached during this construction.
                this.evteFen = service;

                // 1) Load default plugin actions
                this.AppendPluginActions(deviceType, genericPlugin);

                // 2) use default settings for everything else
                this.application = null;
                this.profile = null;

                this.settings = new DictionaryNoCase<String>();
                this.actionColors = new Dictionary<String, UInt32>();

                // 3) Sort actions
                this.SortActions();
            }

            /// <summary>
            /// Initialize the fields by loading data from profile file.
            /// </summary>
            public PageModelFactory(EvteFen service, SupportedApplication application, ApplicationProfile profile, Plugin genericPlugin)
            {
                // Only the generic plugin's actions are loaded here, and the profile's actions are
                // narrowed to that plugin by a name prefix rather than by device support. No
                // macros are loaded, and this constructor does not assign settings.
                this.evteFen = service;
                this.application = application;
                this.profile = profile;

                // 1) Load default plugin actions
                this.AppendPluginActions(profile.DeviceType, genericPlugin);

                // 2) Load actions for the selected application
                this.profileInfo = new ApplicationProfileInfo((ApplicationProfileInfo)profile, application);

                // 3) Load profile actions
                var s = $"Profile settings for plugin '{genericPlugin.Name}' ::";
                // For a plugin named Foo the prefix is "Profile settings for plugin 'Foo' ::".
                // Only profile actions whose name or template name begins with that exact text are
                // kept.
                this.AppendProfileActions(profile.ProfileCommands, s);
                this.AppendProfileActions(profile.ProfileAdjustments, s);
                this.AppendProfileActions(profile.ProfileActions, s);

                // 4) Load layout
                this.CreateLayout(profile, application);

                // 5) Action colors
                this.actionColors = genericPlugin.IsUnavailable() ? new Dictionary<String, UInt32>() : profile.GetActionColors().Where(kvp => kvp.Key.StartsWith(s)).ToDictionary(p => p.Key, p => p.Value);

                // 6) Sort
                this.SortActions();
            }

            /// <summary>
            /// Produces one encoder page, one touch page and one WorkspaceModel for a mode. The
            /// WorkspaceModel links the two pages by their generated names, so the pages and the
            /// workspace must be built from the same mode name and isMultiModePlugin flag.
            /// </summary>
            private void ConvertProfileLayoutToUiModel(ProfileLayoutMode10 mode, ProfileLayoutWorkspace10 workspace, ProfileLayoutWorkspace10 fallback, Boolean isMultiModePlugin, Boolean isModeOfMultiModePlugin = false)
            {
                var encoderPage = CreateEncoderPageModel(mode.ModeName, workspace, fallback, isMultiModePlugin);
                var touchPanelPage = CreateButtonPageModel(mode.ModeName, workspace, fallback, isMultiModePlugin);
                this.TouchPages.Add(touchPanelPage);
                this.EncoderPages.Add(encoderPage);
                var modeName = this.GetModeDisplayName(isModeOfMultiModePlugin, isMultiModePlugin, mode.ModeName);
                var workspaceName = WorkspaceModel.GetWorkspaceName10(mode.ModeName, isMultiModePlugin);
                var workspaceModel = new WorkspaceModel(mode.ModeName, workspaceName, touchPanelPage.Name, encoderPage.Name, modeName);

                this.Workspaces.Add(workspaceModel);
            }

            /// <summary>
            /// The sub-mode flag takes precedence over the multi-mode flag. A sub-mode gets the
            /// application's display name for that mode, while the multi-mode case with no sub-mode
            /// always gets the literal "Mode". Otherwise the primary workspace name is used.
            /// </summary>
            private String GetModeDisplayName(Boolean isModeOfMultiModePlugin, Boolean isMultiModePlugin, String modeName)
            {
                if (isModeOfMultiModePlugin)
                {
                    return this.GetSubModeDisplayName(modeName);
                }

                if (isMultiModePlugin)
                {
                    return "Mode";
                }

                return CommonStrings.PrimaryWorkspaceDisplayName;
            }

            /// <summary>
            /// Uses the first application mode whose Name equals modeName, compared exactly. If no
            /// mode matches, or the match has a null DisplayName, the raw modeName is returned.
            /// This method requires this.application to be set.
            /// </summary>
            private String GetSubModeDisplayName(String modeName)
            {
                var matchingMode = this.application.Modes.FirstOrDefault(x => x.Name == modeName);
                var displayName = matchingMode?.DisplayName ?? modeName;
                return displayName;
            }

            /// <summary>
            /// The page has one slot per entry in ButtonControlCodes, and slot i holds the control
            /// for code i, so page order follows that array. The boolean results of the TryGet
            /// calls are ignored, so a missing entry passes along whatever the out parameter was
            /// set to.
            /// </summary>
            public static ConfigurationWindowMessageHandler.TouchPageModel CreateButtonPageModel(String modeName, ProfileLayoutWorkspace10 workspace, ProfileLayoutWorkspace10 fallback, Boolean isMultiModePlugin)
            {
                String actionName;
                String fallbackName;
                var buttonPageModel = new ConfigurationWindowMessageHandler.TouchPageModel(ConfigurationWindowMessageHandler.TouchPageModel.GetButtonPageName10(modeName, isMultiModePlugin), Zalbevan1DeviceControls.ButtonControlCodes.Length);
                for (var i = 0; i < Zalbevan1DeviceControls.ButtonControlCodes.Length; i++)
                {
                    var controlCode = Zalbevan1DeviceControls.ButtonControlCodes[i];
                    workspace.TryGetPressActionName(controlCode, out actionName);
                    fallback.TryGetPressActionName(controlCode, out fallbackName);

                    var button = new ConfigurationWindowMessageHandler.ButtonControl(controlCode, actionName, fallbackName);
                    buttonPageModel.Controls[i] = button;
                }

                return buttonPageModel;
            }

            /// <summary>
            /// Mirrors CreateButtonPageModel for encoders, except that each control carries four
            /// names: press and rotate, each from both the workspace and the fallback workspace. As
            /// before, lookup failures are not checked.
            /// </summary>
            public static EncoderPageModel CreateEncoderPageModel(String modeName, ProfileLayoutWorkspace10 workspace, ProfileLayoutWorkspace10 fallback, Boolean isMultiModePlugin)
            {
                String pressActionName;
                String fallbackPressAction;
                String rotateActionName;
                String fallbakRotateActionName;
                EncoderPageModel encoderPageModel = new EncoderPageModel(EncoderPageModel.GetEncoderPageName10(modeName, isMultiModePlugin), Zalbevan1DeviceControls.EncoderControlCodes.Length);
                for (Int32 index = 0; index < Zalbevan1DeviceControls.EncoderControlCodes.Length; ++index)
                {
                    DeviceControlCode encoderControlCode = Zalbevan1DeviceControls.EncoderControlCodes[index];
                    workspace.TryGetPressActionName(encoderControlCode, out pressActionName);
                    fallback.TryGetPressActionName(encoderControlCode, out fallbackPressAction);
                    workspace.TryGetRotateActionName(encoderControlCode, out rotateActionName);
                    fallback.TryGetRotateActionName(encoderControlCode, out fallbakRotateActionName);
                    EncoderControl encoderModel = new EncoderControl(encoderControlCode, pressActionName, fallbackPressAction, rotateActionName, fallbakRotateActionName);
                    encoderPageModel.Controls[index] = encoderModel;
                }
                return encoderPageModel;
            }

            /// <summary>
            /// Only actions that support the device type and are ready to use are considered.
            /// Profile-action kinds become templates with no parameter, parameterized actions
            /// become one model per parameter, and all other actions become a single model.
            /// </summary>
            private void AppendPluginActions(DeviceType deviceType, Plugin plugin)
            {
                foreach (var action in plugin.GetActions().Where(x => x.IsDeviceSupported(deviceType) && x.IsReadyToUse))
                {
                    // Widget actions are left out for the original device family, even though they
                    // passed the device-support filter above.
                    if (deviceType.IsZalbevanOriginalFamily() && action.IsWidget)
                    {
                        continue;
                    }

                    // Template actions go to ProfileActionTemplates rather than Actions, and they
                    // are not expanded per parameter even if they have parameters.
                    if (action.IsProfileAction)
                    {
                        var actionModel = ConfigurationWindowMessageHandler.ModelFactory.CreatePluginActionModel(plugin, action, null);
                        this.ProfileActionTemplates.Add(actionModel);

                        continue;
                    }

                    if (action.HasParameter)
                    {
                        var name = action.Name;
                        // A reset action's parameters are looked up under the name of the
                        // adjustment it resets, not under its own name.
                        var isResetCommand = action.IsResetAction();
                        if (isResetCommand)
                        {
                            name = action.GetAdjustmentNameOfResetCommand();
                        }

                        var parameters = this.evteFen.PluginManager.GetActionParameters(plugin, name, deviceType);
                        // A null parameter set skips the action entirely and logs a warning. An
                        // empty array is not treated this way and simply adds no models.
                        if (parameters is null)
                        {
                            Tracer.Warning($"Action '{name}' has no valid parameters.");

                            continue;
                        }

                        // Virtual plugin resets keep only the parameters whose value source is
                        // Universal.
                        if (isResetCommand && plugin is VirtualPlugin)
                        {
                            parameters = parameters.Where(x => x.ValueSource == ActionParameterValueSource.Universal).ToArray();
                        }

                        // Each remaining parameter yields its own model, so an action with three
                        // parameters contributes three entries to Actions.
                        var parameterModels = parameters.Select(parameter => ConfigurationWindowMessageHandler.ModelFactory.CreatePluginActionModel(plugin, action, parameter));
                        this.Actions.AddRange(parameterModels);
                    }
                    else
                    {
                        var actionModel1 = ConfigurationWindowMessageHandler.ModelFactory.CreatePluginActionModel(plugin, action, null);
                        this.Actions.Add(actionModel1);
                    }
                }
            }

            /// <summary>
            /// Filters by the action's own Name and builds the model through the overload that
            /// needs the service instance.
            /// </summary>
            private void AppendProfileActions(List<ApplicationAction> actions)
            {
                var profileActions = actions.Where(x => this.IsProfileActionSupported(x.Name)).Select(x => ConfigurationWindowMessageHandler.ModelFactory.CreateProfileActionModel(this.evteFen, x));
                this.ProfileActions.AddRange(profileActions);
            }

            /// <summary>
            /// Filters by TemplateActionName, so a profile action is judged by the template it was
            /// created from.
            /// </summary>
            private void AppendProfileActions(List<ApplicationProfileAction> actions)
            {
                var profileActions = actions.Where(x => this.IsProfileActionSupported(x.TemplateActionName)).Select(x => ConfigurationWindowMessageHandler.ModelFactory.CreateProfileActionModel(x));
                this.ProfileActions.AddRange(profileActions);
            }

            /// <summary>
            /// Rejects an action only when it resolves to a known, non-null plugin action that does
            /// not support the profile's device type. Empty-group commands, names that do not
            /// resolve and null lookups are all kept.
            /// </summary>
            private Boolean IsProfileActionSupported(String actionName)
            {
                if (!GenericActions.IsEmptyGroupNameCommand(actionName))
                {
                    if (!this.evteFen.PluginManager.TryGetPluginAction(actionName, out var action))
                    {
                        return true;
                    }

                    if (action is null)
                    {
                        return true;
                    }

                    // Reads this.profile.DeviceType, so this path needs a profile; the constructor
                    // without a profile never reaches it.
                    return action.IsDeviceSupported(this.profile.DeviceType);
                }

                return true;
            }

            /// <summary>
            /// Unlike the overload without a prefix, this one applies no device-support check; the
            /// name prefix alone decides what is kept. StartsWith is called on every name, so each
            /// Name must be non-null.
            /// </summary>
            private void AppendProfileActions(List<ApplicationAction> actions, String actionPrefix)
            {
                var profileActions = actions
                                    .Where(x => x.Name.StartsWith(actionPrefix))
                                    .Select(x => ConfigurationWindowMessageHandler.ModelFactory.CreateProfileActionModel(this.evteFen, x));
                this.ProfileActions.AddRange(profileActions);
            }

            /// <summary>
            /// Prefix variant for profile actions, matching on TemplateActionName with no
            /// device-support check.
            /// </summary>
            private void AppendProfileActions(List<ApplicationProfileAction> actions, String actionPrefix)
            {
                var profileActions = actions.Where(x => x.TemplateActionName.StartsWith(actionPrefix)).Select(x => ConfigurationWindowMessageHandler.ModelFactory.CreateProfileActionModel(x));
                this.ProfileActions.AddRange(profileActions);
            }

            /// <summary>
            /// For each workspace of a layout mode, this adds a navigation command to Actions and
            /// copies that workspace's pages into navigation-aware page models. A page kind is
            /// copied only when the device type has at least one control of that kind.
            /// </summary>
            private void AppendNavigationActions(ProfileLayoutMode20 mode, Boolean isMultiWorkspacePlugin, DeviceType deviceType)
            {
                foreach (var workspace in mode.Workspaces)
                {
                    // The command name joins the mode and workspace names, so mode Main with
                    // workspace Edit gives "Main::Edit". The mode name is passed as the last
                    // string argument only for multi-workspace plugins; otherwise null is passed.
                    var action = new CommandActionModel(
                        CommonStrings.GenericPluginName,
                        CommonStrings.GenericActionGroupName,
                        $"{mode.ModeName}::{workspace.Name}",
                        workspace.DisplayName,
                        workspace.Description,
                        RS.DEFAULT_WORKSPACE_CLASSIFICATION,
                        GenericActions.NavigationSuperGroupName,
                        isMultiWorkspacePlugin ? mode.ModeName : null,
                        false);

                    this.Actions.Add(action);

                    // Touch pages are skipped entirely for devices without touch buttons, even if
                    // the workspace lists touch page names.
                    if (SupportedDevices.GetNumberOfTouchButtons(deviceType) != 0)
                    {
                        foreach (var touchPageName in workspace.TouchPageNames)
                        {
                            var profileTouchPage = mode.GetTouchPage(touchPageName);
                            // The page is sized from the profile page's control count rather than
                            // from a device constant, and it carries over the profile page's
                            // LegacyReferences.
                            var touchPage = new TouchPageModel(touchPageName, profileTouchPage.Controls.Length)
                            {
                                LegacyReferences = profileTouchPage.LegacyReferences
                            };
                            for (var i = 0; i < profileTouchPage.Controls.Length; i++)
                            {
                                var control = profileTouchPage.Controls[i];
                                // Each control keeps its code, its action and fallback names and
                                // its switching flag. The two label strings are fixed text, and
                                // the last string is empty.
                                var buttonModel = new NavigationButtonModel(control.ControlCode, control.ActionName, control.FallbackActionName, "touch page navigation", "touch page navigation", String.Empty, isSwitchingAllowed: control.AllowSwitching);
                                touchPage.Controls[i] = buttonModel;
                            }

                            this.TouchPages.Add(touchPage);
                        }
                    }

                    if (SupportedDevices.GetNumberOfEncoders(deviceType) != 0)
                    {
                        foreach (var encoderPageName in workspace.EncoderPageNames)
                        {
                            var profileEncoderPage = mode.GetEncoderPage(encoderPageName);
                            // The encoder page is sized and given LegacyReferences in the same way
                            // as the touch page.
                            var encoderPage = new EncoderPageModel(encoderPageName, profileEncoderPage.Controls.Length)
                            {
                                LegacyReferences = profileEncoderPage.LegacyReferences
                            };
                            for (var i = 0; i < profileEncoderPage.Controls.Length; i++)
                            {
                                var control = profileEncoderPage.Controls[i];
                                // Press and rotate each keep their own action name, fallback name
                                // and switching flag.
                                var encoderModel = new NavigationEncoderModel(control.ControlCode, control.PressActionName, control.FallbackPressActionName, control.RotateActionName, control.FallbackRotateActionName, "encoderpage navigation", "encoderpage navigation", String.Empty, isPressSwitchingAllowed: control.AllowPressSwitching, isRotateSwitchingAllowed: control.AllowRotateSwitching);

                                encoderPage.Controls[i] = encoderModel;
                            }

                            this.EncoderPages.Add(encoderPage);
                        }
                    }

                    if (SupportedDevices.GetNumberOfWheels(deviceType) != 0)
                    {
                        foreach (var wheelPageName in workspace.WheelPageNames)
                        {
                            var profileWheelPage = mode.GetWheelPage(wheelPageName);
                            // Wheel pages are sized from the profile page, but no LegacyReferences
                            // are set on them.
                            var wheelPage = new WheelPageModel(wheelPageName, profileWheelPage.Controls.Length);
                            for (var i = 0; i < profileWheelPage.Controls.Length; i++)
                            {
                                var control = profileWheelPage.Controls[i];
                                // Wheel controls have no fallback names; clockwise and
                                // counter-clockwise each carry an action name and a switching
                                // flag.
                                var wheelModel = new NavigationWheelModel(control.ControlCode, control.ClockwiseActionName, control.CounterClockwiseActionName, "wheel page navigation", "wheel page navigation", String.Empty, isClockwiseSwitchingAllowed: control.AllowClockwiseSwitching, isCounterClockwiseSwitchingAllowed: control.AllowCounterClockwiseSwitching);

                                wheelPage.Controls[i] = wheelModel;
                            }

                            // Wheel pages go straight into wheelPageList, whereas touch and
                            // encoder pages are added through the TouchPages and EncoderPages
                            // members.
                            this.wheelPageList.Add(wheelPage);
                        }
                    }
                }
            }
        }
    }
}
