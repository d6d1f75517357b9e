/*
 * Handles configuration-window requests that edit an application profile's macros, profile
 * commands, profile adjustments, command groups and action images. Most handlers resolve the
 * target profile with GetApplicationProfile, read named parameters or a deserialized data object
 * from the request, and forward them to the matching ApplicationProfile method, returning its
 * result as the response object. Failures either pass through as the profile's own null or false
 * result or are raised as ZalbevanException with an error code. Adjustments and their reset
 * commands are kept in step: creation adds the reset command when the plugin action has one,
 * deletion removes it, and GetProfileAction returns both together.
 */
namespace EvteFen
{
    using System;
    using System.Dynamic;
    using System.IO;
    using System.Linq;

    public partial class ConfigurationWindowMessageHandler : EvteFenMessageHandler
    {
        /// <summary>
        /// With "copy" set (it defaults to false when absent), the macro stays in place and the
        /// response is whatever CopyMacroAction returns. Otherwise the macro is moved and the
        /// unchanged macro name comes back on success, or null when the move fails.
        /// </summary>
        private Object MoveMacroCommand(ZalbevanMessageRequest request)
        {
            var applicationProfile = this.GetApplicationProfile(request);
            var macroName = request.GetMacroName();
            var newGroupName = request.GetGroupName();
            if (request.GetParameterBoolean("copy", false))
            {
                return applicationProfile.CopyMacroAction(macroName, newGroupName);
            }
            if (!applicationProfile.MoveMacroCommand(macroName, newGroupName))
            {
                return null;
            }
            return macroName;
        }
        /// <summary>
        /// Deserializes the request data as a single macro command and returns the profile's result
        /// for replacing the named macro's content.
        /// </summary>
        private Object ModifyMacroCommand(ZalbevanMessageRequest request)
        {
            var applicationProfile = this.GetApplicationProfile(request);
            var macroName = request.GetMacroName();
            var command = request.GetDataAsObject<ApplicationProfileMacroCommand>();
            return applicationProfile.ModifyMacroCommand(macroName, command);
        }

        /// <summary>
        /// Differs from ModifyMacroCommand only in the type the request data is deserialized into,
        /// the multi-command form.
        /// </summary>
        private Object ModifyMacroMultiCommand(ZalbevanMessageRequest request)
        {
            var applicationProfile = this.GetApplicationProfile(request);
            var macroName = request.GetMacroName();
            var command = request.GetDataAsObject<ApplicationProfileMacroMultiCommand>();
            return applicationProfile.ModifyMacroCommand(macroName, command);
        }

        /// <summary>
        /// Two steps: CreateMacroAdjustment allocates a fresh name, then ModifyMacroAdjustment
        /// fills that entry with the posted data. The generated name is returned.
        /// CreateMacroAdjustment2 performs the same creation through CreateMacro2, which also
        /// stores an icon and returns both the name and the action string.
        /// </summary>
        private Object CreateMacroAdjustment(ZalbevanMessageRequest request)
        {
            var applicationProfile = this.GetApplicationProfile(request);
            var adjustment = request.GetDataAsObject<ApplicationProfileMacroAdjustment>();
            var nextName = applicationProfile.CreateMacroAdjustment();
            applicationProfile.ModifyMacroAdjustment(nextName, adjustment);
            return nextName;
        }

        /// <summary>
        /// Passes the profile's create and modify methods as delegates. "MacroAdjustment" becomes
        /// the action-name part of the action string that CreateMacro2 builds for the icon.
        /// </summary>
        private Object CreateMacroAdjustment2(ZalbevanMessageRequest request)
        {
            var applicationProfile = this.GetApplicationProfile(request);
            return this.CreateMacro2<ApplicationProfileMacroAdjustment>(
                request, applicationProfile,
                "MacroAdjustment", applicationProfile.CreateMacroAdjustment, applicationProfile.ModifyMacroAdjustment);
        }

        /// <summary>
        /// Returns the profile's result for removing the named macro adjustment.
        /// </summary>
        private Object DeleteMacroAdjustment(ZalbevanMessageRequest request)
        {
            var applicationProfile = this.GetApplicationProfile(request);
            var macroName = request.GetMacroName();
            return applicationProfile.DeleteMacroAdjustment(macroName);
        }

        /// <summary>
        /// Same flow as MoveMacroCommand, but for adjustments. The copy branch also goes through
        /// CopyMacroAction, and the move result decides between returning the name and returning
        /// null.
        /// </summary>
        private Object MoveMacroAdjustment(ZalbevanMessageRequest request)
        {
            var applicationProfile = this.GetApplicationProfile(request);
            var macroName = request.GetMacroName();
            var newGroupName = request.GetGroupName();
            if (request.GetParameterBoolean("copy", false))
            {
                return applicationProfile.CopyMacroAction(macroName, newGroupName);
            }
            if (!applicationProfile.MoveMacroAdjustment(macroName, newGroupName))
            {
                return null;
            }
            return macroName;
        }

        private Object ModifyMacroAdjustment(ZalbevanMessageRequest request)
        {
            var applicationProfile = this.GetApplicationProfile(request);
            var macroName = request.GetMacroName();
            var adjustment = request.GetDataAsObject<ApplicationProfileMacroAdjustment>();
            return applicationProfile.ModifyMacroAdjustment(macroName, adjustment);
        }

        /// <summary>
        /// Renames a macro group and returns the profile's result.
        /// </summary>
        private Object RenameMacroGroup(ZalbevanMessageRequest request)
        {
            var applicationProfile = this.GetApplicationProfile(request);
            var oldGroupName = request.GetOldName();
            var newGroupName = request.GetNewName();
            return applicationProfile.RenameMacroGroup(oldGroupName, newGroupName);
        }

        /// <summary>
        /// Removes the named macro group and returns the profile's result.
        /// </summary>
        private Object DeleteMacroGroup(ZalbevanMessageRequest request)
        {
            var applicationProfile = this.GetApplicationProfile(request);
            var groupName = request.GetGroupName();
            return applicationProfile.DeleteMacroGroup(groupName);
        }

        private Object GetMacroList(ZalbevanMessageRequest request)
        {
            var applicationProfile = this.GetApplicationProfile(request);
            // Builds a dynamic object with three properties. GroupNames merges the group names of
            // commands and adjustments, drops duplicates and sorts them. For example, commands in
            // "B" and "A" plus adjustments in "A" and "C" give "A", "B", "C". Both macro lists are
            // ordered by group name. These are deferred LINQ queries, so they are evaluated when
            // the response is enumerated.
            var obj = new ExpandoObject();
            ((dynamic)obj).GroupNames = applicationProfile.MacroCommands
                                                          .Select(x => x.GroupName)
                                                          .Concat(applicationProfile.MacroAdjustments.Select(x => x.GroupName))
                                                          .Distinct()
                                                          .OrderBy(x => x);
            ((dynamic)obj).MacroCommands = applicationProfile.MacroCommands
                                                             .OrderBy(x => x.GroupName);
            ((dynamic)obj).MacroAdjustments = applicationProfile.MacroAdjustments
                                                                .OrderBy(x => x.GroupName);
            return obj;
        }

        /// <summary>
        /// Looks up a single macro by name and returns the profile's result unchanged.
        /// </summary>
        private Object GetMacro(ZalbevanMessageRequest request)
        {
            var applicationProfile = this.GetApplicationProfile(request);
            var macroName = request.GetMacroName();
            return applicationProfile.GetMacroAction(macroName);
        }

        /// <summary>
        /// The request data is a string array of macro names. A null or empty lookup result is
        /// treated as not found and raised as an exception rather than returned. A non-empty result
        /// is materialized to an array.
        /// </summary>
        private Object GetMacros(ZalbevanMessageRequest request)
        {
            var applicationProfile = this.GetApplicationProfile(request);
            var names = request.GetDataAsStringArray();
            var actions = applicationProfile.GetMacroActions(names);
            if (actions.IsNullOrEmpty())
            {
                throw new ZalbevanException("No macro actions", ZalbevanErrorCodes.ResourceNotFound);
            }
            return actions.ToArray();
        }

        /// <summary>
        /// Shared creation helper. It validates the payload, allocates a name, fills it, undoes the
        /// allocation on failure, then builds the action string and optionally attaches an icon.
        /// The response is a pair holding the new macro name and that action string.
        /// </summary>
        private Object CreateMacro2<TMacro>(ZalbevanMessageRequest request, ApplicationProfile applicationProfile,
            String actionName, Func<String> createAction, Func<String, TMacro, Boolean> modifyAction)
           where TMacro : ApplicationProfileMacro
        {
            var data = request.GetDataAsObject<MacroIconPair<TMacro>>();
            // Both the data object and its Macro must be present. The check runs before
            // createAction, so a rejected request never allocates a name.
            if (data?.Macro == null)
            {
                throw new ZalbevanException("macro missing", ZalbevanErrorCodes.ApplicationMacroNotFound);
            }
            var nextName = createAction();
            // When filling the new entry fails, the freshly created name is deleted before
            // throwing, so no empty macro stays in the profile.
            if (!modifyAction(nextName, data.Macro))
            {
                applicationProfile.DeleteMacroAction(nextName);
                throw new ZalbevanException("Failed to set macro", (ZalbevanErrorCodes)(-1));
            }
            // The action string combines the generic plugin name, the given action name and the
            // new macro name. It is the key under which the icon is stored and the value returned
            // to the caller.
            var actionString = ActionString.ToString(CommonStrings.GenericPluginName, actionName, nextName);
            if (data.ActionIcon != null)
            {
                applicationProfile.SetActionIcon(actionString, data.ActionIcon);
            }
            return new MacroReference<String, String>(nextName, actionString);
        }

        /// <summary>
        /// Creates a profile command from a plugin action. Only actions whose IsCommand is true are
        /// accepted; anything else, including an unknown name, is reported as ResourceNotFound.
        /// </summary>
        private Object CreateProfileCommand(ZalbevanMessageRequest request)
        {
            var applicationProfile = this.GetApplicationProfile(request);
            
            var actionName = request.GetActionName();
            var parameterName = request.GetParameterName();
            var displayName = request.GetDisplayName();
            var description = request.GetDescription();
            var groupName = request.GetOptionalGroupName();
            var superGroupName = request.GetOptionalSuperGroupName();
            
            var pluginAction = EvteFen.PluginManager.GetPluginAction(actionName);
            if (pluginAction == null || !pluginAction.IsCommand)
            {
                throw new ZalbevanException("Plugin action missing", ZalbevanErrorCodes.ResourceNotFound);
            }

            // Parses the full action name so that only its plugin-name part is passed to the
            // profile.
            var actionString = new ActionString(actionName);

            var nextName = applicationProfile.CreateProfileCommand(actionString.PluginName, pluginAction, parameterName,
                                                                   displayName, description, groupName, superGroupName);

            // A null name from the profile is reported as ResourceInUse.
            return nextName ?? throw new ZalbevanException("command failed", ZalbevanErrorCodes.ResourceInUse);
        }

        /// <summary>
        /// Removes the named profile command and returns the profile's result.
        /// </summary>
        private Object DeleteProfileCommand(ZalbevanMessageRequest request)
        {
            var applicationProfile = this.GetApplicationProfile(request);
            var actionName = request.GetActionName();
            return applicationProfile.DeleteProfileCommand(actionName);
        }

        /// <summary>
        /// Renames, describes or regroups a profile command, and optionally changes its parameter.
        /// </summary>
        private Object ModifyProfileCommand(ZalbevanMessageRequest request)
        {
            var applicationProfile = this.GetApplicationProfile(request);

            var actionName = request.GetActionName();
            var displayName = request.GetDisplayName();
            var description = request.GetDescription();
            var newGroupName = request.GetOptionalGroupName();
            var parameterName = request.GetOptionalActionParameter();

            // When a new parameter is given, the action string the command would end up with (same
            // plugin and action, new parameter) must not already name an existing profile command.
            // Otherwise the change is rejected as ResourceInUse before anything is modified.
            if (parameterName != null)
            {
                var actionString = new ActionString(actionName);
                if (applicationProfile.ProfileCommandExists(ActionString.ToString(actionString.PluginName, actionString.ActionName, parameterName)))
                {
                    throw new ZalbevanException("modify failed", ZalbevanErrorCodes.ResourceInUse);
                }
            }

            var result = applicationProfile.ModifyProfileCommand(actionName, displayName, description, newGroupName, parameterName);
            // Unlike ModifyProfileAdjustment, a null result here is raised as ResourceNotFound
            // instead of being returned.
            if (result == null)
            {
                throw new ZalbevanException("modify failed", ZalbevanErrorCodes.ResourceNotFound);
            }
            return result;
        }

        /// <summary>
        /// Moves the named profile command into the given group and returns the profile's result.
        /// </summary>
        private Object MoveProfileCommand(ZalbevanMessageRequest request)
        {
            var applicationProfile = this.GetApplicationProfile(request);
            var actionName = request.GetActionName();
            var groupName = request.GetGroupName();
            return applicationProfile.MoveProfileCommand(actionName, groupName);
        }

        /// <summary>
        /// Mirror of CreateProfileCommand. Here the plugin action must exist and must not be a
        /// command, otherwise ResourceNotFound is raised.
        /// </summary>
        private Object CreateProfileAdjustment(ZalbevanMessageRequest request)
        {
            var applicationProfile = this.GetApplicationProfile(request);

            var actionName = request.GetActionName();
            var parameterName = request.GetParameterName();
            var displayName = request.GetDisplayName();
            var description = request.GetDescription();
            var groupName = request.GetOptionalGroupName();
            var superGroupName = request.GetOptionalSuperGroupName();

            var pluginAction = EvteFen.PluginManager.GetPluginAction(actionName);
            if (pluginAction == null || pluginAction.IsCommand)
            {
                throw new ZalbevanException("can't create TYPE command", ZalbevanErrorCodes.ResourceNotFound);
            }

            var actionString = new ActionString(actionName);

            // For actions with a reset, the reset action name is built under the same plugin. A
            // matching profile command is created only if one does not already exist, with "Reset
            // " prefixed to the display name and the same parameter, description and groups. This
            // happens before the adjustment itself is created.
            if (pluginAction.HasReset)
            {
                var resetActionName = ActionString.ToString(actionString.PluginName, pluginAction.GetResetActionName());
                if (applicationProfile.GetProfileCommand(resetActionName) == null)
                {
                    var resetPluginAction = EvteFen.PluginManager.GetPluginAction(resetActionName);
                    applicationProfile.CreateProfileCommand(actionString.PluginName, resetPluginAction, parameterName,
                        $"Reset {displayName}", description, groupName, superGroupName);
                }
            }

            var nextName = applicationProfile.CreateProfileAdjustment(actionString.PluginName, pluginAction, parameterName,
                displayName, description, groupName, superGroupName, -1);
            
            // A null name from the profile is reported as ResourceInUse.
            if (nextName == null)
            {
                throw new ZalbevanException("command failed", ZalbevanErrorCodes.ResourceInUse);
            }
            return nextName;
        }

        /// <summary>
        /// Derives the reset action from the adjustment's action string and deletes that profile
        /// command first. The response is the adjustment deletion result only; the reset deletion
        /// result is discarded.
        /// </summary>
        private Object DeleteProfileAdjustment(ZalbevanMessageRequest request)
        {
            var applicationProfile = this.GetApplicationProfile(request);
            var actionName = request.GetActionName();
            var resetActionName = new ActionString(actionName).ToResetAction().ToString();
            applicationProfile.DeleteProfileCommand(resetActionName);
            return applicationProfile.DeleteProfileAdjustment(actionName);
        }

        /// <summary>
        /// Same collision check as ModifyProfileCommand, but against existing adjustments. The
        /// profile's result is returned as is, including null.
        /// </summary>
        private Object ModifyProfileAdjustment(ZalbevanMessageRequest request)
        {
            var applicationProfile = this.GetApplicationProfile(request);

            var actionName = request.GetActionName();
            var displayName = request.GetDisplayName();
            var description = request.GetDescription();
            var groupName = request.GetOptionalGroupName();
            var parameterName = request.GetOptionalActionParameter();

            if (parameterName != null)
            {
                var actionString = new ActionString(actionName);
                if (applicationProfile.ProfileAdjustmentExists(ActionString.ToString(actionString.PluginName, actionString.ActionName, parameterName)))
                {
                    throw new ZalbevanException("ADJ exists", ZalbevanErrorCodes.ResourceInUse);
                }
            }

            return applicationProfile.ModifyProfileAdjustment(actionName, displayName, description, groupName, parameterName);
        }

        /// <summary>
        /// Moves the named profile adjustment into the given group and returns the profile's
        /// result.
        /// </summary>
        private Object MoveProfileAdjustment(ZalbevanMessageRequest request)
        {
            var applicationProfile = this.GetApplicationProfile(request);
            var actionName = request.GetActionName();
            var groupName = request.GetGroupName();
            return applicationProfile.MoveProfileAdjustment(actionName, groupName);
        }

        /// <summary>
        /// Does not touch the application profile. It parses the action name and asks that plugin
        /// for the action's parameters across all device types.
        /// </summary>
        private Object GetProfileActionList(ZalbevanMessageRequest request)
        {
            var actionString = new ActionString(request.GetActionName());
            return this.GetPlugin(actionString.PluginName).GetActionParameters(actionString.ActionName, DeviceType.All);
        }

        /// <summary>
        /// Uses the plugin's try-pattern lookup and turns a miss into a null response.
        /// </summary>
        private Object GetProfileActionData(ZalbevanMessageRequest request)
        {
            var actionString = new ActionString(request.GetActionName());
            var result = this.GetPlugin(actionString.PluginName).TryGetProfileActionData(actionString.ActionName, out var data);
            return result ? data : null;
        }

        /// <summary>
        /// Lookup order is generic profile action, then adjustment, then command. The first match
        /// wins, and no match at all raises ResourceNotFound with the requested name.
        /// </summary>
        private Object GetProfileAction(ZalbevanMessageRequest request)
        {
            var applicationProfile = this.GetApplicationProfile(request);
            
            var existingActionNameName = request.GetActionName();
            
            if (applicationProfile.TryGetProfileAction(existingActionNameName, out var profileAction))
            {
                return new ProfileActionModel(profileAction);
            }

            var adjustment = this.CreateProfileActionModel2(applicationProfile.GetProfileAdjustment(existingActionNameName));
            if (adjustment != null)
            {
                // A reset command is looked up only when the adjustment names one. Without a name
                // or a match, the adjustment model alone is returned.
                var resetCommand = adjustment.ResetCommandName.IsNullOrEmpty() ? null : applicationProfile.GetProfileCommand(adjustment.ResetCommandName);
                if (resetCommand == null)
                {
                    return adjustment;
                }
                // The adjustment's ProfileActionType is copied onto the reset command before it is
                // modeled. The returned two-element array therefore holds the adjustment first and
                // its reset command second, both with the same type.
                resetCommand.ProfileActionType = adjustment.ProfileActionType;
                return new[] { adjustment, this.CreateProfileActionModel2(resetCommand) };
            }

            var command = this.CreateProfileActionModel2(applicationProfile.GetProfileCommand(existingActionNameName));
            if (command != null)
            {
                return command;
            }

            throw new ZalbevanException($"action {existingActionNameName} not found", ZalbevanErrorCodes.ResourceNotFound);
        }

        /// <summary>
        /// Profile groups are addressed by a group name together with a super-group name, and the
        /// profile's result is returned directly.
        /// </summary>
        private Object CreateProfileCommandGroup(ZalbevanMessageRequest request)
        {
            var applicationProfile = this.GetApplicationProfile(request);
            var groupName = request.GetGroupName();
            var superGroupName = request.GetSuperGroupName();
            return applicationProfile.CreateProfileGroup(groupName, superGroupName);
        }

        private Object DeleteProfileCommandGroup(ZalbevanMessageRequest request)
        {
            var applicationProfile = this.GetApplicationProfile(request);
            var groupName = request.GetGroupName();
            var superGroupName = request.GetSuperGroupName();
            return applicationProfile.DeleteProfileGroup(groupName, superGroupName);
        }

        /// <summary>
        /// Renames the group identified by the group and super-group names to the request's new
        /// name.
        /// </summary>
        private Object RenameProfileCommandGroup(ZalbevanMessageRequest request)
        {
            var applicationProfile = this.GetApplicationProfile(request);
            var groupName = request.GetGroupName();
            var superGroupName = request.GetSuperGroupName();
            var newName = request.GetNewName();
            return applicationProfile.RenameProfileGroup(groupName, superGroupName, newName);
        }

        /// <summary>
        /// Returns the image for the given action and state as a Base64 string, or an empty string
        /// when the profile has no image.
        /// </summary>
        private Object GetProfileActionImage(ZalbevanMessageRequest request)
        {
            var applicationProfile = this.GetApplicationProfile(request);
            var actionName = request.GetActionName();
            var stateName = request.GetStateName();
            return applicationProfile.GetActionImage(actionName, stateName)?.ToBase64String() ?? "";
        }

        /// <summary>
        /// The image can arrive as a file path or as image data in the request.
        /// </summary>
        private Object SetProfileActionImage(ZalbevanMessageRequest request)
        {
            var applicationProfile = this.GetApplicationProfile(request);
            var actionName = request.GetActionName();
            var stateName = request.GetStateName();
            var path = request.GetParameterString("path");
            // A "path" parameter naming an existing file takes priority. File.Exists returns false
            // for a null or missing path, so such requests fall through to the image in the
            // request data.
            if (File.Exists(path))
            {
                // The file is added to the user's image library before the profile stores the
                // path.
                this.EvteFen.LibraryPackageManager.AddFileToUserLibrary(LibraryPackageType.Images, path);
                return applicationProfile.SetActionImage(actionName, stateName, path);
            }
            // The decoded image is disposed once SetActionImage returns, so the profile gets it
            // only for the duration of that call.
            using (BitmapImage image = request.GetImage())
            {
                return applicationProfile.SetActionImage(actionName, stateName, image);
            }
        }
    }
}
