/*
 * Handles configuration-window requests and helpers for the device wizard, the action editor,
 * profile icon layout and copying profile actions between groups. Wizard requests first check that
 * wizard mode is possible, then that the target device is already in wizard mode, before they
 * touch its display or LEDs. Devices listed in applicationNames receive hardware event handlers,
 * and those events are forwarded to the window as named events until the devices are removed and
 * put back into normal mode. The action editor keeps one active action name in currentActionName,
 * so each begin should be paired with an end. The remaining helpers gather icons, images, colors
 * and metadata from a profile into the context structs passed to them by ref.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using EvteFen.Devices;
    using EvteFen.Devices.Zalbevan2Devices;
    using EvteFen.Devices.Zalbevan7Devices;

    public partial class ConfigurationWindowMessageHandler: EvteFenMessageHandler
    {
        /// <summary>
        /// Detaches all three wizard handlers from the device with this serial number; does nothing
        /// when the device manager returns null for it.
        /// </summary>
        private void UnsubscribeWizardDevice(String serialNumber)
        {
            var device = this.EvteFen.EvteFen2.DeviceManager.GetDevice(serialNumber);
            if (device != null)
            {
                device.ButtonEvent -= this.OnWizardDeviceButtonEvent;
                device.EncoderEvent -= this.OnWizardDeviceEncoderEvent;
                device.TouchEvent -= this.OnWizardDeviceTouchEvent;
            }
        }

        private void RemoveWizardDevice(String serialNumber)
        {
            // Unsubscribes before dropping the serial number, so the device stops forwarding
            // events; unlike RemoveWizardDevices, this leaves its device mode unchanged.
            this.UnsubscribeWizardDevice(serialNumber);
            this.applicationNames.Remove(serialNumber);
        }

        private void RemoveWizardDevices()
        {
            // Each tracked device is unsubscribed, switched back to DeviceMode.Normal and redrawn;
            // devices with no state are only unsubscribed.
            foreach (var serialNumber in this.applicationNames)
            {
                this.UnsubscribeWizardDevice(serialNumber);

                // Restore the original state and force a redraw of the device
                var deviceState = this.EvteFen.StateManager.GetDeviceState(serialNumber);
                if (deviceState != null)
                {
                    deviceState.SetDeviceMode(DeviceMode.Normal);
                    deviceState.RedrawDevice();
                }
            }

            // The list is emptied once, after the loop has finished, instead of removing entries
            // while it is being enumerated.
            this.applicationNames.Clear();
        }

        /// <summary>
        /// Draws a request image onto one named display of the request's device and returns the
        /// result of DrawDisplay, or false when wizard mode isn't possible.
        /// </summary>
        private Object SetDeviceDisplayImage(ZalbevanMessageRequest request)
        {
            if (!IsWizardModePossible())
            {
                return false;
            }

            // Throws before any drawing if the device is not in wizard mode.
            this.EnsureWizardMode(request);

            var device = this.GetDevice(request);
            var displayName = request.GetRequiredParameterString(EvteFenMessageParameter.DisplayName);
            // The display name is matched to Zalbevan2DeviceDisplayType ignoring case; any name
            // outside that enum is rejected with ParameterValueInvalid.
            if (!Enum.TryParse<Zalbevan2DeviceDisplayType>(displayName, true, out var displayType))
            {
                throw new ZalbevanException($"Invalid display name {displayName}", ZalbevanErrorCodes.ParameterValueInvalid);
            }

            // The bitmap is disposed when the using block ends, after DrawDisplay has returned.
            using (var bitmap = request.GetImage())
            {
                return device.DrawDisplay(displayType, bitmap, false);
            }
        }

        /// <summary>
        /// Sets LED colors for several controls in one batch and returns true, or false when wizard
        /// mode isn't possible.
        /// </summary>
        private Object SetDeviceLeds(ZalbevanMessageRequest request)
        {
            if (!IsWizardModePossible())
            {
                return false;
            }

            this.EnsureWizardMode(request);

            var device = this.GetDevice(request);
            var leds = request.GetDataAsArray<ControlColorModel>();
            // An empty LED list is treated as invalid and throws instead of sending nothing.
            if (leds.Length == 0)
            {
                throw new ZalbevanException("Invalid Leds mode", ZalbevanErrorCodes.ParameterValueInvalid);
            }

            // Every entry is checked and queued on one sender before anything is sent, so one bad
            // entry throws and none of the queued colors go out.
            var sender = device.CreateRgbSender();
            foreach (var led in leds)
            {
                var controlId = (Zalbevan2DeviceControlCode)led.ControlId;
                // Control codes must lie between Button0 and Knob5 inclusive; both bounds are
                // compared as numbers.
                if ((Int32)controlId < (Byte)Zalbevan2DeviceControlCode.Button0 ||
                    (Int32)controlId > (Byte)Zalbevan2DeviceControlCode.Knob5)
                {
                    throw new ZalbevanException($"Invalid led Control {led.ControlId}", ZalbevanErrorCodes.ParameterValueInvalid);
                }

                // Colors outside the BitmapColor minimum and maximum, converted to UInt32, are
                // rejected.
                if (led.Color < Convert.ToUInt32(BitmapColor.MinValue) || led.Color > Convert.ToUInt32(BitmapColor.MaxValue))
                {
                    throw new ZalbevanException($"Invalid led color value {led.Color}", ZalbevanErrorCodes.ParameterValueInvalid);
                }

                sender.AddOne(controlId, led.Color);
            }

            sender.SendAll(true);
            return true;
        }

        /// <summary>
        /// Forwards button events to the window, skipping repeated presses so that a held button
        /// yields one event.
        /// </summary>
        private void OnWizardDeviceButtonEvent(Object _, DeviceButtonEventArgs e)
        {
            if (!e.IsRepeatPress())
            {
                this.SendEvent("DeviceButtonEvent", new WizardDeviceButtonEventModel(e));
            }
        }

        /// <summary>
        /// Each encoder event is forwarded without filtering.
        /// </summary>
        private void OnWizardDeviceEncoderEvent(Object _, DeviceEncoderEventArgs e)
        {
            this.SendEvent("DeviceEncoderEvent", new WizardDeviceEncoderEventModel(e));
        }

        /// <summary>
        /// Each touch event is forwarded without filtering.
        /// </summary>
        private void OnWizardDeviceTouchEvent(Object _, DeviceTouchEventArgs e)
        {
            this.SendEvent("DeviceTouchEvent", new WizardDeviceTouchEventModel(e));
        }

        /// <summary>
        /// Throws ZalbevanException with DeviceIsInWizardMode unless the request's device state
        /// reports a wizard mode.
        /// </summary>
        private void EnsureWizardMode(ZalbevanMessageRequest request)
        {
            var state = this.GetDeviceState(request);
            if (!state.DeviceMode.IsWizardMode())
            {
                throw new ZalbevanException("Device is already in wizard mode: " + state.DeviceInfo.DeviceId, ZalbevanErrorCodes.DeviceIsInWizardMode);
            }
        }

        /// <summary>
        /// Picks an icon for one state of an action and stores it in model.IconCache, trying each
        /// source in order: the profile's icon, an icon built from a user image, the plugin's
        /// default icon, and finally an icon built from imageData with the plugin's bitmap colors.
        /// </summary>
        private void ApplyActionIconForState(String stateName, String imageData, ref ActionIconContext2 model)
        {
            // The state name is added to the action string, so each state is looked up separately.
            var actionString = model.ActionString.WithStateName(stateName);
            ActionIcon actionIcon;
            if (model.Profile.TryGetActionIcon(actionString, out actionIcon))
            {
                // Found a profile icon
            }
            else if (this.TryCreateActionIconFromUserImage(model.Profile, actionString, out actionIcon))
            {
                // Created from a user image
            }
            else if (this.TryGetDefaultActionIcon(model.Profile, actionString, imageData, model.ImageSize, out actionIcon))
            {
                // Plugin has default icon
            }
            else
            {
                // The icon hasn't been found, fall back to default icon
                var profileBitmapColors = this.EvteFen.PluginManager.GetAllPluginBitmapColors(model.ActionString.PluginName);
                // Only the second and third items of the color tuple are used here.
                actionIcon = ActionIcon.Create(imageData, profileBitmapColors.Item2, profileBitmapColors.Item3);
            }

            // Preview caches are keyed by the full action string with its state, other caches by
            // the state name alone.
            model.IconCache[model.isPreview ? actionString.ToString() : stateName] = actionIcon;
        }

        /// <summary>
        /// Puts an icon into parameters.Icon2 from the profile by action name or, failing that,
        /// from a user image by action string; returns false when both fail.
        /// </summary>
        private Boolean TryResolveActionIcon(ref ActionIconContext parameters) {
            if (!parameters.Profile.TryGetActionIcon(parameters.ActionName, out parameters.Icon2))
            {
                if (!this.TryCreateActionIconFromUserImage(parameters.Profile, parameters.ActionString, out parameters.Icon2))
                {
                    return false;
                }
            }

            // Runs only after an icon was found, letting the plugin manager add original text to
            // it if needed.
            this.EvteFen.PluginManager.UpdateActionIconWithOriginalTextIfNeeded(parameters.ActionString.PluginName, parameters.Icon2);
            return true;
        }

        // Modifies the profile action icon by including font size/position.
        private void ApplyLayoutPageIcons(ProfileLayoutPage7 layoutPage, ref ChangeIconsContext model)
        {
            // Controls with no press action are skipped, and so are actions for which no icon
            // exists.
            foreach (var control in layoutPage.Controls)
            {
                var action = control.PressAction;
                if (String.IsNullOrEmpty(action))
                {
                    continue;
                }

                // Multi-state icons are tried first; only when none exist does a single icon apply
                // to the plain action string.
                if (!this.TryGetMultiStateActionIcons(model.Profile, action, model.ImageSize, true, out var icons))
                {
                    if (!this.TryGetActionIcon(model.Profile, action, model.ImageSize, out var icon))
                    {
                        continue;
                    }

                    this.ApplyControlIcon(action, icon, ref model);
                    continue;
                }

                // Each state icon is written under its own key from the dictionary, not under the
                // control's action string.
                foreach (var stateIcon in icons)
                {
                    this.ApplyControlIcon(stateIcon.Key, stateIcon.Value, ref model);
                }
            }
        }

        private void ApplyControlIcon(String actionString, ActionIcon actionIcon, ref ChangeIconsContext model)
        {
            // Builds a modified copy of the icon from model.Icon4 and the icon features, then
            // saves it to the profile under actionString.
            ActionIcon iconToSet = null;

            // Gets the updated icon by applying properties such as font size and position.
            this.FixFeaturesToModify(model.Icon4, actionIcon, ref model.IconFeatures);
            iconToSet = actionIcon.CreateModifiedCopy(model.Icon4, model.IconFeatures);

            // Updates the action icon on the Zalbevan device (on the Zalbevan software).
            this.SetProfileActionIcon(model.Profile, actionString, iconToSet);
        }

        // Removes the non-customizable layout modes from the application profile
        // and includes the dynamic pages to the layout.
        private void PrepareProfileLayout(SupportedApplication profileApp, ApplicationProfile profile)
        {
            // Non-customizable layout modes are removed first, then dynamic pages are added to the
            // layout that remains.
            this.RemoveNonCustmizableLayoutModes(profile);
            this.IncludeDynamicPages(profile);
        }

        private void AddLayoutModeActions(SupportedApplication profileApp, ApplicationProfile profile, ProfileLayoutMode layoutMode)
        {
            this.IncludeLayoutModeActions(profileApp, profile, layoutMode);
        }

        private void AddProfileImages(SupportedApplication profileApp, ApplicationProfile profile)
        {
            this.IncludeProfileImages(profileApp, profile);
        }

        private String CreateProfile(Boolean isUpdateProfile, ref ApplicationProfileContext model)
        {
            // Passes ApplicationProfileFlags.None and forwards isUpdateProfile, returning the
            // string from the profile manager.
            return this.EvteFen.ProfileManager.CreateApplicationProfile(model.DeviceType3, model.Name4, model.Application, model.Profile, ApplicationProfileFlags.None, isUpdateProfile);
        }

        /// <summary>
        /// Begins editing an action and returns the plugin manager's result for the start event.
        /// </summary>
        private Object BeginActionEditor(ZalbevanMessageRequest request)
        {
            var actionName = request.GetActionName();
            var state = request.GetDataAsActionEditorControlStates();
            // Only one editor is tracked; a still-open one is finished as cancelled before the new
            // one starts, so plugins always get a finish for every start.
            if (!String.IsNullOrEmpty(this.currentActionName))
            {
                Tracer.Warning("Forced close stale action editor control: " + this.currentActionName);
                this.EvteFen.PluginManager.InvokeActionEditorFinishedEvent(this.currentActionName, true);
            }

            this.currentActionName = actionName;
            return this.EvteFen.PluginManager.InvokeActionEditorStartedEvent(actionName, state);
        }

        /// <summary>
        /// Ends editing and always returns true; a missing or different active editor is only
        /// logged.
        /// </summary>
        private Object EndActionEditor(ZalbevanMessageRequest request)
        {
            var actionName = request.GetActionName();
            var cancel = request.GetParameterBoolean(EvteFenMessageParameter.Cancel, false);
            if (!String.IsNullOrEmpty(this.currentActionName))
            {
                if (!this.currentActionName.EqualsNoCase(actionName))
                {
                    Tracer.Warning($"Expected name mismatch {actionName} != {this.currentActionName}");
                }
            }
            else
            {
                Tracer.Warning("Stop action editor control without active editor: " + actionName);
            }

            // Cleared before the finished event is raised, and the event uses the requested name
            // even if it differs from the tracked one.
            this.currentActionName = null;
            this.EvteFen.PluginManager.InvokeActionEditorFinishedEvent(actionName, cancel);
            return true;
        }

        /// <summary>
        /// Like the two methods below, fills a fresh ActionStateData with CreateDeepCopy(true) of
        /// the source, sets its name and group from the copy context, and writes it to the action
        /// holder.
        /// </summary>
        private void WriteMacroProfileAction(ApplicationProfileMacro profileMacro, ref CopyContext copyContext, ref ActionHolder actionHolder, ref CopyGroupState groupState)
        {
            var profileActionDataModel = new ActionStateData();
            profileActionDataModel.ProfileMacro = profileMacro.CreateDeepCopy(true);
            this.PopulateProfileActionCopy(profileActionDataModel, copyContext.Profile, profileMacro.GetActionName(), groupState.Name2);
            actionHolder.Value.WriteProfileAction(profileActionDataModel);
        }

        private void WriteApplicationAction(ApplicationAction profileAction, ref CopyContext copyContext, ref ActionHolder actionHolder, ref CopyGroupState groupState)
        {
            var profileActionDataModel = new ActionStateData();
            profileActionDataModel.ProfileAction1 = profileAction.CreateDeepCopy(true);
            this.PopulateProfileActionCopy(profileActionDataModel, copyContext.Profile, profileAction.Name, groupState.Name2);
            actionHolder.Value.WriteProfileAction(profileActionDataModel);
        }

        private void WriteApplicationProfileAction(ApplicationProfileAction profileAction, ref CopyContext copyContext, ref ActionHolder actionHolder, ref CopyGroupState groupState)
        {
            var profileActionDataModel = new ActionStateData();
            profileActionDataModel.ProfileAction2 = profileAction.CreateDeepCopy(true);
            this.PopulateProfileActionCopy(profileActionDataModel, copyContext.Profile, profileAction.Name, groupState.Name2);
            actionHolder.Value.WriteProfileAction(profileActionDataModel);
        }

        /// <summary>
        /// Returns the part of groupName below the group in model.Name3, or the last
        /// separator-delimited segment when groupName isn't under it; an empty Name3 always yields
        /// an empty string.
        /// </summary>
        private static String GetLastGroupSegment(String groupName, ref ActionResourceContext model)
        {
            if (String.IsNullOrEmpty(model.Name3))
            {
                return "";
            }

            var subgroupPrefix = model.Name3 + CommonStrings.SubgroupSeparator;
            var parts = groupName.Split(CommonStrings.SubgroupSeparator, StringSplitOptions.None);
            // Example with separator S: Name3 "A" and groupName "ASBSC" return "BSC", keeping
            // nested subgroups, while groupName "XSY" returns "Y".
            if (groupName.StartsWithExactly(subgroupPrefix))
            {
                if (!groupName.EqualsExactly(model.Name3))
                {
                    return groupName.Substring(subgroupPrefix.Length);
                }
            }

            return parts[parts.Length - 1];
        }

        /// <summary>
        /// Copies background color, image and every metadata value of actionString from the profile
        /// onto targetActionString in the application, skipping whichever are not set.
        /// </summary>
        private static void CollectActionResources(String actionString, String targetActionString, ref ActionResourceContext model)
        {
            if (model.Profile.TryGetActionColor(actionString, null, out var bgColor))
            {
                model.Application.AddColor(targetActionString, bgColor);
            }

            if (model.Profile.TryGetActionImage(actionString, (String)null, out var image))
            {
                model.Application.AddImage(targetActionString, image);
            }

            foreach (var metadataName in model.Profile.EnumerateActionMetadataNames(actionString))
            {
                if (model.Profile.TryGetActionMetadata(actionString, metadataName, out var value))
                {
                    model.Application.AddMetadata(targetActionString, metadataName, value);
                }
            }
        }

        /// <summary>
        /// Combines groupId with the source key when the target item's group name ends with
        /// groupId, and otherwise with the fallback text.
        /// </summary>
        private static String ResolveActionGroup(String groupId, ref ActionGroupSource source, ref ActionGroupTarget target, ref ActionGroupFallback fallback)
        {
            if (target.Item.GroupName.EndsWithExactly(groupId))
            {
                return ApplicationProfileActionGroup.Combine(source.Key, groupId);
            }

            return ApplicationProfileActionGroup.Combine(fallback.Text, groupId);
        }

        private void PasteProfileActionPlugins(List<String> actionList, ref HandlerProfileState model)
        {
            // Each string in the list is parsed as an ActionString and pasted into the same
            // profile, in list order.
            foreach (var _action in actionList)
            {
                this.PasteProfileActionPlugin(model.Profile, new ActionString(_action));
            }
        }

        /// <summary>
        /// Collects assets for each control's press action and, for encoders, the rotate action
        /// too; a null container adds nothing.
        /// </summary>
        private void CollectControlActions<T>(ControlContainer<T> control, ref ActionCollectionContext model) where T : ButtonControl
        {
            if (control == null)
            {
                return;
            }

            foreach (var controlModel in control.Controls)
            {
                this.CollectActionAssets<T>(controlModel.PressAction, ref model);
                if (controlModel is EncoderControl encoderControlModel)
                {
                    this.CollectActionAssets<T>(encoderControlModel.RotateAction, ref model);
                }
            }
        }

        /// <summary>
        /// Adds the image of one action to the handler and, when not seen before, its profile
        /// action or plugin action model.
        /// </summary>
        private void CollectActionAssets<T>(String actionString, ref ActionCollectionContext model) where T : ButtonControl
        {
            if (String.IsNullOrEmpty(actionString))
            {
                return;
            }

            var actionStr = new ActionString(actionString);
            // Adjustments used as commands are replaced by their parameter action, and the image
            // key uses that replacement.
            if (actionStr.IsAdjustmentAsCommand())
            {
                // Adjustment as command don't have extended icons
                actionStr = new ActionString(actionStr.ActionParameter);
                actionString = actionStr.ToString();
            }

            // An action that already has an image is skipped entirely, which also keeps its model
            // from being added twice.
            if (model.Handler.ActionImages.ContainsKey(actionString))
            {
                return;
            }

            var icon = this.GetProfileActionImageBase64(model.ActionIconOwner, model.State, actionString, model.ImageSize, model.BuilderFlags);
            // A null image is not stored, but the action's model is still collected.
            if (icon != null)
            {
                model.Handler.ActionImages[actionString] = icon;
            }

            // A profile action takes precedence; the plugin model is only created when the profile
            // has no action for this string.
            if (model.ActionIconOwner.TryGetProfileAction(actionStr, out var profileAction))
            {
                model.Handler.ProfileActions.Add(new ProfileActionModel(profileAction));
                return;
            }

            var pluginModel = ModelFactory.CreatePluginActionModel(this.EvteFen, actionStr);
            if (pluginModel != null)
            {
                model.Handler.PluginActions.Add(pluginModel);
            }
        }

        /// <summary>
        /// Stores the 60-pixel image of the encoder's action for the given action type, unless the
        /// action is empty, already present, or has no image.
        /// </summary>
        private static void CollectActionImages(DeviceControlActionType actionType, ref ProfileHolder imagesModel, ref ModeActionsHolder modeActions, ref ActionImageTarget deviceAction)
        {
            var action = deviceAction.Encoder.GetAction(actionType);
            if (String.IsNullOrEmpty(action))
            {
                return;
            }

            if (imagesModel.Profile.ActionImages60.ContainsKey(action))
            {
                return;
            }

            var stateString = modeActions.Actions2.GetActionImage(action, PluginImageSize.Width60, ActionImageBuilderFlags.None);
            if (String.IsNullOrEmpty(stateString))
            {
                return;
            }

            imagesModel.Profile.ActionImages60[action] = stateString;
        }

        private void AddPluginDynamicPages(String pluginName, String description, ref LayoutModeHolder model)
        {
            var plugin = this.EvteFen.PluginManager.GetPlugin(pluginName);
            if (plugin != null)
            {
                // A null description falls back to the name of the plugin's first mode, and only
                // pages visible for that description are added.
                description = description ?? plugin.Modes[0].Name;
                model.Mode.DynamicButtonPages.AddRange(plugin.DynamicButtonPages.GetVisiblePages(description));
                model.Mode.DynamicEncoderPages.AddRange(plugin.DynamicEncoderPages.GetVisiblePages(description));
            }
        }

        /// <summary>
        /// Delegates to ModelFactory with this handler's EvteFen instance.
        /// </summary>
        private ProfileActionModel CreateActionModel(ApplicationAction action)
        {
            return ModelFactory.CreateProfileActionModel(this.EvteFen, action);
        }

        /// <summary>
        /// Sends language, plugin name and application name to the window as a CurrentLanguage
        /// event.
        /// </summary>
        private void SendCurrentLanguage(String language, String pluginName, String appName)
        {
            var cl = new CurrentLanguage
            {
                Language = language,
                PluginName = pluginName,
                ApplicationName = appName
            };

            this.SendEvent("CurrentLanguage", cl);
        }

        private static ActionModel CreateActionViewModel(PluginAction action, PluginActionParameter parameter, ref ActionModelContext model)
        {
            ActionModel actionModel;
            // Multi-state is checked before IsCommand, so an action that is both gets a
            // MultiStateActionModel; all three kinds use the plugin name from the context.
            if (action.IsMultiStateAction())
            {
                actionModel = new MultiStateActionModel(model.Plugin.Name, action, parameter);
            }
            else if (action.IsCommand)
            {
                actionModel = new CommandActionModel(model.Plugin.Name, action, parameter);
            }
            else
            {
                actionModel = new PluginActionModel(model.Plugin.Name, action, parameter);
            }

            return actionModel;
        }
    }
}
