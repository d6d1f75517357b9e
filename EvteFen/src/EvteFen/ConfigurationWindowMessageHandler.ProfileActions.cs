/*
 * Handles configuration-window requests that list, create, modify, move, delete and copy the
 * actions of an application profile, and forwards action-editor events from the plugin layer to
 * the client as outgoing events. Most request handlers first resolve the profile with
 * GetApplicationProfile and read their fields from the request. They then hand the work to
 * ApplicationProfile or PluginManager, and turn any resulting ApplicationProfileAction sequence
 * into models through CreateProfileActionModels. Copy requests write records to a ProfileWriter
 * pasteboard, which must be created before anything is written and is closed to produce the
 * result. CanPasteProfileActions reads the first record back through a ProfileReader.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EvteFen
{
    public partial class ConfigurationWindowMessageHandler : EvteFenMessageHandler
    {
        /// <summary>
        /// The update runs inside requestQueue.ProcessRequest rather than directly. The callback
        /// reads every field from the queued request r, and whatever
        /// PluginManager.SetActionEditorControlPropertyValue returns becomes the response.
        /// </summary>
        private Object SetProfileActionControlPropertyValue(ZalbevanMessageRequest request)
        {
            return this.requestQueue.ProcessRequest(request, (r) =>
            {
                var actionName = r.GetActionName();
                var controlName = r.GetControlName();
                var controlValue = r.GetControlValue();
                var propertyCamelCaseName = r.GetPropertyName();
                var propertyValue = r.GetPropertyValue();
                return this.EvteFen.PluginManager.SetActionEditorControlPropertyValue(actionName, controlName, controlValue, propertyCamelCaseName, propertyValue);
            });
        }

        /// <summary>
        /// Wraps the font names from BitmapFonts in a ResponseWrapper. Nothing from the request is
        /// read.
        /// </summary>
        private Object GetFontNames(ZalbevanMessageRequest request)
        {
            return new ResponseWrapper<IEnumerable<String>>(BitmapFonts.GetFontNames());
        }

        /// <summary>
        /// Each of these four handlers forwards its event args unchanged as the payload, under an
        /// event name looked up from a different string resource id. Changing an id therefore
        /// changes the event name the client receives.
        /// </summary>
        private void OnActionEditorListboxItemsChanged(Object sender, PluginActionEditorListboxItemsChangedEventArgs e)
        {
            base.SendEvent(StringResources.GetString(48837), e);
        }

        private void OnActionEditorControlsInvalidated(Object sender, PluginActionEditorControlsInvalidatedEventArgs e)
        {
            base.SendEvent(StringResources.GetString(48437), e);
        }

        private void OnActionEditorControlValueChanged(Object sender, PluginActionEditorControlValueChangedEventArgs e)
        {
            base.SendEvent(StringResources.GetString(48404), e);
        }

        private void OnActionEditorControlPropertyValueChanged(Object sender, PluginActionEditorControlPropertyValueChangedEventArgs e)
        {
            base.SendEvent(StringResources.GetString(48331), e);
        }

        /// <summary>
        /// Returns the ProfileActionsQuery object itself rather than a built list, so what the
        /// client finally gets depends on how that query is consumed.
        /// </summary>
        private Object GetProfileActions(ZalbevanMessageRequest request)
        {
            var profile = ConfigurationWindowMessageHandler.GetApplicationProfile(request);
            var superGroupName = request.GetSuperGroupName();
            return new ProfileActionsQuery(this.EvteFen, profile, superGroupName);
        }

        /// <summary>
        /// Builds new actions from a plugin action template, with parameters parsed from the
        /// request data. CreateProfileAction returns a collection, so one request can yield several
        /// actions, and all of them are returned as models.
        /// </summary>
        private Object CreateProfileAction(ZalbevanMessageRequest request)
        {
            var profile = ConfigurationWindowMessageHandler.GetApplicationProfile(request);
            var templateActionName = request.GetTemplateActionName();
            var actionDisplayName = request.GetDisplayName();
            var description = request.GetDescription();
            var groupName = request.GetGroupName();
            var optionalSuperGroupName = request.GetOptionalSuperGroupName();
            var actionParameters = request.GetDataAsActionParameters();
           
            var profileAction = this.EvteFen.PluginManager.GetPluginAction(templateActionName);
            // The template must exist, must be a profile action, and its ProfileActionType must
            // match the action-editor type, compared without case. Any failure throws
            // PluginActionNameInvalid before the profile is changed.
            if (profileAction == null || !profileAction.IsProfileAction || !profileAction.ProfileActionType.EqualsNoCase(PluginAction.ActionEditorProfileActionType))
            {
                throw new ZalbevanException(StringResources.GetString(45915), ZalbevanErrorCodes.PluginActionNameInvalid);
            }
            var newActions = profile.CreateProfileAction(profileAction, templateActionName, actionDisplayName, description, groupName, optionalSuperGroupName, actionParameters);
            return CreateProfileActionModels(newActions);
        }
        
        /// <summary>
        /// Same flow as CreateProfileAction, but the data is an ActionSettingsModel that carries
        /// both the parameters and an optional icon.
        /// </summary>
        private Object CreateProfileAction2(ZalbevanMessageRequest request)
        {
            var profile = ConfigurationWindowMessageHandler.GetApplicationProfile(request);
            var templateActionName = request.GetTemplateActionName();
            var displayName = request.GetDisplayName();
            var description = request.GetDescription();
            var groupName = request.GetGroupName();
            var optionalSuperGroupName = request.GetOptionalSuperGroupName();
            var messageObject = request.GetDataAsObject<ActionSettingsModel>();
            // The null-conditional covers both missing data and a model without ActionParameters.
            // Both cases are reported as InvalidMessageFormat.
            var messageActionParameters = messageObject?.ActionParameters;
            if (messageActionParameters == null)
            {
                throw new ZalbevanException(StringResources.GetString(45849), ZalbevanErrorCodes.InvalidMessageFormat);
            }
            var actionParameters = messageActionParameters.GetActionParameters();

            // The template is checked only after the message has parsed, so a malformed message is
            // reported ahead of a bad template name.
            var profileAction = this.EvteFen.PluginManager.GetPluginAction(templateActionName);
            if (profileAction == null || !profileAction.IsProfileAction || !profileAction.ProfileActionType.EqualsNoCase(PluginAction.ActionEditorProfileActionType))
            {
                throw new ZalbevanException(StringResources.GetString(45769), ZalbevanErrorCodes.PluginActionNameInvalid);
            }
            var newActions = profile.CreateProfileAction(profileAction, templateActionName, displayName, description, groupName, optionalSuperGroupName, actionParameters);
            // The icon is set only after the actions exist, and the same icon goes to every action
            // created. For example, two new actions give two SetActionIcon calls.
            if (messageObject.ActionIcon != null)
            {
                foreach (var action in newActions)
                {
                    profile.SetActionIcon(action.Name, messageObject.ActionIcon);
                }
            }
            return CreateProfileActionModels(newActions);
        }

        /// <summary>
        /// Multi-state variant: ActionIconMapModel maps state names to icons, and each icon is
        /// applied to the matching state of every created action.
        /// </summary>
        private Object CreateProfileMultiAction2(ZalbevanMessageRequest request)
        {
            var profile = ConfigurationWindowMessageHandler.GetApplicationProfile(request);
            var templateActionName = request.GetTemplateActionName();
            var displayName = request.GetDisplayName();
            var description = request.GetDescription();
            var groupName = request.GetGroupName();
            var optionalSuperGroupName = request.GetOptionalSuperGroupName();
            var messageObject = request.GetDataAsObject<ActionIconMapModel>();
            var messageActionParameters = messageObject?.ActionParameters;
            if (messageActionParameters == null)
            {
                throw new ZalbevanException(StringResources.GetString(47076), ZalbevanErrorCodes.InvalidMessageFormat);
            }
            var actionParameters = messageActionParameters.GetActionParameters();

            var profileAction = this.EvteFen.PluginManager.GetPluginAction(templateActionName);
            if (profileAction == null || !profileAction.IsProfileAction || !profileAction.ProfileActionType.EqualsNoCase(PluginAction.ActionEditorProfileActionType))
            {
                throw new ZalbevanException(StringResources.GetString(46464), ZalbevanErrorCodes.PluginActionNameInvalid);
            }
            var newActions = profile.CreateProfileAction(profileAction, templateActionName, displayName, description, groupName, optionalSuperGroupName, actionParameters);
            // With null ActionIcons the comparison `null > 0` is false, so the icon step is
            // skipped and the actions are still returned.
            if (messageObject.ActionIcons?.Count > 0)
            {
                foreach (var action in newActions)
                {
                    // For each created action, every map entry with a non-empty key and a non-null
                    // value goes to that action's state name built by WithStateName. For example,
                    // two actions and three valid entries make six SetProfileActionIcon calls.
                    ActionString actionName = new ActionString(action.Name);
                    foreach (var icon in messageObject.ActionIcons)
                    {
                        if (string.IsNullOrEmpty(icon.Key))
                        {
                            continue;
                        }
                        if (icon.Value == null)
                        {
                            continue;
                        }
                        var stateActionName = actionName.WithStateName(icon.Key).ToString();
                        this.SetProfileActionIcon(profile, stateActionName, icon.Value);
                    }
                }
            }
            return CreateProfileActionModels(newActions);
        }

        /// <summary>
        /// The result of DeleteProfileAction is returned as it is, without conversion to models.
        /// </summary>
        private Object DeleteProfileAction(ZalbevanMessageRequest request)
        {
            var profile = ConfigurationWindowMessageHandler.GetApplicationProfile(request);
            var actionName = request.GetActionName();
            return profile.DeleteProfileAction(actionName);
        }

        /// <summary>
        /// Fields the request leaves out reach ModifyProfileAction as defaults: display name and
        /// description as null, index as -1, and parameters as null when there is no data.
        /// </summary>
        private Object ModifyProfileAction(ZalbevanMessageRequest request)
        {
            var profile = ConfigurationWindowMessageHandler.GetApplicationProfile(request);
            var actionName = request.GetActionName();
            var displayName = request.GetParameterString(StringResources.GetString(46255), null);
            var description = request.GetParameterString(StringResources.GetString(43959), null);
            var groupName = request.GetOptionalGroupName();
            var index = request.GetParameterInt32(StringResources.GetString(43907), -1);
            // Data is parsed only when present, so a request without data passes null instead of
            // failing in GetDataAsActionParameters.
            var actionParameters = (request.Data == null ? null : request.GetDataAsActionParameters());

            var newActions = profile.ModifyProfileAction(actionName, displayName, description, groupName, index, actionParameters);
            return CreateProfileActionModels(newActions);
        }

        /// <summary>
        /// Moves the action into groupName. The third argument to MoveProfileAction is always null
        /// from here.
        /// </summary>
        private Object MoveProfileAction(ZalbevanMessageRequest request)
        {
            var profile = ConfigurationWindowMessageHandler.GetApplicationProfile(request);
            var actionName = request.GetActionName();
            var groupName = request.GetGroupName();
            var newActions = profile.MoveProfileAction(actionName, groupName, null);
            return CreateProfileActionModels(newActions);
        }

        /// <summary>
        /// Select is deferred, so each model is built only when the response is enumerated. A null
        /// input gives a null result, not an empty sequence.
        /// </summary>
        private IEnumerable<ProfileActionModel> CreateProfileActionModels(IEnumerable<ApplicationProfileAction> actions)
        {
            return actions?.Select((action) => CreateProfileActionModel(action));
        }

        /// <summary>
        /// Copies actions chosen by name. A missing or empty name array is rejected before any
        /// pasteboard is created.
        /// </summary>
        private Object CopyProfileActions(ZalbevanMessageRequest request)
        {
            var profile = ConfigurationWindowMessageHandler.GetApplicationProfile(request);
            var operation = request.GetCopyPasteOperation();
            var actionNames = request.GetDataAsStringArray();
            if (actionNames == null || actionNames.Length == 0)
            {
                throw new ZalbevanException(StringResources.GetString(43922), ZalbevanErrorCodes.InvalidMessageFormat);
            }
            return this.CopyProfileActions(profile, null, null, actionNames, operation);
        }

        /// <summary>
        /// Copies a whole group. The super group must be non-empty, but the group only has to be
        /// non-null, so an empty group name is allowed.
        /// </summary>
        private Object CopyProfileActionGroup(ZalbevanMessageRequest request)
        {
            var profile = ConfigurationWindowMessageHandler.GetApplicationProfile(request);
            var superGroupName = request.GetSuperGroupName();
            var groupName = request.GetGroupName();
            var operation = request.GetCopyPasteOperation();
            if (String.IsNullOrEmpty(superGroupName) || groupName == null)
            {
                throw new ZalbevanException(StringResources.GetString(43803), ZalbevanErrorCodes.InvalidMessageFormat);
            }
            return this.CopyProfileActions(profile, superGroupName, groupName, null, operation);
        }

        /// <summary>
        /// Accepts two modes. Group mode has no names and both group fields set; names mode has
        /// names and neither group field. Any other combination logs an error and returns false.
        /// The using block disposes the pasteboard on every path, including the early returns.
        /// </summary>
        private bool CopyProfileActions(ApplicationProfile profile, string superGroupName, string groupName, string[] actionNames, ProfileActionCopyPasteOperation operation)
        {
            using (ProfileWriter pasteboard = new ProfileWriter())
            {
                // If the pasteboard cannot be created, nothing is written and the copy reports
                // false.
                if (!pasteboard.Create(operation, groupName, new ApplicationProfileInfo(profile, null)))
                {
                    return false;
                }
                // Stays empty in names mode and becomes groupName in group mode. It is passed to
                // every write helper.
                var singleMacroValue = "";
                if ((actionNames == null) && (superGroupName != null) && (groupName != null))
                {
                    singleMacroValue = groupName;
                    // Copy all the commands and adjustments in group
                    foreach (ApplicationProfileMacroCommandBase macro in profile.MacroCommands)
                    {
                        // Group mode writes in a fixed order: macro commands, macro adjustments,
                        // profile commands, profile adjustments, then profile actions. Every
                        // collection is filtered with the same super group and group test.
                        if (macro.IsInSuperGroupAndGroup(superGroupName, groupName))
                        {
                            this.WriteMacroProfileAction(pasteboard, profile, macro, singleMacroValue);
                        }
                    }
                    foreach (ApplicationProfileMacroAdjustment macro in profile.MacroAdjustments)
                    {
                        if (macro.IsInSuperGroupAndGroup(superGroupName, groupName))
                        {
                            this.WriteMacroProfileAction(pasteboard, profile, macro, singleMacroValue);
                        }
                    }
                    foreach (ApplicationAction action in profile.ProfileCommands)
                    {
                        if (action.IsInSuperGroupAndGroup(superGroupName, groupName))
                        {
                            this.WriteApplicationAction(pasteboard, profile, action, singleMacroValue);
                        }
                    }
                    foreach (ApplicationAction action in profile.ProfileAdjustments)
                    {
                        if (action.IsInSuperGroupAndGroup(superGroupName, groupName))
                        {
                            this.WriteApplicationAction(pasteboard, profile, action, singleMacroValue);
                        }
                    }
                    foreach (ApplicationProfileAction action in profile.ProfileActions)
                    {
                        if (action.IsInSuperGroupAndGroup(superGroupName, groupName))
                        {
                            this.WriteApplicationProfileAction(pasteboard, profile, action, singleMacroValue);
                        }
                    }
                }
                else
                {
                    if ((actionNames != null) && (actionNames.Length > 0) && (superGroupName == null) && (groupName == null))
                    {
                        // Macro names are looked up by their ActionParameter. Other names are
                        // tried first as a command or adjustment, then as a plain profile action.
                        // Only a name matching neither of those two is logged as a warning.
                        // Skipped names do not fail the copy.
                        foreach (String actionName in actionNames)
                        {
                            ActionString action = new ActionString(actionName);
                            if (ServiceStrings.IsMacroAction(action))
                            {
                                ApplicationProfileMacro macro;
                                if (profile.TryGetMacroAction(action.ActionParameter, out macro))
                                {
                                    this.WriteMacroProfileAction(pasteboard, profile, macro, singleMacroValue);
                                }
                            }
                            else 
                            {
                                ApplicationAction fullAction;        
                                if (profile.TryGetProfileCommandOrAdjustment(actionName, out fullAction))
                                {
                                    this.WriteApplicationAction(pasteboard, profile, fullAction, singleMacroValue);
                                } 
                                else
                                {
                                    ApplicationProfileAction simpleAction;
                                    if (profile.TryGetProfileAction(actionName, out simpleAction))
                                    {
                                        this.WriteApplicationProfileAction(pasteboard, profile, simpleAction, singleMacroValue);
                                    }
                                    else
                                    {
                                        Tracer.Warning(StringResources.GetString(43545) + actionName + StringResources.GetString(43475));
                                    }
                                }
                            }
                        }
                    }         
                    else
                    {
                        Tracer.Error(StringResources.GetString(43473));
                        return false;
                    }
                }
                // The copy succeeds or fails with the result of closing the pasteboard.
                return pasteboard.Close();
            }
        }

        /// <summary>
        /// Prepares a copied record. It clears the macro's SupportedModes, rewrites one group name
        /// through GetLastGroupSegment, fills in a missing super group, then collects resources for
        /// the base action and each state. Only the first non-null of ProfileMacro, ProfileAction1
        /// and ProfileAction2 gets its group rewritten.
        /// </summary>
        private void PopulateProfileActionCopy(ActionStateData record, ApplicationProfile profile, String actionName, String groupName)    
        {
            if (record.ProfileMacro != null)
            {
                record.ProfileMacro.SupportedModes = null;
            }

            if (record.ProfileMacro != null)
            {
                record.ProfileMacro.GroupName = this.GetLastGroupSegment(record.ProfileMacro.GroupName, groupName, profile, record);
            }
            else if (record.ProfileAction1 != null)
            {
                record.ProfileAction1.GroupName = this.GetLastGroupSegment(record.ProfileAction1.GroupName, groupName, profile, record);
            }
            else if (record.ProfileAction2 != null)
            {
                record.ProfileAction2.GroupName = this.GetLastGroupSegment(record.ProfileAction2.GroupName, groupName, profile, record);
            }

            if (record.ProfileMacro != null)
            {
                // A macro keeps any super group it already has. Only a null or empty one is set to
                // MacroSuperGroupName.
                if (String.IsNullOrEmpty(record.ProfileMacro.SuperGroupName))
                {
                    record.ProfileMacro.SuperGroupName = GenericActions.MacroSuperGroupName;
                }
            }
            else if (record.ProfileAction1 != null)
            {
                // Names starting with this resource prefix always get MidiSuperGroupName,
                // replacing any existing value. Other actions get a super group only when theirs
                // is null.
                if (record.ProfileAction1.Name.StartsWithNoCase(StringResources.GetString(41807)))
                {
                    record.ProfileAction1.SuperGroupName = GenericActions.MidiSuperGroupName;
                }
                else if (record.ProfileAction1.SuperGroupName == null)
                {
                    ActionString action = new ActionString(record.ProfileAction1.Name);
                    if (action.IsValid)
                    {
                        // Generic and default plugins map to DesktopSuperGroupName. Any other
                        // valid action gets its plugin name in lower case, so plugin "Foo" gives
                        // "foo". An invalid action string leaves the super group null.
                        record.ProfileAction1.SuperGroupName = ServiceStrings.IsGenericPlugin(action) || ServiceStrings.IsDefaultPlugin(action) ? GenericActions.DesktopSuperGroupName : action.PluginName.ToLower();
                    }
                }
            }

            // The base action is collected with an empty state name. Each state below is collected
            // under the name that ActionString.SetStateName builds from the action and state
            // names.
            this.CollectActionResources(actionName, "", groupName, profile, record);

            ApplicationProfileMacroMultiCommand macro = record.ProfileMacro as ApplicationProfileMacroMultiCommand;
            if (macro != null)
            {
                foreach (ApplicationProfileMacroMultiCommandState state in macro.States)
                {
                    this.CollectActionResources(ActionString.SetStateName(actionName, state.Name), state.Name, groupName, profile, record);
                }
            }

            ApplicationProfileCommand multiState2 = record.ProfileAction2 as ApplicationProfileCommand;
            if (multiState2 != null)
            {
                // ProfileAction2 states can be null, and then no per-state resources are collected
                // for it.
                if (multiState2.States != null)
                {
                    foreach (PluginMultistateDynamicCommandState state in multiState2.States)
                    {
                        this.CollectActionResources(ActionString.SetStateName(actionName, state.Name), state.Name, groupName, profile, record);
                    }
                }
            }
        }

        /// <summary>
        /// Only the first pasteboard record is examined. Pasting is possible when that record holds
        /// a macro or either action part. A pasteboard that fails to open, or has no readable
        /// record, gives false.
        /// </summary>
        private Object CanPasteProfileActions(ZalbevanMessageRequest request)
        {
            var superGroupName = request.GetSuperGroupName();
            using (var pasteboard = new ProfileReader())
            {
                if (pasteboard.Open())
                {
                    ActionStateData record;
                    if (pasteboard.TryReadProfileAction(out record))
                    {
                        return (record.ProfileAction1 != null || record.ProfileAction2 != null || record.ProfileMacro != null);
                    }
                }
            }
            return false;
        }
    }
}
