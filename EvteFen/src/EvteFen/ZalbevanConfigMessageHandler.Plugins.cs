/*
 * Routes Zalbevan Config requests about plugins to EvteFen's plugin manager and application
 * profiles. These cover the check for applications that must close, per-plugin colour palettes,
 * the profile action editor, and creating, editing, moving and copying profile actions. Each
 * handler reads its inputs from the request and calls PluginManager or the profile returned by
 * GetApplicationProfile. Whatever that call returns becomes the reply, and the On... handlers
 * forward plugin-manager events back as named events. The action editor handlers share the
 * activeActionName field: Started sets it, while Finished and OnConfigurationWindowStopped clear
 * it. Copying runs through a ProfileWriter, which must be created before any action is written and
 * closed afterwards.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;

    /// <summary>
    /// Handles messages between Zalbevan Config and EvteFen
    /// </summary>
    public partial class ZalbevanConfigMessageHandler : EvteFenMessageHandler
    {
        #region Message Handlers

        private object StartPluginApplicationsCheck(ZalbevanMessageRequest request)
        {
            // A non-empty warning selects the string overload of Start, and the package id data is
            // then never read; only a missing or empty warning falls through to the package id
            // list.
            var warning = request.GetParameterString("warning");
            if (!string.IsNullOrEmpty(warning))
            {
                return this.EvteFen.PluginManager.PluginInstaller.ApplicationsToClose.Start(request.ClientId, warning);
            }
            var packageIds = request.GetDataAsPackageIdArray();
            return this.EvteFen.PluginManager.PluginInstaller.ApplicationsToClose.Start(request.ClientId, packageIds);
        }

        private object CancelPluginApplicationsCheck(ZalbevanMessageRequest request)
        {
            // Cancel is keyed by the requesting client's id, so each client can only stop the
            // check it started itself; the reply is always true.
            this.EvteFen.PluginManager.PluginInstaller.ApplicationsToClose.Cancel(request.ClientId);
            return true;
        }

        /// <summary>
        /// Unlike the action editor senders below, this event is addressed to the client id carried
        /// in the event args, which is the client that started the check.
        /// </summary>
        private void OnPluginApplicationsToCloseListChanged(object _, PluginApplicationsToCloseEventArgs e)
            => this.SendEvent(e.ClientId, nameof(PluginManager.PluginApplicationsToCloseListChanged), e);

        // Begin of Custom color palettes
        private object GetPluginColors(ZalbevanMessageRequest request)
        {
            var pluginName = request.GetPluginName();
            return this.EvteFen.PluginManager.GetPluginColors(pluginName);
        }

        private object SetPluginColors(ZalbevanMessageRequest request)
        {
            // The name is read first, so a request without a plugin name fails before any of the
            // three required colour parameters is checked.
            var pluginName = request.GetPluginName();
            var rtnColor1 = request.GetRequiredParameterUInt32("rtnColor1");
            var rtnColor2 = request.GetRequiredParameterUInt32("rtnColor2");
            var rtnColor3 = request.GetRequiredParameterUInt32("rtnColor3");
            // When the plugin manager refuses the change, the reply is null and neither the redraw
            // nor the read-back happens.
            if (!this.EvteFen.PluginManager.SetPluginColors(pluginName, rtnColor1, rtnColor2, rtnColor3))
            {
                return null;
            }
            // The redraw is only scheduled here; the colours returned on the next line are read
            // back from the plugin manager, not from the request values.
            RedrawPluginColors(pluginName);
            return this.EvteFen.PluginManager.GetPluginColors(pluginName);
        }

        private object ResetPluginColors(ZalbevanMessageRequest request)
        {
            var pluginName = request.GetPluginName();
            // A failed reset behaves like a failed set: null reply and no redraw.
            if (!this.EvteFen.PluginManager.ResetPluginColors(pluginName))
            {
                return null;
            }
            RedrawPluginColors(pluginName);
            return this.EvteFen.PluginManager.GetPluginColors(pluginName);
        }

        private void RedrawPluginColors(string pluginName) =>
            Helpers.StartNewTask(() =>
            {
                // The plugin is looked up inside the task by name, so a plugin that is not loaded
                // at that moment leaves plugin null and the redraw is quietly skipped.
                this.EvteFen.PluginManager.ResourceManager.GetPlugin(pluginName, out var plugin);

                if (plugin == null)
                {
                    return;
                }

                plugin.RedrawPluginColors();
            }, TaskCreationOptions.LongRunning);
        // End of Custom color palettes

        // Profile Action Editor

        private object ReportProfileActionEditorStarted(ZalbevanMessageRequest request)
        {
            // If an editor is still recorded as active, it is closed first with
            // actionParameterChanged set to true. Example: with activeActionName "A", a Started
            // request for "B" fires Finished("A", true), then records "B" and fires Started("B").
            var newActionName = request.GetActionName();
            if (!String.IsNullOrEmpty(this.activeActionName))
            {
                Tracer.Warning($"The action editor for the action `{this.activeActionName}` may still running. Started the action editor for the new action.");
                this.EvteFen.PluginManager.InvokeActionEditorFinishedEvent(this.activeActionName, true);
            }
            this.activeActionName = newActionName;
            // The return value of the started event is passed straight back as the reply.
            return this.EvteFen.PluginManager.InvokeActionEditorStartedEvent(newActionName);
        }

        private object ReportProfileActionEditorFinished(ZalbevanMessageRequest request)
        {
            var actionName = request.GetActionName();
            // The flag defaults to false when the request omits it.
            var actionParameterChanged = request.GetParameterBoolean("actionParameterChanged", false);
            // Both mismatch cases only log a warning: a Finished with no recorded Started, and a
            // Finished for a name other than the recorded one. Neither stops the finished event
            // from firing for the name in the request.
            if (String.IsNullOrEmpty(this.activeActionName))
            {
                Tracer.Warning($"Did not start the action editor for the action `{actionName}` before the handler.");
            }
            else if (!this.activeActionName.EqualsNoCase(actionName))
            {
                Tracer.Warning($"Finished the action editor for the action `{actionName}`. The action editor for the action `{this.activeActionName}` may still running.");
            }
            // The field is cleared even on a mismatch, so a still-open editor for the old name
            // gets no later Finished from this handler.
            this.activeActionName = null;
            this.EvteFen.PluginManager.InvokeActionEditorFinishedEvent(actionName, actionParameterChanged);
            return true;
        }

        private void OnConfigurationWindowStopped(object _, EventArgs __)
        {
            // Clearing here means a Started that arrives after the window stops does not close an
            // editor that belonged to the stopped window.
            this.activeActionName = null;
        }

        private object ReportProfileActionControlValueChanged(ZalbevanMessageRequest request)
        {
            var actionName = request.GetActionName();
            // These three handlers forward the current control states of the editor along with the
            // action name. The two control-level handlers also pass the name of the control the
            // request concerns.
            var controlStates = request.GetDataAsActionEditorControlStates();
            var controlName = request.GetControlName();
            return this.EvteFen.PluginManager.InvokeActionEditorControlValueChangedEvent(actionName, controlStates, controlName);
        }

        private object GetProfileActionListboxItems(ZalbevanMessageRequest request)
        {
            var actionName = request.GetActionName();
            var controlStates = request.GetDataAsActionEditorControlStates();
            var controlName = request.GetControlName();
            return this.EvteFen.PluginManager.InvokeActionEditorListboxItemsRequestedEvent(actionName, controlStates, controlName);
        }

        private object GetProfileActionControlsState(ZalbevanMessageRequest request)
        {
            var actionName = request.GetActionName();
            var controlStates = request.GetDataAsActionEditorControlStates();
            return this.EvteFen.PluginManager.InvokeActionEditorControlsStateRequestedEvent(actionName, controlStates);
        }

        private object GetProfileActionControlPropertyValue(ZalbevanMessageRequest request)
        {
            var actionName = request.GetActionName();
            var controlName = request.GetControlName();
            // The property getter and setter identify the target by control name plus control
            // value, not by control states.
            var controlValue = request.GetControlValue();
            var propertyName = request.GetPropertyName();
            return this.EvteFen.PluginManager.GetActionEditorControlPropertyValue(actionName, controlName, controlValue, propertyName);
        }

        private object GetFontNames(ZalbevanMessageRequest request)
        {
            // The request is not read; the reply wraps the bitmap font names.
            return new ResponseWrapper<IEnumerable<string>>(Zalbevan.BitmapFonts.GetFontNames());
        }

        private object SetProfileActionControlPropertyValue(ZalbevanMessageRequest request)
        {
            var actionName = request.GetActionName();
            var controlName = request.GetControlName();
            var controlValue = request.GetControlValue();
            var propertyName = request.GetPropertyName();
            var propertyValue = request.GetPropertyValue();
            return this.EvteFen.PluginManager.SetActionEditorControlPropertyValue(actionName, controlName, controlValue, propertyName, propertyValue);
        }

        // Event sender for Profile Action Editor listbox item changed
        private void OnActionEditorListboxItemsChanged(object _, PluginActionEditorListboxItemsChangedEventArgs e)
            => this.SendEvent("actionEditorListboxItemsChanged", e);

        // Event sender for Profile Action Editor controls invalidated
        private void OnActionEditorControlsInvalidated(object _, PluginActionEditorControlsInvalidatedEventArgs e)
            => this.SendEvent("actionEditorControlsInvalidated", e);

        // Event sender for Profile Action Editor control value changed
        private void OnActionEditorControlValueChanged(object _, PluginActionEditorControlValueChangedEventArgs e)
            => this.SendEvent("actionEditorControlValueChanged", e);

        // Event sender for Profile Action Editor control property value changed
        private void OnActionEditorControlPropertyValueChanged(object _, PluginActionEditorControlPropertyValueChangedEventArgs e)
            => this.SendEvent("actionEditorControlPropertyValueChanged", e);

        // Profile Actions

        private object GetProfileActions(ZalbevanMessageRequest request)
        {
            var profile = this.GetApplicationProfile(request);
            var superGroupName = request.GetSuperGroupName();
            // The reply is a ModelFactories object built for the profile and the required super
            // group name, not a list of actions.
            return new ModelFactories(this.EvteFen, profile, superGroupName);
        }

        private object CreateProfileAction(ZalbevanMessageRequest request)
        {
            var profile = this.GetApplicationProfile(request);
            var templateActionName = request.GetTemplateActionName();
            var displayName = request.GetDisplayName();
            var description = request.GetDescription();
            var groupName = request.GetGroupName();
            // The super group is optional here, while GetProfileActions requires one.
            var superGroupName = request.GetOptionalSuperGroupName();
            var parameters = request.GetDataAsActionParameters();
            var pluginAction = this.EvteFen.PluginManager.GetPluginAction(templateActionName);
            // The template must resolve to a plugin action that is a profile action and whose
            // ProfileActionType matches ActionEditorProfileActionType; otherwise the request is
            // rejected with Error08.
            if ((pluginAction == null) || !pluginAction.IsProfileAction
                || !(pluginAction.ProfileActionType).EqualsNoCase(PluginAction.ActionEditorProfileActionType))
            {
                throw new ZalbevanException("The plugin action is invalid or not supported", ZalbevanErrorCodes.Error08_InvalidMessage);
            }
            var actions = profile.CreateProfileAction(pluginAction, templateActionName, displayName, description, groupName, superGroupName, parameters);
            return this.CreateProfileActionModels(actions);
        }

        private object DeleteProfileAction(ZalbevanMessageRequest request)
        {
            var profile = this.GetApplicationProfile(request);
            var actionName = request.GetActionName();
            // The result of the profile's delete is the reply as it is.
            return profile.DeleteProfileAction(actionName);
        }

        private object ModifyProfileAction(ZalbevanMessageRequest request)
        {
            var profile = this.GetApplicationProfile(request);
            var actionName = request.GetActionName();
            // Display name and description come from plain string parameters, so either may be
            // absent.
            var newDisplayName = request.GetParameterString("displayName");
            var newDescription = request.GetParameterString("description");
            var newGroupName = request.GetOptionalGroupName();
            // An absent index arrives as -1, and absent data gives null parameters. Both values,
            // like the other absent fields, are passed to ModifyProfileAction as is.
            var newIndex = request.GetParameterInt32("index", -1);
            var newParameters = (request.Data != null) ? request.GetDataAsActionParameters() : null;
            var actions = profile.ModifyProfileAction(actionName, newDisplayName, newDescription, newGroupName, newIndex, newParameters);
            return this.CreateProfileActionModels(actions);
        }

        private object MoveProfileAction(ZalbevanMessageRequest request)
        {
            var profile = this.GetApplicationProfile(request);
            var actionName = request.GetActionName();
            var groupName = request.GetGroupName();
            // Only the group changes on a move; superGroupName is passed explicitly as null.
            var actions = profile.MoveProfileAction(actionName, groupName, superGroupName: null);
            return this.CreateProfileActionModels(actions);
        }

        private IEnumerable<ProfileActionModel> CreateProfileActionModels(IEnumerable<ApplicationProfileAction> actions)
        {
            // A null result from the profile passes through as a null reply.
            if (actions == null)
            {
                return null;
            }
            // Select is lazy, so each ProfileActionModel is built only when the reply is
            // enumerated.
            return actions.Select(p => new ProfileActionModel(p));
        }

        private object CopyProfileActions(ZalbevanMessageRequest request)
        {
            var profile = this.GetApplicationProfile(request);
            var operation = request.GetCopyPasteOperation();
            var actionNames = request.GetDataAsStringArray();
            // A null or empty name list is rejected with Error103 before the writer is created.
            if ((actionNames == null) || (actionNames.Length == 0))
            {
                throw new ZalbevanException("Missing parameters in the request (actionNames)", ZalbevanErrorCodes.Error103_MissingParameters);
            }
            // Passing null super group and group makes the overload take its action-names branch.
            return this.CopyProfileActions(profile, null, null, actionNames, operation);
        }

        private object CopyProfileActionGroup(ZalbevanMessageRequest request)
        {
            var profile = this.GetApplicationProfile(request);
            var superGroupName = request.GetSuperGroupName();
            var groupName = request.GetGroupName();
            var operation = request.GetCopyPasteOperation();
            // The super group must be non-empty, but the group only needs to be non-null, so an
            // empty group name is accepted.
            if (!String.IsNullOrEmpty(superGroupName) && (groupName != null))
            {
                return this.CopyProfileActions(profile, superGroupName, groupName, null, operation);
            }
            throw new ZalbevanException("Missing parameters in the request (superGroupName and/or groupName)", ZalbevanErrorCodes.Error103_MissingParameters);
        }

        private bool CopyProfileActions(ApplicationProfile profile, string superGroupName, string groupName, string[] actionNames, ProfileActionCopyPasteOperation operation)
        {
            // The using declaration disposes the writer on every path, including the early false
            // returns.
            using var creator = new ProfileWriter();
            // If Create fails, nothing is written and the result is false.
            if (!creator.Create(operation, groupName, new ApplicationProfileInfo(profile)))
            {
                return false;
            }
            // Copied actions are written with this group name: empty for an action-name copy, or
            // the source group name for a group copy.
            var copiedGroupName = string.Empty;
            // A group copy needs both names set and no action list. The five collections are
            // scanned in a fixed order: macro commands, macro adjustments, profile commands,
            // profile adjustments, then profile actions. Only actions inside the given super group
            // and group are written, each through the writer method for its kind.
            if ((actionNames == null) && (superGroupName != null) && (groupName != null))
            {
                // Copy action group:
                copiedGroupName = groupName;
                foreach (var action in profile.MacroCommands)
                {
                    if (ApplicationProfileActionGroup.IsInSuperGroupAndGroup(action, superGroupName, groupName))
                    {
                        this.WriteProfileMacroAction(action, profile, creator, copiedGroupName);
                    }
                }
                foreach (var action in profile.MacroAdjustments)
                {
                    if (ApplicationProfileActionGroup.IsInSuperGroupAndGroup(action, superGroupName, groupName))
                    {
                        this.WriteProfileMacroAction(action, profile, creator, copiedGroupName);
                    }
                }
                foreach (var action in profile.ProfileCommands)
                {
                    if (ApplicationProfileActionGroup.IsInSuperGroupAndGroup(action, superGroupName, groupName))
                    {
                        this.WriteProfileAction(action, profile, creator, copiedGroupName);
                    }
                }
                foreach (var action in profile.ProfileAdjustments)
                {
                    if (ApplicationProfileActionGroup.IsInSuperGroupAndGroup(action, superGroupName, groupName))
                    {
                        this.WriteProfileAction(action, profile, creator, copiedGroupName);
                    }
                }
                foreach (var action in profile.ProfileActions)
                {
                    if (ApplicationProfileActionGroup.IsInSuperGroupAndGroup(action, superGroupName, groupName))
                    {
                        this.WriteProfileActionEntry(action, profile, creator, copiedGroupName);
                    }
                }
            }
            else if ((actionNames != null) && (actionNames.Length > 0) && (superGroupName == null) && (groupName == null))
            {
                // Copy actions:
                for (var i = 0; i < actionNames.Length; i++)
                {
                    var actionName = actionNames[i];
                    var actionString = new ActionString(actionName);
                    // Macro actions are looked up by the action string's parameter rather than the
                    // full name. Any other name is tried first as a profile command or adjustment,
                    // then as a profile action entry. A name that none of these finds is logged
                    // and skipped, and the remaining names are still copied.
                    if (ServiceStrings.IsMacroAction(actionString))
                    {
                        if (profile.TryGetMacroAction(actionString.ActionParameter, out var action))
                        {
                            this.WriteProfileMacroAction(action, profile, creator, copiedGroupName);
                        }
                    }
                    else if (profile.TryGetProfileCommandOrAdjustment(actionName, out var action1))
                    {
                        this.WriteProfileAction(action1, profile, creator, copiedGroupName);
                    }
                    else if (profile.TryGetProfileAction(actionName, out var action2))
                    {
                        this.WriteProfileActionEntry(action2, profile, creator, copiedGroupName);
                    }
                    else
                    {
                        Tracer.Warning($"The profile action `{actionName}` could not be copied because it does not exist");
                    }
                }
            }
            else
            {
                Tracer.Error($"Cannot copy because of the missing action name(s)");
                return false;
            }
            // The result reports whether the writer closed successfully, even if some names were
            // skipped.
            return creator.Close();
        }

        private void PopulateProfileActionCopy(ActionStateData macro, ApplicationProfile profile, string actionName, string copiedGroupName)
        {
            // Clear supported modes: (All of them, to make pasting/importing profile action possible using Zalbevan Config Profile Editor)
            if (macro.ProfileMacro != null)
            {
                // Clearing supported modes removes any mode restriction from the copy, so the
                // pasted action can be used in every mode.
                macro.ProfileMacro.SupportedModes = null;
            }
            // Update group name:
            if (macro.ProfileMacro != null)
            {
                // The group name is set on only one part, in order of precedence: the macro, then
                // ProfileAction1, then ProfileAction2.
                macro.ProfileMacro.GroupName = this.ExtractSubgroupName(macro.ProfileMacro.GroupName, profile, copiedGroupName);
            }
            else if (macro.ProfileAction1 != null)
            {
                macro.ProfileAction1.GroupName = this.ExtractSubgroupName(macro.ProfileAction1.GroupName, profile, copiedGroupName);
            }
            else if (macro.ProfileAction2 != null)
            {
                macro.ProfileAction2.GroupName = this.ExtractSubgroupName(macro.ProfileAction2.GroupName, profile, copiedGroupName);
            }
            // Update super group name:
            if (macro.ProfileMacro != null)
            {
                // Macro (Macro Actions are typically only default actions in `Active:Macro`):
                if (String.IsNullOrEmpty(macro.ProfileMacro.SuperGroupName))
                {
                    macro.ProfileMacro.SuperGroupName = GenericActions.MacroSuperGroupName;
                }
            }
            else if (macro.ProfileAction1 != null)
            {
                // The MIDI note prefix takes precedence and replaces any super group already set.
                if (macro.ProfileAction1.Name.StartsWithNoCase("__MIDI__(SendMidiNote)"))
                {
                    macro.ProfileAction1.SuperGroupName = GenericActions.MidiSuperGroupName;
                }
                else if (macro.ProfileAction1.SuperGroupName == null)
                {
                    var action = new ActionString(macro.ProfileAction1.Name);
                    if (action.IsValid)
                    {
                        macro.ProfileAction1.SuperGroupName = (ServiceStrings.IsGenericPlugin(action) || ServiceStrings.IsDefaultPlugin(action)) ? GenericActions.DesktopSuperGroupName : action.PluginName.ToLower();
                    }
                }
            }
            // Properties are copied first for the action itself with an empty state name. They are
            // then copied once per state, using the action name combined with that state's name.
            this.CopyActionProperties(actionName, "", profile, macro, copiedGroupName);
            // State icons:
            switch (macro.ProfileMacro)
            {
                case ApplicationProfileMacroMultiCommand multiCommand:
                    foreach (var state in multiCommand.States)
                    {
                        this.CopyActionProperties(ActionString.SetStateName(actionName, state.Name), state.Name, profile, macro, copiedGroupName);
                    }
                    break;
            }
            // State-by-state copying applies to ProfileAction2 only when it is an
            // ApplicationProfileCommand with a non-null States list.
            if ((macro.ProfileAction2 is ApplicationProfileCommand command) && (command.States != null))
            {
                foreach (var state in command.States)
                {
                    this.CopyActionProperties(ActionString.SetStateName(actionName, state.Name), state.Name, profile, macro, copiedGroupName);
                }
            }
        }

        private object CanPasteProfileActions(ZalbevanMessageRequest request)
        {
            var superGroupName = request.GetSuperGroupName();
            using var clipboard = new ProfileReader();
            // When the reader cannot open, the reply is false without reading anything.
            if (!clipboard.Open())
            {
                return false;
            }
            if (clipboard.TryReadProfileAction(out var action))
            {
                // The reply is true only if the entry read contains at least one of the macro,
                // ProfileAction1 or ProfileAction2 parts.
                return ((action.ProfileAction1 != null) || (action.ProfileAction2 != null) || (action.ProfileMacro != null));
            }
            return false;
        }
        #endregion
    }
}
