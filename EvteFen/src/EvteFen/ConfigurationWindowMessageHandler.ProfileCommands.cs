/*
 * Handles configuration-window requests that edit one application profile's macros, profile
 * commands, adjustments, command groups and action images. Each handler resolves the target
 * profile with GetApplicationProfile, reads its arguments from the request, hands the edit to
 * ApplicationProfile and returns that result as a plain object, throwing ZalbevanException where a
 * missing or failed result must reach the caller as an error. Adjustments that have a reset action
 * are paired with a profile command: creation adds the reset command when the profile lacks it,
 * deletion removes it first, and reading returns both models together.
 */
#nullable enable

using System;
using System.Dynamic;
using System.IO;
using System.Linq;

namespace EvteFen {
    public partial class ConfigurationWindowMessageHandler: EvteFenMessageHandler
    {
        /// <summary>
        /// With the "copy" parameter true (it defaults to false), the macro is duplicated into the
        /// group and CopyMacroAction's result is returned. Otherwise the nested conditional turns
        /// the boolean move result into the macro name on success or null on failure.
        /// </summary>
        private object MoveMacroCommand(ZalbevanMessageRequest request) {
            var macroName = request.GetMacroName();
            var appProfile = this.GetApplicationProfile(request);

            return request.GetParameterBoolean("copy", false) ? appProfile.CopyMacroAction(macroName, request.GetGroupName()) :
                   appProfile.MoveMacroCommand(macroName, request.GetGroupName()) ? macroName : null;
        }

        private object ModifyMacroCommand(ZalbevanMessageRequest request) {
            var appProfile = this.GetApplicationProfile(request);
            var macroName = request.GetMacroName();
            var profileMacroCommand = request.GetDataAsObject<ApplicationProfileMacroCommand>();

            return appProfile.ModifyMacroCommand(macroName, profileMacroCommand);
        }

        /// <summary>
        /// Same flow as ModifyMacroCommand, except the payload is read as
        /// ApplicationProfileMacroMultiCommand before it goes to the profile's ModifyMacroCommand.
        /// </summary>
        private object ModifyMacroMultiCommand(ZalbevanMessageRequest request) {
            var appProfile = this.GetApplicationProfile(request);
            var macroName = request.GetMacroName();
            var profileMacroCommand = request.GetDataAsObject<ApplicationProfileMacroMultiCommand>();

            return appProfile.ModifyMacroCommand(macroName, profileMacroCommand);
        }

        /// <summary>
        /// The name is created before the data is applied, and it is returned whatever
        /// ModifyMacroAdjustment reports. CreateMacroAdjustment2 is the variant that deletes the
        /// new entry and throws when the modify step returns false.
        /// </summary>
        private object CreateMacroAdjustment(ZalbevanMessageRequest request) {
            var appProfile = this.GetApplicationProfile(request);
            var profileMacroAdjustment = request.GetDataAsObject<ApplicationProfileMacroAdjustment>();

            var macroName = appProfile.CreateMacroAdjustment();
            appProfile.ModifyMacroAdjustment(macroName, profileMacroAdjustment);
            return macroName;
        }

        /// <summary>
        /// Delegates to CreateMacro2 with "Action" as the middle part of the action string, so the
        /// reply's actionName combines the generic plugin name, "Action" and the generated macro
        /// name.
        /// </summary>
        private object CreateMacroAdjustment2(ZalbevanMessageRequest request) {
            var appProfile = this.GetApplicationProfile(request);

            return this.CreateMacro2<ApplicationProfileMacroAdjustment>(
                request,
                appProfile,
                "Action",
                appProfile.CreateMacroAdjustment,
                appProfile.ModifyMacroAdjustment
            );
        }

        private object DeleteMacroAdjustment(ZalbevanMessageRequest request) {
            var appProfile = this.GetApplicationProfile(request);
            var macroName = request.GetMacroName();

            return appProfile.DeleteMacroAdjustment(macroName);
        }

        /// <summary>
        /// Same copy-or-move choice as MoveMacroCommand, and the copy branch uses the same
        /// CopyMacroAction call; only the move branch is adjustment-specific.
        /// </summary>
        private object MoveMacroAdjustment(ZalbevanMessageRequest request) {
            var macroName = request.GetMacroName();
            var groupName = request.GetGroupName();
            var appProfile = this.GetApplicationProfile(request);

            return request.GetParameterBoolean("copy", false) ? appProfile.CopyMacroAction(macroName, groupName) :
                   appProfile.MoveMacroAdjustment(macroName, groupName) ? macroName : null;
        }

        private object ModifyMacroAdjustment(ZalbevanMessageRequest request) {
            var appProfile = this.GetApplicationProfile(request);
            var macroName = request.GetMacroName();
            var profileMacroAdjustment = request.GetDataAsObject<ApplicationProfileMacroAdjustment>();

            return appProfile.ModifyMacroAdjustment(macroName, profileMacroAdjustment);
        }

        /// <summary>
        /// Groups are addressed by name only, so the old and new names are passed straight through
        /// and the profile's result is the reply.
        /// </summary>
        private object RenameMacroGroup(ZalbevanMessageRequest request) {
            var appProfile = this.GetApplicationProfile(request);
            var oldName = request.GetOldName();
            var newName = request.GetNewName();

            return appProfile.RenameMacroGroup(oldName, newName);
        }

        private object DeleteMacroGroup(ZalbevanMessageRequest request) {
            var appProfile = this.GetApplicationProfile(request);
            var groupName = request.GetGroupName();

            return appProfile.DeleteMacroGroup(groupName);
        }

        /// <summary>
        /// An ExpandoObject gives the reply three named members. The group names from commands and
        /// adjustments are merged, deduplicated and sorted: command groups [B, A] with adjustment
        /// groups [A, C] give [A, B, C]. All three members are deferred LINQ queries, so they are
        /// evaluated only when the result is enumerated.
        /// </summary>
        private object GetMacroList(ZalbevanMessageRequest request) {
            var appProfile = this.GetApplicationProfile(request);

            dynamic result = new ExpandoObject();

            result.rootMacroGroupAssignedNames = (appProfile.MacroCommands.Select(x => x.GroupName).Concat(appProfile.MacroAdjustments.Select(x => x.GroupName))).Distinct().OrderBy(x => x);

            result.commands = appProfile.MacroCommands.OrderBy(x => x.DisplayName);

            result.adjustments = appProfile.MacroAdjustments.OrderBy(x => x.DisplayName);

            return result;
        }

        private object GetMacro(ZalbevanMessageRequest request) {
            var appProfile = this.GetApplicationProfile(request);

            return appProfile.GetMacroAction(request.GetMacroName());
        }

        /// <summary>
        /// The request data is a list of macro names looked up together.
        /// </summary>
        private object GetMacros(ZalbevanMessageRequest request) {
            var appProfile = this.GetApplicationProfile(request);
            var macroNames = request.GetDataAsStringArray();

            var macroActions = appProfile.GetMacroActions(macroNames);

            // A null or empty lookup becomes a CommonRequestFailed exception instead of an empty
            // reply; otherwise the actions are copied into an array.
            return !macroActions.IsNullOrEmpty() ? macroActions.ToArray() : throw new ZalbevanException("Action(s) not found", ZalbevanErrorCodes.CommonRequestFailed);
        }

        /// <summary>
        /// Generic create-then-fill path shared by the typed create handlers. The payload is
        /// checked before createMacroFunction runs, so a bad request throws without adding anything
        /// to the profile. If modifyMacroFunction returns false, the name just created is passed to
        /// DeleteMacroAction before the exception is thrown.
        /// </summary>
        private object CreateMacro2<TMacro>(
            ZalbevanMessageRequest request,
            ApplicationProfile appProfile,
            String name,
            Func<string> createMacroFunction,
            Func<string, TMacro, bool> modifyMacroFunction) where TMacro : ApplicationProfileMacro {
            var wrapper = request.GetDataAsObject<MacroActionModel<TMacro>>();

            // Both a null wrapper and a wrapper without a Macro end here with
            // DeviceManagerInvalidParameter.
            var macro = wrapper?.Macro ?? throw new ZalbevanException("Macro failed to create", ZalbevanErrorCodes.DeviceManagerInvalidParameter);

            var customName = createMacroFunction();

            if (!modifyMacroFunction(customName, wrapper.Macro)) {
                appProfile.DeleteMacroAction(customName);
                throw new ZalbevanException("Failed to modify macro data", ZalbevanErrorCodes.DontReportMe);
            }

            // The full action string is needed because the icon is stored under it rather than
            // under the bare macro name; the reply carries both forms.
            var macroName = ActionString.ToString(
                CommonStrings.GenericPluginName,
                name,
                customName
            );

            // The icon is optional, and without one the macro is still returned as created.
            if (wrapper.ActionIcon != null) {
                appProfile.SetActionIcon(macroName, wrapper.ActionIcon);
            }

            return new { macroName = customName, actionName = macroName };
        }

        /// <summary>
        /// The action must exist in the plugin manager and be a command; both checks run before the
        /// profile changes. The plugin name comes from parsing actionName, and a null result from
        /// the profile is turned into a CommonResultListIsEmpty exception.
        /// </summary>
        private object CreateProfileCommand(ZalbevanMessageRequest request) {
            var appProfile = this.GetApplicationProfile(request);
            string actionName = request.GetActionName();
            string parameterName = request.GetParameterName();
            string displayName = request.GetDisplayName();
            string description = request.GetDescription();
            string groupName = request.GetOptionalGroupName();
            string superGroupName = request.GetOptionalSuperGroupName();

            var pluginAction = this.EvteFen.PluginManager.GetPluginAction(actionName);

            if (pluginAction == null || !pluginAction.IsCommand) {
                throw new ZalbevanException("Command action with given action name not found", ZalbevanErrorCodes.CommonRequestFailed);
            }

            ActionString actionString = new(actionName);

            return appProfile.CreateProfileCommand(actionString.PluginName,
                                                   pluginAction,
                                                   parameterName,
                                                   displayName,
                                                   description,
                                                   groupName,
                                                   superGroupName) ?? throw new ZalbevanException("Command creation failed", ZalbevanErrorCodes.CommonResultListIsEmpty);
        }

        private object DeleteProfileCommand(ZalbevanMessageRequest request) {
            var appProfile = this.GetApplicationProfile(request);
            string actionName = request.GetActionName();

            return appProfile.DeleteProfileCommand(actionName);
        }

        /// <summary>
        /// A new parameter changes the command's identity, so the would-be name is built from the
        /// old name's plugin and action parts plus the new parameter. If a command already exists
        /// under it, the call throws before anything is changed. The computed name is used only for
        /// that check; the profile receives the old name and the parameter.
        /// </summary>
        private object ModifyProfileCommand(ZalbevanMessageRequest request) {
            var appProfile = this.GetApplicationProfile(request);
            string oldActionName = request.GetActionName();
            string displayName = request.GetDisplayName();
            string description = request.GetDescription();
            string groupName = request.GetOptionalGroupName();
            string parameterName = request.GetOptionalActionParameter();
            string actionName = null;

            if (parameterName != null) {
                ActionString oldActionString = new(oldActionName);
                actionName = ActionString.ToString(oldActionString.PluginName, oldActionString.ActionName, parameterName);

                if (appProfile.ProfileCommandExists(actionName)) {
                    throw new ZalbevanException($"Command acttion with parameter already exists", ZalbevanErrorCodes.CommonResultListIsEmpty);
                }
            }

            // A null result from the profile is reported as CommonRequestFailed.
            var result = appProfile.ModifyProfileCommand(oldActionName, displayName, description, groupName, parameterName) ?? throw new ZalbevanException("Command modification failed", ZalbevanErrorCodes.CommonRequestFailed);

            return result;
        }

        private object MoveProfileCommand(ZalbevanMessageRequest request) {
            var appProfile = this.GetApplicationProfile(request);
            var actionName = request.GetActionName();
            var groupName = request.GetGroupName();

            return appProfile.MoveProfileCommand(actionName, groupName);
        }


        /// <summary>
        /// Unknown actions and command actions are both rejected with the same message, because
        /// only non-command actions can back an adjustment. The plugin name is taken from the
        /// parsed action string and reused for the reset command and the adjustment.
        /// </summary>
        private object CreateProfileAdjustment(ZalbevanMessageRequest request) {
            PluginAction pluginAction;
            var appProfile = this.GetApplicationProfile(request);
            var actionName = request.GetActionName();
            var parameter = request.GetParameterName();
            var displayName = request.GetDisplayName();
            var description = request.GetDescription();
            var groupName = request.GetOptionalGroupName();
            var superGroupName = request.GetOptionalSuperGroupName();

            if ((pluginAction = this.EvteFen.PluginManager.GetPluginAction(actionName)) == null) {
                throw new ZalbevanException("Action with given action name not found", ZalbevanErrorCodes.CommonRequestFailed);
            }

            if (pluginAction.IsCommand) {
                throw new ZalbevanException("Action with given action name not found", ZalbevanErrorCodes.CommonRequestFailed);
            }

            var actionString = new ActionString(actionName);

            // For an action with a reset, the reset action name is built from the plugin name and
            // GetResetActionName(). A command for it is created first, with "Reset " before the
            // display name and the same parameter, description and groups, but only when the
            // profile has no command under that name. The creation result is not checked; only the
            // adjustment's null result throws.
            if (pluginAction.HasReset) {
                var resetAction = ActionString.ToString(actionString.PluginName, pluginAction.GetResetActionName());
                var resetPluginAction = this.EvteFen.PluginManager.GetPluginAction(resetAction);

                if (appProfile.GetProfileCommand(resetAction) == null) {
                    appProfile.CreateProfileCommand(actionString.PluginName,
                                                    resetPluginAction,
                                                    parameter,
                                                    "Reset " + displayName,
                                                    description,
                                                    groupName,
                                                    superGroupName);
                }
            }

            var result = appProfile.CreateProfileAdjustment(actionString.PluginName,
                                                            pluginAction,
                                                            parameter,
                                                            displayName,
                                                            description,
                                                            groupName,
                                                            superGroupName) ?? throw new ZalbevanException("Adjustment creation failed", ZalbevanErrorCodes.CommonResultListIsEmpty);

            return result;
        }

        /// <summary>
        /// The reset form of the action name, from ToResetAction, is deleted as a profile command
        /// before the adjustment itself. It is deleted whether or not the adjustment had a reset,
        /// its result is ignored, and the reply is the adjustment deletion result alone.
        /// </summary>
        private object DeleteProfileAdjustment(ZalbevanMessageRequest request) {
            var appProfile = this.GetApplicationProfile(request);
            var actionName = request.GetActionName();

            ActionString pluginActionWithPrmAndReset = new ActionString(actionName).ToResetAction();
            appProfile.DeleteProfileCommand(pluginActionWithPrmAndReset.ToString());

            return appProfile.DeleteProfileAdjustment(actionName);
        }

        /// <summary>
        /// Same collision check as ModifyProfileCommand, tested against adjustments. Unlike the
        /// command version, a null result from the profile is returned as is rather than thrown.
        /// </summary>
        private object ModifyProfileAdjustment(ZalbevanMessageRequest request) {
            var appProfile = this.GetApplicationProfile(request);
            var oldActionName = request.GetActionName();
            var displayName = request.GetDisplayName();
            var description = request.GetDescription();
            var groupName = request.GetOptionalGroupName();
            var parameterName = request.GetOptionalActionParameter();
            string actionName = null;

            if (parameterName != null) {
                ActionString oldActionString = new(oldActionName);
                actionName = ActionString.ToString(oldActionString.PluginName, oldActionString.ActionName, parameterName);

                if (appProfile.ProfileAdjustmentExists(actionName)) {
                    throw new ZalbevanException($"Adjustment with parameter already exists", ZalbevanErrorCodes.CommonResultListIsEmpty);
                }
            }

            return appProfile.ModifyProfileAdjustment(oldActionName, displayName, description, groupName, parameterName);
        }

        private object MoveProfileAdjustment(ZalbevanMessageRequest request) {
            var appProfile = this.GetApplicationProfile(request);
            var actionName = request.GetActionName();
            var groupName = request.GetGroupName();

            return appProfile.MoveProfileAdjustment(actionName, groupName);
        }

        /// <summary>
        /// Served from the plugin, not the profile: the plugin is found by the parsed plugin name
        /// and asked for the action's parameters across DeviceType.All.
        /// </summary>
        private object GetProfileActionList(ZalbevanMessageRequest request) {
            var actionString = new ActionString(request.GetActionName());
            var plugin = GetPlugin(actionString.PluginName);

            return plugin.GetActionParameters(actionString.ActionName, DeviceType.All);
        }

        private object GetProfileActionData(ZalbevanMessageRequest request) {
            var actionString = new ActionString(request.GetActionName());
            var plugin = GetPlugin(actionString.PluginName);

            // A plugin without data for the action yields null.
            return plugin.TryGetProfileActionData(actionString.ActionName, out var data) ? data : null;
        }

        /// <summary>
        /// Lookup order is the generic TryGetProfileAction, then adjustments, then commands, and
        /// the first match wins. An adjustment whose reset command is found comes back as a
        /// two-element array [adjustment, reset command], so callers must accept either one model
        /// or an array.
        /// </summary>
        private object GetProfileAction(ZalbevanMessageRequest request) {
            var appProfile = this.GetApplicationProfile(request);
            string actionName = request.GetActionName();
            ApplicationProfileAction profileAction;

            if (appProfile.TryGetProfileAction(actionName, out profileAction)) {
                return new ProfileActionModel(profileAction);
            }

            // The is-pattern fails when CreateActionModel gives null or another type, which lets
            // the search fall through to commands.
            if (CreateActionModel(appProfile.GetProfileAdjustment(actionName)) is ProfileActionModel profileAdjustment) {
                ApplicationAction resetProfileCommand = profileAdjustment.ResetCommandName.IsNullOrEmpty() ? null : appProfile.GetProfileCommand(profileAdjustment.ResetCommandName);

                if (resetProfileCommand == null) {
                    return profileAdjustment;
                }

                // The adjustment's ProfileActionType is assigned to the object GetProfileCommand
                // returned before its model is built, so both models in the array carry the same
                // type.
                resetProfileCommand.ProfileActionType = profileAdjustment.ProfileActionType;

                return new ProfileActionModel[] { profileAdjustment, CreateActionModel(resetProfileCommand) };
            }

            // When neither an adjustment nor a command matches, the exception names the requested
            // action.
            return CreateActionModel(appProfile.GetProfileCommand(actionName)) is ProfileActionModel profileCommand
                ? profileCommand
                : throw new ZalbevanException($"Action with a name {actionName} not found. Action is neither a command nor an adjustment", ZalbevanErrorCodes.CommonRequestFailed);
        }

        /// <summary>
        /// Command groups are identified by the pair of group and supergroup names; delete and
        /// rename below use the same pair.
        /// </summary>
        private object CreateProfileCommandGroup(ZalbevanMessageRequest request) {
            var appProfile = this.GetApplicationProfile(request);
            var groupName = request.GetGroupName();
            var superGroupName = request.GetSuperGroupName();

            return appProfile.CreateProfileGroup(groupName, superGroupName);
        }

        private object DeleteProfileCommandGroup(ZalbevanMessageRequest request) {
            var appProfile = this.GetApplicationProfile(request);
            var groupName = request.GetGroupName();
            var superGroupName = request.GetSuperGroupName();

            return appProfile.DeleteProfileGroup(groupName, superGroupName);
        }

        private object RenameProfileCommandGroup(ZalbevanMessageRequest request) {
            var appProfile = this.GetApplicationProfile(request);
            var groupName = request.GetGroupName();
            var superGroupName = request.GetSuperGroupName();
            var newName = request.GetNewName();

            return appProfile.RenameProfileGroup(groupName, superGroupName, newName);
        }

        private object GetProfileActionImage(ZalbevanMessageRequest request) {
            var appProfile = this.GetApplicationProfile(request);
            string actionName = request.GetActionName();
            string stateName = request.GetStateName();

            // A missing image becomes an empty string rather than null, so the reply is always a
            // string.
            return appProfile.GetActionImage(actionName, stateName)?.ToBase64String() ?? "";
        }

        /// <summary>
        /// A "FilePath" naming an existing file takes priority: the file is first added to the user
        /// library as a Backup package, then the image is set from that path. File.Exists is false
        /// for a null or empty path, so those requests use the inline "Image" parameter instead.
        /// </summary>
        private object SetProfileActionImage(ZalbevanMessageRequest request) {
            var appProfile = this.GetApplicationProfile(request);
            string actionName = request.GetActionName();
            string stateName = request.GetStateName();
            var filePath = request.GetParameterString("FilePath");

            if (File.Exists(filePath)) {
                this.EvteFen.LibraryPackageManager.AddFileToUserLibrary(LibraryPackageType.Backup, filePath);

                return appProfile.SetActionImage(actionName, stateName, filePath);
            }

            // The using declaration disposes the bitmap when the method returns, after
            // SetActionImage has used it.
            using var bitmapImage = request.GetImage("Image");

            return appProfile.SetActionImage(actionName, stateName, bitmapImage);
        }
    }
}
