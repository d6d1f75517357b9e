/*
 * Handles configuration-window requests that create, change, move, delete, copy and test-paste
 * actions in an application profile. Most handlers follow the same path: resolve the profile from
 * the request, read named parameters and the data body, hand the work to the matching
 * ApplicationProfile method, and wrap any returned actions as ProfileActionModel objects. Copying
 * goes through the private CopyProfileActions overload, which opens a JsonProfileWriter, writes
 * each matching macro, command, adjustment or profile action through the per-kind copy helpers,
 * and returns the writer's Close result. CanPasteProfileActions reads back one copied item through
 * a JsonProfileReader, and PopulateProfileActionCopy adjusts such an item's group, super group and
 * metadata.
 */
using System.Collections.Generic;
using System.Linq;

namespace EvteFen
{
    public partial class ConfigurationWindowMessageHandler : EvteFenMessageHandler
    {
        /// <summary>
        /// Reads every request field first, with the data body parsed directly as action
        /// parameters, then looks up the template action by name; the profile creates the action or
        /// actions only after the template passes the check below.
        /// </summary>
        private object CreateProfileAction(ZalbevanMessageRequest request)
        {
            var profile = GetApplicationProfile(request);
            var templateActionName = request.GetTemplateActionName();
            var displayName = request.GetDisplayName();
            var description = request.GetDescription();
            var groupName = request.GetGroupName();
            var superGroupName = request.GetOptionalSuperGroupName();
            var actionParameters = request.GetDataAsActionParameters();
            var templateAction = EvteFen.PluginManager.GetPluginAction(templateActionName);

            // the templateAction must exist and be a profile action
            if (templateAction == null || templateAction.IsProfileAction == false ||
                templateAction.ProfileActionType.EqualsNoCase(PluginAction.ActionEditorProfileActionType) == false)
            {
                // A missing template and a template of the wrong kind both end here with
                // UnknownCommand, so the caller cannot tell the two cases apart from the error
                // code.
                throw new ZalbevanException("Template action does not exist or is not a profile action.", ZalbevanErrorCodes.UnknownCommand);
            }

            var actions = profile.CreateProfileAction(templateAction, templateActionName, displayName, description, groupName, superGroupName, actionParameters);
            return this.CreateProfileActionModels(actions);
        }

        /// <summary>
        /// Unlike CreateProfileAction, the data body is an ActionInfoModel that carries the
        /// parameters together with an optional icon, and the icon is applied in a second step once
        /// the actions exist.
        /// </summary>
        private object CreateProfileAction2(ZalbevanMessageRequest request)
        {
            var profile = GetApplicationProfile(request);
            var templateActionName = request.GetTemplateActionName();
            var displayName = request.GetDisplayName();
            var description = request.GetDescription();
            var groupName = request.GetGroupName();
            var superGroupName = request.GetOptionalSuperGroupName();

            var createProfileActionRequest = request.GetDataAsObject<ActionInfoModel>();
            // The null-conditional plus the throw expression give the same InvalidArgument error
            // whether the whole body is missing or only its ActionParameters, and this happens
            // before the template lookup.
            var actionParameters = createProfileActionRequest?.ActionParameters ?? throw new ZalbevanException("Invalid argument.", ZalbevanErrorCodes.InvalidArgument);
            var actionEditorActionParameters = actionParameters.GetActionParameters();
            var templateAction = EvteFen.PluginManager.GetPluginAction(templateActionName);

            // the templateAction must exist and be a profile action
            if (templateAction == null || templateAction.IsProfileAction == false ||
                templateAction.ProfileActionType.EqualsNoCase(PluginAction.ActionEditorProfileActionType) == false)
            {
                throw new ZalbevanException("Template action does not exist or is not a profile action.", ZalbevanErrorCodes.UnknownCommand);
            }

            // The icon can only be set after this call, because SetActionIcon finds the action by
            // the name that creation produced.
            var actions = profile.CreateProfileAction(templateAction, templateActionName, displayName, description, groupName, superGroupName, actionEditorActionParameters);

            // Apply custom icon to action after creation
            if (createProfileActionRequest.ActionIcon != null)
            {
                // Each returned action gets the same icon, so a template that creates several
                // actions ends up with one shared icon across all of them.
                foreach (var action in actions)
                {
                    profile.SetActionIcon(action.Name, createProfileActionRequest.ActionIcon);
                }
            }
            return this.CreateProfileActionModels(actions);
        }

        /// <summary>
        /// Same flow as CreateProfileAction2, but the body holds a set of icons keyed by state
        /// name, and each icon is set on the state-specific name of every created action.
        /// </summary>
        private object CreateProfileMultiAction2(ZalbevanMessageRequest request)
        {
            var profile = GetApplicationProfile(request);
            var templateActionName = request.GetTemplateActionName();
            var displayName = request.GetDisplayName();
            var description = request.GetDescription();
            var groupName = request.GetGroupName();
            var superGroupName = request.GetOptionalSuperGroupName();

            var createProfileMultiActionRequest = request.GetDataAsObject<CreateProfileMultiActionRequest>();
            var actionParameters = createProfileMultiActionRequest?.ActionParameters ?? throw new ZalbevanException("Invalid argument.", ZalbevanErrorCodes.InvalidArgument);
            var actionEditorActionParameters = actionParameters.GetActionParameters();
            var templateAction = EvteFen.PluginManager.GetPluginAction(templateActionName);

            // the templateAction must exist and be a profile action
            if (templateAction == null || templateAction.IsProfileAction == false ||
                templateAction.ProfileActionType.EqualsNoCase(PluginAction.ActionEditorProfileActionType) == false)
            {
                throw new ZalbevanException("Template action does not exist or is not a profile action.", ZalbevanErrorCodes.UnknownCommand);
            }

            var actions = profile.CreateProfileAction(templateAction, templateActionName, displayName, description, groupName, superGroupName, actionEditorActionParameters);

            // Apply custom icon to action after creation
            if (createProfileMultiActionRequest.ActionIcons?.Count > 0)
            {
                foreach (var action in actions)
                {
                    // The created action's name is parsed once and reused for each state key in
                    // the inner loop.
                    var actionString = new ActionString(action.Name);

                    foreach (var kv in createProfileMultiActionRequest.ActionIcons)
                    {
                        // Entries with no state name or no icon are skipped without error, while
                        // the remaining entries are still applied.
                        if ((kv.Value == null) || string.IsNullOrEmpty(kv.Key))
                        {
                            continue;
                        }

                        // For example, two entries keyed "On" and "Off" give two names that share
                        // this action's name and differ only in the state part, and each gets its
                        // own icon.
                        var actionName = actionString.WithStateName(kv.Key).ToString();
                        SetProfileActionIcon(profile, actionName, kv.Value);
                    }
                }
            }
            return this.CreateProfileActionModels(actions);
        }

        /// <summary>
        /// Returns the profile's result unchanged, without wrapping it in action models.
        /// </summary>
        private object DeleteProfileAction(ZalbevanMessageRequest request)
        {
            var profile = GetApplicationProfile(request);
            var actionName = request.GetActionName();
            return profile.DeleteProfileAction(actionName);
        }

        /// <summary>
        /// Modify profile action is called when the action string is modified or the optional group name is changed
        /// </summary>
        private object ModifyProfileAction(ZalbevanMessageRequest request)
        {
            var profile = GetApplicationProfile(request);
            var actionName = request.GetActionName();
            var parameterName = request.GetParameterString("parameterName");
            var parameterValue = request.GetParameterString("parameterValue");
            var optionalGroupName = request.GetOptionalGroupName();
            // -1 is passed on when the request has no index parameter.
            var index = request.GetParameterInt32("index", -1);
            // Parameters are parsed only when a body is present, so a request that changes just
            // the action string or the group sends null parameters instead of failing to parse.
            var actionParameters = request.Data == null ? null : request.GetDataAsActionParameters();

            var actions = profile.ModifyProfileAction(actionName, parameterName, parameterValue, optionalGroupName, index, actionParameters);
            return this.CreateProfileActionModels(actions);
        }

        /// <summary>
        /// Move the action to the specified group name (can be null for non-grouped). There is no index to move to a specific position in a group right now.
        /// </summary>
        private object MoveProfileAction(ZalbevanMessageRequest request)
        {
            var profile = GetApplicationProfile(request);
            var actionName = request.GetActionName();
            var groupName = request.GetGroupName();
            var actions = profile.MoveProfileAction(actionName, groupName, null);
            return this.CreateProfileActionModels(actions);
        }

        /// <summary>
        /// A null sequence gives null rather than an empty sequence, and because Select is deferred
        /// the models are built only when the result is enumerated.
        /// </summary>
        private IEnumerable<ProfileActionModel> CreateProfileActionModels(IEnumerable<ApplicationProfileAction> actions)
        {
            return actions?.Select(x => new ProfileActionModel(x));
        }

        /// <summary>
        /// Copies the actions the user selected, given by name in the data body.
        /// </summary>
        private object CopyProfileActions(ZalbevanMessageRequest request)
        {
            var profile = this.GetApplicationProfile(request);
            var copyPasteOperation = request.GetCopyPasteOperation();

            // Copy and paste multiple profile actions (the selected actions)
            var actionNames = request.GetDataAsStringArray();
            if (actionNames == null || actionNames.Length == 0)
            {
                throw new ZalbevanException("No actions specified.", ZalbevanErrorCodes.InvalidArgument);
            }

            // Null super group and group names steer the helper into its selected-actions branch.
            return this.CopyProfileActions(profile, null, null, actionNames, copyPasteOperation);
        }

        private object CopyProfileActionGroup(ZalbevanMessageRequest request)
        {
            var profile = this.GetApplicationProfile(request);

            var superGroupName = request.GetSuperGroupName();
            var groupName = request.GetGroupName();
            var copyPasteOperation = request.GetCopyPasteOperation();

            // The super group must be non-empty, but the group only has to be non-null, so an
            // empty group name is accepted; a null group is reported with the same super-group
            // message.
            if (string.IsNullOrEmpty(superGroupName) || groupName == null)
            {
                throw new ZalbevanException("No super group specified.", ZalbevanErrorCodes.InvalidArgument);
            }

            // Null action names steer the helper into its whole-group branch.
            return this.CopyProfileActions(profile, superGroupName, groupName, null, copyPasteOperation);
        }

        /// <summary>
        /// The branch depends on which arguments are set: group copy needs null names and both
        /// group strings, selection copy needs a non-empty name array and both group strings null.
        /// Any other mix logs an error and returns false. The using block disposes the writer on
        /// every return path.
        /// </summary>
        private bool CopyProfileActions(ApplicationProfile profile, string superGroupName, string groupName, string[] actionNames, ProfileActionCopyPasteOperation copyPasteOperation)
        {
            using (var writer = new JsonProfileWriter())
            {
                if (!writer.Create(copyPasteOperation, groupName, new ApplicationProfileInfo(profile)))
                {
                    return false;
                }

                // Passed by reference to every copy helper, so each helper sees the value left by
                // the helpers before it; it starts as the group name in the group branch and as
                // empty otherwise.
                var copyWasDone = "";

                // Copy all actions from the group (super group/group)
                if (actionNames == null && superGroupName != null && groupName != null)
                {
                    copyWasDone = groupName;

                    // Matching items go to the writer in a fixed kind order: macro commands, macro
                    // adjustments, profile commands, profile adjustments, then profile actions.
                    foreach (var command in profile.MacroCommands)
                    {
                        if (ApplicationProfileActionGroup.IsInSuperGroupAndGroup(command, superGroupName, groupName))
                        {
                            CopyProfileMacro(command, profile, writer, ref copyWasDone);
                        }
                    }

                    foreach (var adjustment in profile.MacroAdjustments)
                    {
                        if (ApplicationProfileActionGroup.IsInSuperGroupAndGroup(adjustment, superGroupName, groupName))
                        {
                            CopyProfileMacro(adjustment, profile, writer, ref copyWasDone);
                        }
                    }

                    foreach (var action in profile.ProfileCommands)
                    {
                        if (ApplicationProfileActionGroup.IsInSuperGroupAndGroup(action, superGroupName, groupName))
                        {
                            CopyApplicationAction(action, profile, writer, ref copyWasDone);
                        }
                    }

                    foreach (var action in profile.ProfileAdjustments)
                    {
                        if (ApplicationProfileActionGroup.IsInSuperGroupAndGroup(action, superGroupName, groupName))
                        {
                            CopyApplicationAction(action, profile, writer, ref copyWasDone);
                        }
                    }

                    foreach (var action in profile.ProfileActions)
                    {
                        if (ApplicationProfileActionGroup.IsInSuperGroupAndGroup(action, superGroupName, groupName))
                        {
                            CopyApplicationProfileAction(action, profile, writer, ref copyWasDone);
                        }
                    }
                }
                else if (actionNames?.Length > 0 && superGroupName == null && groupName == null)
                {
                    // Copy the selected actions
                    foreach (var actionName in actionNames)
                    {
                        var actionString = new ActionString(actionName);
                        // Macros are recognised from the parsed name and looked up by its
                        // ActionParameter part, while the other kinds are looked up by the full
                        // name. A macro name that is not found is skipped without a warning.
                        if (ServiceStrings.IsMacroAction(actionString))
                        {
                            if (profile.TryGetMacroAction(actionString.ActionParameter, out var macro))
                            {
                                CopyProfileMacro(macro, profile, writer, ref copyWasDone);
                            }
                        }
                        else if (profile.TryGetProfileCommandOrAdjustment(actionName, out var profileCommand))
                        {
                            CopyApplicationAction(profileCommand, profile, writer, ref copyWasDone);
                        }
                        else if (profile.TryGetProfileAction(actionName, out var profileAction))
                        {
                            CopyApplicationProfileAction(profileAction, profile, writer, ref copyWasDone);
                        }
                        else
                        {
                            // An unknown name is only logged, and copying carries on with the
                            // remaining names.
                            Tracer.Warning("Copy action not found: " + actionName + " (not macro, command, adjustment or profile action).");
                        }
                    }
                }
                else
                {
                    Tracer.Error("Invalid copy action, no actions specified.");
                    return false;
                }
                return writer.Close();
            }
        }

        /// <summary>
        /// Prepares a copied action item for pasting under a new base name and super group. It
        /// clears macro modes, regroups the payload, fills in a missing super group, and copies
        /// metadata for the base name and for each state.
        /// </summary>
        private void PopulateProfileActionCopy(ProfileActionData message, ApplicationProfile profile, string newBaseActionName, string newSuperGroupName)
        {
            if (message.ProfileMacro != null)
            {
                // The supported modes are cleared from the macro copy, so the copy does not keep
                // them.
                message.ProfileMacro.SupportedModes = null;
            }

            // Set specific group on the copied action
            if (message.ProfileMacro != null)
            {
                // Only one payload is regrouped, checked in the order macro, ProfileAction1,
                // ProfileAction2.
                message.ProfileMacro.GroupName = GetActionSubgroupName(message.ProfileMacro.GroupName, newSuperGroupName, profile, message);
            }
            else if (message.ProfileAction1 != null)
            {
                message.ProfileAction1.GroupName = GetActionSubgroupName(message.ProfileAction1.GroupName, newSuperGroupName, profile, message);
            }
            else if (message.ProfileAction2 != null)
            {
                message.ProfileAction2.GroupName = GetActionSubgroupName(message.ProfileAction2.GroupName, newSuperGroupName, profile, message);
            }

            if (message.ProfileMacro != null)
            {
                // A macro keeps its own super group and gets the macro super group only when it
                // has none.
                if (string.IsNullOrEmpty(message.ProfileMacro.SuperGroupName))
                {
                    message.ProfileMacro.SuperGroupName = GenericActions.MacroSuperGroupName;
                }
            }
            else if (message.ProfileAction1 != null)
            {
                // ProfileAction1 names starting with the GenericMidifierAction name, compared
                // case-insensitively, always get the MIDI super group, even when one is already
                // set. Other names get one only when it is null and the name parses as a valid
                // action string. ProfileAction2 gets no super group here.
                if (message.ProfileAction1.Name.StartsWithNoCase(nameof(GenericActions.GenericMidifierAction)))
                {
                    message.ProfileAction1.SuperGroupName = GenericActions.MidiSuperGroupName;
                }
                else if (message.ProfileAction1.SuperGroupName == null)
                {
                    var actionString = new ActionString(message.ProfileAction1.Name);
                    if (actionString.IsValid)
                    {
                        // Generic and default plugin actions go to the desktop super group, and
                        // any other plugin's action goes to its plugin name in lower case.
                        message.ProfileAction1.SuperGroupName = ServiceStrings.IsGenericPlugin(actionString) || ServiceStrings.IsDefaultPlugin(actionString) ? GenericActions.DesktopSuperGroupName : actionString.PluginName.ToLower();
                    }
                }
            }

            // Metadata for the base name is copied first, with an empty state name.
            this.CopyActionMetadata(newBaseActionName, "", newSuperGroupName, profile, message);

            if (message.ProfileMacro is ApplicationProfileMacroMultiCommand multiStateMacro)
            {
                foreach (var multiStateMacroState in multiStateMacro.States)
                {
                    // Each macro state gets its own copy of the metadata under the base name
                    // combined with that state's name.
                    this.CopyActionMetadata(ActionString.SetStateName(newBaseActionName, multiStateMacroState.Name), multiStateMacroState.Name, newSuperGroupName, profile, message);
                }
            }
            if (message.ProfileAction2 is ApplicationProfileCommand command && command.States != null)
            {
                // Each state is cast to PluginMultistateDynamicCommandState by the foreach, and a
                // command whose States is null gets no per-state metadata.
                foreach (PluginMultistateDynamicCommandState commandState in command.States)
                {
                    this.CopyActionMetadata(ActionString.SetStateName(newBaseActionName, commandState.Name), commandState.Name, newSuperGroupName, profile, message);
                }
            }
        }

        /// <summary>
        /// Returns true only when the reader opens and yields a copied item that holds at least one
        /// payload: a macro, ProfileAction1 or ProfileAction2. The using declaration disposes the
        /// reader when the method returns.
        /// </summary>
        private object CanPasteProfileActions(ZalbevanMessageRequest request)
        {
            var superGroupName = request.GetSuperGroupName();
            using JsonProfileReader reader = new JsonProfileReader();
            if (reader.Open() == false)
            {
                return false;
            }
            if (reader.TryReadProfileAction(out ProfileActionData copiedMessage) == false)
            {
                return false;
            }

            return copiedMessage.ProfileAction1 != null || copiedMessage.ProfileAction2 != null || (copiedMessage.ProfileMacro != null);
        }
    }
}
