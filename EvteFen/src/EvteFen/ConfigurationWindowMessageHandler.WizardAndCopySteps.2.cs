/*
 * Lets the configuration window drive a device in wizard mode and handles action icons, action
 * editor sessions and the copying, collecting and listing of profile and plugin actions. Wizard
 * requests only act when wizard mode is possible, and throw when the target device is not in
 * wizard mode. Device button, encoder and touch events are forwarded to the window as named
 * events. knownNames holds the device ids whose handlers must be detached, and
 * configurationWindowId holds the one action editor currently open. Most other methods take a
 * context struct by ref, so their lookups and writes land in the caller's own state.
 */
#pragma warning disable CS0108, CS0169, CS0219, CS1591, CA1416

namespace EvteFen
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    
    using Devices;
    using Devices.Zalbevan2Devices;
    using Devices.Zalbevan7Devices;

    public partial class ConfigurationWindowMessageHandler : EvteFenMessageHandler
    {
        /// <summary>
        /// Detaches the three wizard event handlers from the device with this id, if the device
        /// manager still returns one. A missing device is skipped silently, so calling this for an
        /// unplugged device is harmless.
        /// </summary>
        private void UnsubscribeWizardDevice(String deviceId)
        {
            Zalbevan2Device ct;
            ct = EvteFen.EvteFen2.DeviceManager.GetDevice(deviceId);
            if (ct == null)
            {
                return;
            }
            ct.ButtonEvent -= OnWizardDeviceButtonEvent;
            ct.EncoderEvent -= OnWizardDeviceEncoderEvent;
            ct.TouchEvent -= OnWizardDeviceTouchEvent;
        }

        /// <summary>
        /// Detaches handlers first and then forgets the id, so the device is no longer touched by
        /// RemoveWizardDevices.
        /// </summary>
        private void RemoveWizardDevice(String deviceId)
        {
            UnsubscribeWizardDevice(deviceId);
            knownNames.Remove(deviceId);
        }

        /// <summary>
        /// Ends wizard handling for every known device: detaches its handlers, switches it back to
        /// Application mode and redraws it so the application content replaces wizard output.
        /// Devices without a state object are only unsubscribed.
        /// </summary>
        private void RemoveWizardDevices()
        {
            DeviceState deviceState;
            foreach (var name in knownNames)
            {
                UnsubscribeWizardDevice(name);

                deviceState = EvteFen.StateManager.GetDeviceState(name);
                if (deviceState == null)
                {
                    continue;
                }
                deviceState.SetDeviceMode(DeviceMode.Application);
                deviceState.RedrawDevice();
            }

            // Clearing once after the loop, rather than calling RemoveWizardDevice per name, keeps
            // knownNames unchanged while it is being enumerated.
            knownNames.Clear();
        }

        /// <summary>
        /// Returns false, without throwing, when wizard mode is not possible at all. If it is
        /// possible but the device is not in wizard mode, EnsureWizardMode throws InvalidState
        /// instead.
        /// </summary>
        private Object SetDeviceDisplayImage(ZalbevanMessageRequest msg)
        {
            if (!IsWizardModePossible())
            {
                return false;
            }

            EnsureWizardMode(msg);
            var device = GetDevice(msg);
            var displayType = msg.GetRequiredParameterString("displayType");
            // The display type name is matched case-insensitively against
            // Zalbevan2DeviceDisplayType; a name with no match is rejected as InvalidParameter.
            if (!Enum.TryParse(displayType, true, out Zalbevan2DeviceDisplayType deviceDisplayType))
            {
                throw new ZalbevanException($"Unknown display type '{displayType}'.", ZalbevanErrorCodes.InvalidParameter, null);
            }

            // The image is disposed once DrawDisplay returns, and the value DrawDisplay returns
            // becomes the reply.
            using (var image = msg.GetImage("data"))
            {
                return device.DrawDisplay(deviceDisplayType, image, false);
            }
        }

        private Object SetDeviceLeds(ZalbevanMessageRequest msg)
        {
            if (!IsWizardModePossible())
            {
                return false;
            }

            EnsureWizardMode(msg);
            var device = GetDevice(msg);
            // The request data is a list of control id and color pairs; an empty list is an error
            // rather than a no-op.
            var ledSeries = msg.GetDataAsArray<ControlColor>();
            if (ledSeries.Length == 0)
            {
                throw new ZalbevanException("Missing LED series.", ZalbevanErrorCodes.InvalidParameter, null);
            }

            var rgbSender = device.CreateRgbSender();
            foreach (var series in ledSeries)
            {
                // Each id is checked against the range 0 through EncoderTapLedBlueVertical, so
                // only control codes up to that one can be addressed as LEDs.
                Zalbevan2DeviceControlCode ledId = (Zalbevan2DeviceControlCode)series.ControlId;
                if (ledId < 0 || ledId > Zalbevan2DeviceControlCode.EncoderTapLedBlueVertical)
                {
                    var errorMessage = $"Led id {series.ControlId} is out of range.";
                    throw new ZalbevanException(errorMessage, ZalbevanErrorCodes.InvalidParameter, null);
                }

                // Colors must fit in 24 bits: 0x00FF0000 passes, while 0x01000000 or any negative
                // value is rejected.
                if (series.Color < 0x00000000 || series.Color > 0x00FFFFFF)
                {
                    var errorMessage = $"Led color {series.Color} is out of range.";
                    throw new ZalbevanException(errorMessage, ZalbevanErrorCodes.InvalidParameter, null);
                }

                // Values are only queued here. An invalid entry later in the list throws before
                // SendAll runs, so that request sends none of its queued values.
                rgbSender.AddOne(ledId, series.Color);
            }

            rgbSender.SendAll(true);
            return true;
        }

        private void OnWizardDeviceButtonEvent(Object sender, DeviceButtonEventArgs e)
        {
            // Auto-repeat presses are dropped, so the window gets only the non-repeat button
            // events; encoder and touch events below are forwarded without filtering.
            if (e.IsRepeatPress())
            {
                return;
            }

            SendEvent("wizardDeviceButtonEvent", new WizardDeviceButtonEventModel(e));
        }

        private void OnWizardDeviceEncoderEvent(Object sender, DeviceEncoderEventArgs e)
        {
            SendEvent("wizardDeviceEncoderEvent", new WizardDeviceEncoderEventModel(e));
        }

        private void OnWizardDeviceTouchEvent(Object sender, DeviceTouchEventArgs e)
        {
            SendEvent("wizardDeviceTouchEvent", new WizardDeviceTouchEventModel(e));
        }

        /// <summary>
        /// Reads the device mode through the request's device state and throws InvalidState, naming
        /// the device id, when that mode is not a wizard mode.
        /// </summary>
        private void EnsureWizardMode(ZalbevanMessageRequest msg)
        {
            var deviceState = GetDeviceState(msg);
            if (!deviceState.DeviceMode.IsWizardMode())
            {
                throw new ZalbevanException($"Device {deviceState.DeviceInfo.DeviceId} is not in wizard mode.", ZalbevanErrorCodes.InvalidState, null);
            }
        }

        /// <summary>
        /// Tries four sources in order: an icon already stored in the profile, one built from a
        /// user image, the default icon for the state, and finally a text icon with the plugin's
        /// bitmap background colors. The result is stored under the full action string when
        /// e.IsFound is set, otherwise under the bare state name.
        /// </summary>
        private void ResolveActionIcon(String stateName, String stateText, ref IconLookupContext2 e)
        {
            var actionString = e.ActionText.WithStateName(stateName);
            ActionIcon actionIcon;
            if (e.Profile.TryGetActionIcon(actionString, out actionIcon) == false &&
                TryCreateActionIconFromUserImage(e.Profile, actionString, out actionIcon) == false &&
                TryGetDefaultActionIcon(e.Profile, actionString, stateText, e.ImageSize, out actionIcon) == false)
            {
                var (text, bg1, bg2) = EvteFen.PluginManager.GetAllPluginBitmapColors(e.ActionText.PluginName);
                actionIcon = ActionIcon.Create(stateText, bg1, bg2);
            }

            e.IconsByName[e.IsFound ? actionString.ToString() : stateName] = actionIcon;
        }

        /// <summary>
        /// Looks the icon up in the profile by e.name, then tries a user image for e.actionString.
        /// Both write straight into e.icon. Returns false when neither gives an icon; otherwise the
        /// plugin manager may first update the icon's text.
        /// </summary>
        private Boolean ResolveIconState(ref IconLookupContext e)
        {
            if (e.profile.TryGetActionIcon(e.name, out e.icon) == false &&
                TryCreateActionIconFromUserImage(e.profile, e.actionString, out e.icon) == false)
            {
                return false;
            }

            this.EvteFen.PluginManager.UpdateActionIconWithOriginalTextIfNeeded(e.actionString.PluginName, e.icon);
            return true;
        }

        /// <summary>
        /// For each control with a press action, applies every state icon of a multi-state action
        /// under its own key. Otherwise it applies the single icon found for the press action, and
        /// it skips controls where neither lookup succeeds.
        /// </summary>
        private void ApplyMultiStateIcons(ProfileLayoutPage7 page, ref ActionIconChangeContext e)
        {
            foreach (var control in page.Controls)
            {
                var pressAction = control.PressAction;
                if (string.IsNullOrEmpty(pressAction))
                {
                    continue;
                }

                Dictionary<String, ActionIcon> allActionIcons;
                ActionIcon actionIcon;
                if (TryGetMultiStateActionIcons(e.profile, pressAction, e.imageSize, true, out allActionIcons))
                {
                    foreach (var kvp in allActionIcons)
                    {
                        ApplyIconToProfile(kvp.Key, kvp.Value, ref e);
                    }
                    continue;
                }

                if (!TryGetActionIcon(e.profile, pressAction, e.imageSize, out actionIcon))
                {
                    continue;
                }

                ApplyIconToProfile(pressAction, actionIcon, ref e);
            }
        }

        private void ApplyIconToProfile(String actionString, ActionIcon actionIcon, ref ActionIconChangeContext e)
        {
            ActionIcon actionIconToAdd;
            // e.modifiableFeatures is adjusted by ref, so the adjusted feature set carries into
            // later calls that share this context, not just into this copy.
            FixFeaturesToModify(e.icon, actionIcon, ref e.modifiableFeatures);
            // The stored icon is a modified copy that combines actionIcon with e.icon for the
            // selected features.
            actionIconToAdd = actionIcon.CreateModifiedCopy(e.icon, e.modifiableFeatures);

            SetProfileActionIcon(e.profile, actionString, actionIconToAdd);
        }

        private void PrepareApplicationProfile(SupportedApplication application, ApplicationProfile profile)
        {
            // Layout modes that cannot be customized are removed before dynamic pages are
            // included.
            RemoveNonCustmizableLayoutModes(profile);
            IncludeDynamicPages(profile);
        }

        private void PrepareLayoutMode(SupportedApplication application, ApplicationProfile profile, ProfileLayoutMode profileLayoutMode)
        {
            IncludeLayoutModeActions(application, profile, profileLayoutMode);
        }

        private void PrepareProfileImages(SupportedApplication application, ApplicationProfile profile)
        {
            IncludeProfileImages(application, profile);
        }

        private String CreateProfile(Boolean returnId, ref ProfileCreationArgs pd)
        {
            // Creates the profile with no flags. returnId is passed on to the profile manager,
            // which builds the string that is returned.
            return this.EvteFen.ProfileManager.CreateApplicationProfile(pd.DeviceType2, pd.ApplicationName2, pd.ProfileName2, pd.Region, ApplicationProfileFlags.None, returnId);
        }

        /// <summary>
        /// Only one action editor is tracked at a time. If one is still open, it is finished with
        /// force stop set before the new action name is recorded and the started event is raised.
        /// </summary>
        private Object HandleActionEditorStarted(ZalbevanMessageRequest msg)
        {
            var actionName = msg.GetActionName();
            var dataAsActionEditorControlStates = msg.GetDataAsActionEditorControlStates();
            if (!String.IsNullOrEmpty(configurationWindowId))
            {
                Tracer.Warning($"Action editor for {configurationWindowId} was not stopped yet while starting the action editor.");
                this.EvteFen.PluginManager.InvokeActionEditorFinishedEvent(configurationWindowId, true);
            }
            configurationWindowId = actionName;
            return this.EvteFen.PluginManager.InvokeActionEditorStartedEvent(actionName, dataAsActionEditorControlStates);
        }

        /// <summary>
        /// Clears the tracked editor and raises the finished event for the requested action name in
        /// every case. A missing or different open editor, compared case-insensitively, is only
        /// logged. forceStop defaults to false.
        /// </summary>
        private Object HandleActionEditorFinished(ZalbevanMessageRequest msg)
        {
            var actionName = msg.GetActionName();
            var isForceStop = msg.GetParameterBoolean("forceStop", false);
            if (!String.IsNullOrEmpty(configurationWindowId))
            {
                if (!configurationWindowId.EqualsNoCase(actionName))
                {
                    Tracer.Warning($"Action editor for {actionName} was not stopped yet while stopping the action editor for {configurationWindowId}.");
                }
            }
            else
            {
                Tracer.Warning($"Action editor for {actionName} was not started.");
            }
            configurationWindowId = null;
            this.EvteFen.PluginManager.InvokeActionEditorFinishedEvent(actionName, isForceStop);
            return true;
        }

        /// <summary>
        /// The three copy methods differ only in the ProfileActionData slot that gets the deep
        /// copy: ProfileMacro here, then ProfileAction1 and ProfileAction2. Each one then adds
        /// profile, name and group text and writes the record to the operation's item.
        /// </summary>
        private void CopyProfileMacro(ApplicationProfileMacro profileActionMacro, ref CopyContext context, ref CopyOperationState operation, ref GroupNameState groupName)
        {
            var profileActionCopy = new ProfileActionData();
            profileActionCopy.ProfileMacro = profileActionMacro.CreateDeepCopy(true);
            PopulateProfileActionCopy(profileActionCopy, context.profile, profileActionMacro.GetActionName(), groupName.text);
            operation.item.WriteProfileAction(profileActionCopy);
        }

        private void CopyApplicationAction(ApplicationAction profileAction, ref CopyContext context, ref CopyOperationState operation, ref GroupNameState groupName)
        {
            var profileActionCopy = new ProfileActionData();
            profileActionCopy.ProfileAction1 = profileAction.CreateDeepCopy(true);
            PopulateProfileActionCopy(profileActionCopy, context.profile, profileAction.Name, groupName.text);
            operation.item.WriteProfileAction(profileActionCopy);
        }

        private void CopyApplicationProfileAction(ApplicationProfileAction profileAction, ref CopyContext context, ref CopyOperationState operation, ref GroupNameState groupName)
        {
            var profileActionCopy = new ProfileActionData();
            profileActionCopy.ProfileAction2 = profileAction.CreateDeepCopy(true);
            PopulateProfileActionCopy(profileActionCopy, context.profile, profileAction.Name, groupName.text);
            operation.item.WriteProfileAction(profileActionCopy);
        }

        /// <summary>
        /// Returns "" when the context has no group name. If nameToModify starts with that name
        /// plus the separator, the rest after that prefix is returned: with name A and separator S,
        /// "ASBSC" gives "BSC". Otherwise the last segment is returned, so "XSY" gives "Y".
        /// </summary>
        private static String GetActionSubgroupName(String nameToModify, ref ActionExportContext context)
        {
            String[] array;
            if (!String.IsNullOrEmpty(context.name))
            {
                var str = context.name + CommonStrings.SubgroupSeparator;
                array = nameToModify.Split(CommonStrings.SubgroupSeparator, StringSplitOptions.None);
                if (nameToModify.StartsWithExactly(str) && !nameToModify.EqualsExactly(context.name))
                {
                    return nameToModify.Substring(str.Length);
                }
                return array[array.Length - 1];
            }
            return "";
        }

        /// <summary>
        /// Reads color, image and every metadata entry stored for actionString and adds them to the
        /// export context under finalActionString. Entries the profile does not have are skipped
        /// one by one.
        /// </summary>
        private static void CopyActionMetadata(string actionString, string finalActionString, ref ActionExportContext state)
        {
            if (state.profile.TryGetActionColor(actionString, null, out var color))
            {
                state.context.AddColor(finalActionString, color);
            }
            if (state.profile.TryGetActionImage(actionString, (String)null, out var image))
            {
                state.context.AddImage(finalActionString, image);
            }

            foreach (var metadataName in state.profile.EnumerateActionMetadataNames(actionString))
            {
                if (state.profile.TryGetActionMetadata(actionString, metadataName, out var metadataValue))
                {
                    state.context.AddMetadata(finalActionString, metadataName, metadataValue);
                }
            }
        }

        /// <summary>
        /// If the group's name ends with nameToModify, the name is combined with the default group;
        /// otherwise it is combined with the fallback group.
        /// </summary>
        private static String CombineGroupName(string nameToModify, ref DefaultGroupContext defaultGroup, ref GroupContext group, ref FallbackGroupContext fallbackGroup)
        {
            if (group.item.GroupName.EndsWithExactly(nameToModify))
            {
                return ApplicationProfileActionGroup.Combine(defaultGroup.groupName, nameToModify);
            }
            return ApplicationProfileActionGroup.Combine(fallbackGroup.groupName, nameToModify);
        }

        private void PastePluginActions(List<String> pluginNames, ref ConfigurationWindowProfileContext profileContext)
        {
            foreach (var pluginName in pluginNames)
            {
                // Each plugin name is wrapped as an action string and pasted into the profile as a
                // plugin action.
                PasteProfileActionPlugin(profileContext.Profile, new ActionString(pluginName));
            }
        }

        /// <summary>
        /// A null container adds nothing. Every control contributes its press action, and encoder
        /// controls also contribute their rotate action.
        /// </summary>
        private void CollectControlActions<T>(ControlGroup<T> profileControlContainer, ref InitialDataContext state) where T : ButtonControl
        {
            if (profileControlContainer == null)
            {
                return;
            }
            foreach (T control in profileControlContainer.Controls)
            {
                CollectActionModel<T>(control.PressAction, ref state);
                EncoderControl? obj = control as EncoderControl;
                if (obj != null)
                {
                    CollectActionModel<T>(obj.RotateAction, ref state);
                }
            }
        }

        private void CollectActionModel<T>(String profileActionId, ref InitialDataContext state) where T : ButtonControl
        {
            if (String.IsNullOrEmpty(profileActionId))
            {
                return;
            }
            var actionString = new ActionString(profileActionId);
            // An adjustment used as a command is handled as the action in its parameter, so its
            // image and model come from that inner action.
            if (ServiceStrings.IsAdjustmentAsCommand(actionString))
            {
                actionString = new ActionString(actionString.ActionParameter);
                profileActionId = actionString.ToString();
            }

            // An id that already has an image in the handler context is treated as collected and
            // skipped.
            if (state.HandlerContext.ActionImages.ContainsKey(profileActionId))
            {
                return;
            }
            var profileActionImageBase = GetProfileActionImageBase64(state.Profile, state.State, profileActionId, state.ImageSize, state.BuilderFlags);
            if (profileActionImageBase != null)
            {
                state.HandlerContext.ActionImages[profileActionId] = profileActionImageBase;
            }
            // A profile's own action wins; the plugin action model is only built when the profile
            // has no action with this string, and it is added only if the factory returns one.
            if (state.Profile.TryGetProfileAction(actionString, out var profileAction))
            {
                state.HandlerContext.ProfileActions.Add(new ProfileActionModel(profileAction));
                return;
            }
            ActionModel2 actionModel = ActionModelFactory.CreatePluginActionModel(EvteFen, actionString);
            if (actionModel != null)
            {
                state.HandlerContext.PluginActions.Add(actionModel);
            }
        }

        /// <summary>
        /// Adds one 60-pixel action image to the profile cache for the encoder control at this
        /// position. Empty actions, cached actions and empty image results are skipped, so a cached
        /// entry is never overwritten.
        /// </summary>
        private static void CacheActionImage60(DeviceControlActionType controlPosition, ref ProfileHolder state, ref ActionsHolder builds, ref ActionLookupContext act)
        {
            var action = act.LayoutEncoder.GetAction(controlPosition);
            if (String.IsNullOrEmpty(action))
            {
                return;
            }
            if (state.Profile.ActionImages60.ContainsKey(action))
            {
                return;
            }
            var actionImage = builds.ModeActions.GetActionImage(action, PluginImageSize.Width60, ActionImageBuilderFlags.None);
            if (String.IsNullOrEmpty(actionImage))
            {
                return;
            }
            state.Profile.ActionImages60[action] = actionImage;
        }

        private void AddDynamicPages(String dynamicPluginName, String dynamicPluginPageName, ref DynamicPagesContext state)
        {
            // An unknown plugin adds no pages.
            var plugin = EvteFen.PluginManager.GetPlugin(dynamicPluginName);
            if (plugin != null)
            {
                // With no page name given, the plugin's first mode name is used, so plugin.Modes
                // needs at least one entry in that case.
                dynamicPluginPageName = (dynamicPluginPageName ?? plugin.Modes[0].Name);
                // Only pages that GetVisiblePages returns for the page name are added, for buttons
                // and for encoders.
                state.LayoutMode.DynamicButtonPages.AddRange(plugin.DynamicButtonPages.GetVisiblePages(dynamicPluginPageName));
                state.LayoutMode.DynamicEncoderPages.AddRange(plugin.DynamicEncoderPages.GetVisiblePages(dynamicPluginPageName));
            }
        }

        private ProfileActionModel CreateProfileActionModel2(ApplicationAction applicationAction)
        {
            return ActionModelFactory.CreateProfileActionModel(EvteFen, applicationAction);
        }

        private void SendCurrentLanguage(string computerCurrentLanguage, string pluginCurrentLanguage, string applicationCurrentLanguage)
        {
            // The three arguments map in order onto Language, PluginName and ApplicationName of
            // the event.
            Object message = new CurrentLanguage
            {
                Language            = computerCurrentLanguage,
                PluginName          = pluginCurrentLanguage,
                ApplicationName     = applicationCurrentLanguage
            };
            SendEvent("currentLanguage", message);
        }

        /// <summary>
        /// Lazily yields models for the plugin's enabled actions. An action with parameters yields
        /// one model per parameter, and one without yields a single model with a null parameter.
        /// Disabled actions yield nothing.
        /// </summary>
        private IEnumerable<ActionModel2> EnumeratePluginActionModels(Plugin plugin)
        {
            var state = new EnumeratorState { Plugin = plugin };
            foreach (var action in plugin.Actions)
            {
                if (!action.IsEnabled)
                {
                    continue;
                }

                if (action.GetActionParameters().Any())
                {
                    foreach (var extendedAction in action.GetActionParameters())
                    {
                        yield return CreateActionModel(action, extendedAction, ref state);
                    }
                    continue;
                }
                yield return CreateActionModel(action, null, ref state);
            }
        }

        /// <summary>
        /// Multi-state is checked first, so a multi-state action that is also a command becomes a
        /// MultiStateActionModel. Commands come next, and every other action becomes a
        /// ResetActionItem.
        /// </summary>
        private static ActionModel2 CreateActionModel(PluginAction pluginAction, PluginActionParameter pluginActionParameter, ref EnumeratorState state)
        {
            ActionModel2 result;
            if (pluginAction.IsMultiStateAction())
            {
                result = new MultiStateActionModel(state.Plugin.Name, pluginAction, pluginActionParameter);
            }
            else if (pluginAction.IsCommand)
            {
                result = new CommandActionModel(state.Plugin.Name, pluginAction, pluginActionParameter);
            }
            else
            {
                result = new ResetActionItem(state.Plugin.Name, pluginAction, pluginActionParameter);
            }
            return result;
        }
    }
}
