/*
 * Handles the web-socket requests that edit a profile's macros, profile commands and adjustments,
 * their groups, and each action's images, colours and metadata. Nearly every handler first
 * resolves the target profile from the request with GetApplicationProfile, reads its named
 * parameters, hands the work to that profile and returns its result to the client. Plugin actions
 * are looked up by their full action name through the plugin manager, and ActionString splits that
 * name into its plugin and action parts. An adjustment with a reset is paired with a profile
 * command: creating the adjustment adds that command when it is missing, deleting the adjustment
 * deletes it, and reading the adjustment returns both.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Dynamic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using WebSocketSharp.Server;

namespace EvteFen
{
    public partial class ZalbevanWebSocketServer
    {
        #region Private Methods
        [WebSocketServerMethod]
        private Object ModifyMacroAdjustment(WebSocketRequest request)
        {
            ApplicationProfile profile = this.GetApplicationProfile(request);

            String macroName = request.GetMacroName();
            // The adjustment's new settings arrive as the request data, deserialised into a macro
            // adjustment object.
            ApplicationProfileMacroAdjustment adjustment = request.GetDataAsObject<ApplicationProfileMacroAdjustment>();

            return profile.ModifyMacroAdjustment(macroName, adjustment);
        }

        [WebSocketServerMethod]
        private Object RenameMacroGroup(WebSocketRequest request)
        {
            ApplicationProfile profile = this.GetApplicationProfile(request);

            String oldGroupName = request.GetOldName();
            String newGroupName = request.GetNewName();

            return profile.RenameMacroGroup(oldGroupName, newGroupName);
        }

        [WebSocketServerMethod]
        private Object DeleteMacroGroup(WebSocketRequest request)
        {
            ApplicationProfile profile = this.GetApplicationProfile(request);

            String groupName = request.GetGroupName();

            return profile.DeleteMacroGroup(groupName);
        }

        [WebSocketServerMethod]
        private Object GetMacroList(WebSocketRequest request)
        {
            // The ExpandoObject lets the three lists be returned under named properties without a
            // dedicated model type.
            dynamic macroList = new ExpandoObject();
            ApplicationProfile profile = this.GetApplicationProfile(request);
            // Group names come from both commands and adjustments, so a group that holds only
            // adjustments is listed too. Distinct drops names found in both, and the rest are
            // sorted. For example, command groups B and A and adjustment group B give A, B.
            macroList.MacroGroups = profile.MacroCommands.Select(x => x.GroupName).Concat(profile.MacroAdjustments.Select(x => x.GroupName)).Distinct().OrderBy(x => x);
            macroList.MacroCommands = profile.MacroCommands.OrderBy(x => x.DisplayName);
            macroList.MacroAdjustments = profile.MacroAdjustments.OrderBy(x => x.DisplayName);

            return macroList;
        }

        [WebSocketServerMethod]
        private Object GetMacro(WebSocketRequest request)
        {
            ApplicationProfile profile = this.GetApplicationProfile(request);

            String macroName = request.GetMacroName();

            return profile.GetMacroAction(macroName);
        }

        [WebSocketServerMethod]
        private Object GetMacros(WebSocketRequest request)
        {
            ApplicationProfile profile = this.GetApplicationProfile(request);

            String[] macroNames = request.GetDataAsStringArray();
            List<ApplicationProfileMacro> macros = profile.GetMacroActions(macroNames);
            // A null or empty list is rejected as a bad parameter instead of being returned as an
            // empty array.
            if (macros.IsNullOrEmpty())
            {
                throw new ZalbevanException("Get Macro Requires Array Data", ZalbevanErrorCodes.BadParameter);
            }

            return macros.ToArray();
        }

        [WebSocketServerMethod]
        private Object CreateProfileCommand(WebSocketRequest request)
        {
            ApplicationProfile profile = this.GetApplicationProfile(request);

            String actionName = request.GetActionName();
            String paramName = request.GetParameterName();
            String displayName = request.GetDisplayName();
            String description = request.GetDescription();
            String groupName = request.GetOptionalGroupName();
            String superGroupName = request.GetOptionalSuperGroupName();

            // The full action name is looked up across the loaded plugins. An unknown name and an
            // adjustment are both rejected, so only plugin commands can become profile commands.
            PluginAction action = this.evteFen.PluginManager.GetPluginAction(actionName);
            if (action == null || action.IsCommand == false)
            {
                throw new RequestException("Action Command Not Found", ZalbevanErrorCodes.BadParameter);
            }

            // Only the plugin part of the name is used, to tell the profile which plugin the new
            // command belongs to.
            ActionString actionString = new ActionString(actionName);

            // A null result from the profile becomes a bad-operation error, so the client gets
            // either the created result or an exception.
            return profile.CreateProfileCommand(actionString.PluginName, action, paramName, displayName, description, groupName, superGroupName)
                ?? throw new RequestException("Failed To Create Profile Action", ZalbevanErrorCodes.BadOperation);
        }

        [WebSocketServerMethod]
        private Object DeleteProfileCommand(WebSocketRequest request)
        {
            ApplicationProfile profile = this.GetApplicationProfile(request);

            String actionName = request.GetActionName();

            return profile.DeleteProfileCommand(actionName);
        }

        [WebSocketServerMethod]
        private Object ModifyProfileCommand(WebSocketRequest request)
        {
            ApplicationProfile profile = this.GetApplicationProfile(request);

            String actionName = request.GetActionName();
            String displayName = request.GetDisplayName();
            String description = request.GetDescription();
            String groupName = request.GetOptionalGroupName();
            String parameterName = request.GetOptionalActionParameter();

            ActionString actionString = new ActionString(actionName);

            // When a new parameter is given, the name the command would have after the change is
            // rebuilt from the plugin, the action and that parameter. If a command of that name
            // already exists, the change is refused, which keeps command names unique.
            if (parameterName != null && profile.ProfileCommandExists(ActionString.ToString(actionString.PluginName, actionString.ActionName, parameterName)) == true)
            {
                throw new RequestException("Action Already Exists With That Parameter Already Exists", ZalbevanErrorCodes.BadOperation);
            }

            String error = profile.ModifyProfileCommand(actionName, displayName, description, groupName, parameterName);
            // A null result is reported as a failed modification; any other string goes back to
            // the client.
            if (error == null)
            {
                throw new RequestException("Failed To Modify Profile Action", ZalbevanErrorCodes.BadParameter);
            }

            return error;
        }

        [WebSocketServerMethod]
        private Object MoveProfileCommand(WebSocketRequest request)
        {
            ApplicationProfile profile = this.GetApplicationProfile(request);

            String actionName = request.GetActionName();
            String groupName = request.GetGroupName();

            return profile.MoveProfileCommand(actionName, groupName, null);
        }

        [WebSocketServerMethod]
        private Object CreateProfileAdjustment(WebSocketRequest request)
        {
            ApplicationProfile profile = this.GetApplicationProfile(request);

            String actionName = request.GetActionName();
            String paramName = request.GetParameterName();
            String displayName = request.GetDisplayName();
            String description = request.GetDescription();
            String groupName = request.GetOptionalGroupName();
            String superGroupName = request.GetOptionalSuperGroupName();

            // An unknown name and a command both give the same error, so only adjustments get past
            // these checks.
            PluginAction action = this.evteFen.PluginManager.GetPluginAction(actionName);
            if (action == null)
            {
                throw new RequestException("Action Name Not Found", ZalbevanErrorCodes.BadParameter);
            }
            if (action.IsCommand)
            {
                throw new RequestException("Action Name Not Found", ZalbevanErrorCodes.BadParameter);
            }

            ActionString actionString = new ActionString(actionName);

            // An adjustment with a reset needs a matching profile command. The reset's name is
            // built from the plugin and the reset action with no parameter, and a command is
            // created only when the profile has none of that name yet.
            if (action.HasReset == true)
            {
                String resetActionName = ActionString.ToString(actionString.PluginName, action.GetResetActionName(), null);
                PluginAction resetAction = this.evteFen.PluginManager.GetPluginAction(resetActionName);
                if (profile.GetProfileCommand(resetActionName) == null)
                {
                    // The reset command takes the adjustment's display name with an "[Internal] "
                    // prefix, so for the display name Volume it shows as "[Internal] Volume".
                    profile.CreateProfileCommand(actionString.PluginName, resetAction, paramName, "[Internal] " + displayName, description, groupName, superGroupName);
                }
            }

            // The reset command is made before the adjustment, so it stays in the profile even
            // when this call then fails.
            return profile.CreateProfileAdjustment(actionString.PluginName, action, paramName, displayName, description, groupName, superGroupName)
                ?? throw new RequestException("Failed To Create Profile Adjustment", ZalbevanErrorCodes.BadOperation);
        }

        [WebSocketServerMethod]
        private Object DeleteProfileAdjustment(WebSocketRequest request)
        {
            ApplicationProfile profile = this.GetApplicationProfile(request);

            String actionName = request.GetActionName();

            // The paired reset command's name is derived from the adjustment's name, and that
            // command is deleted first. This runs whether or not such a command exists, and its
            // result is ignored, so only the adjustment's deletion is reported.
            ActionString resetAction = new ActionString(actionName).ToResetAction();
            profile.DeleteProfileCommand((resetAction).ToString());

            return profile.DeleteProfileAdjustment(actionName);
        }

        [WebSocketServerMethod]
        private Object ModifyProfileAdjustment(WebSocketRequest request)
        {
            ApplicationProfile profile = this.GetApplicationProfile(request);

            String actionName = request.GetActionName();
            String displayName = request.GetDisplayName();
            String description = request.GetDescription();
            String groupName = request.GetOptionalGroupName();
            String parameterName = request.GetOptionalActionParameter();

            ActionString actionString = new ActionString(actionName);

            // Same uniqueness check as for commands, but against the profile's adjustments.
            if (parameterName != null && profile.ProfileAdjustmentExists(ActionString.ToString(actionString.PluginName, actionString.ActionName, parameterName)) == true)
            {
                throw new RequestException("Action Already Exists With That Parameter Already Exists", ZalbevanErrorCodes.BadOperation);
            }

            return profile.ModifyProfileAdjustment(actionName, displayName, description, groupName, parameterName);
        }

        [WebSocketServerMethod]
        private Object MoveProfileAdjustment(WebSocketRequest request)
        {
            ApplicationProfile profile = this.GetApplicationProfile(request);

            String actionName = request.GetActionName();
            String groupName = request.GetGroupName();

            return profile.MoveProfileAdjustment(actionName, groupName, null);
        }

        [WebSocketServerMethod]
        private Object GetProfileActionList(WebSocketRequest request)
        {
            // The plugin is found from the plugin part of the action name. Its parameters for the
            // action part are listed for all device types.
            ActionString actionString = new ActionString(request.GetActionName());
            Plugin plugin = this.GetPlugin(actionString.PluginName);

            return plugin.GetActionParameters(actionString.ActionName, DeviceType.All);
        }

        [WebSocketServerMethod]
        private Object GetProfileActionData(WebSocketRequest request)
        {
            ActionString actionString = new ActionString(request.GetActionName());
            Plugin plugin = this.GetPlugin(actionString.PluginName);

            // Returns null instead of failing when the plugin has no profile action data for that
            // action.
            return plugin.TryGetProfileActionData(actionString.ActionName, out PluginProfileActionData profileActionData) ? profileActionData : null;
        }

        [WebSocketServerMethod]
        private Object GetProfileAction(WebSocketRequest request)
        {
            ApplicationProfile profile = this.GetApplicationProfile(request);

            String actionName = request.GetActionName();

            // Profile Adjustment
            ProfileActionModel profileAdjustment = this.CreateActionModel(profile.GetProfileAdjustment(actionName));
            // Adjustments are searched before commands, so when both share a name the adjustment
            // wins. An adjustment whose reset command name resolves to an existing command is
            // returned together with it as a two-element array, adjustment first; otherwise the
            // adjustment is returned alone.
            if (profileAdjustment != null)
            {
                ApplicationAction resetCommand = profileAdjustment.ResetCommandName.IsNullOrEmpty() ? null : profile.GetProfileCommand(profileAdjustment.ResetCommandName);
                if (resetCommand == null)
                {
                    return profileAdjustment;
                }

                // The reset command takes the adjustment's profile action type before its model is
                // built, so the client sees both entries as the same kind.
                resetCommand.ProfileActionType = profileAdjustment.ProfileActionType;
                return new ProfileActionModel[] { profileAdjustment, this.CreateActionModel(resetCommand) };
            }

            // Profile Command
            ProfileActionModel profileCommand = this.CreateActionModel(profile.GetProfileCommand(actionName));
            if (profileCommand != null)
            {
                return profileCommand;
            }

            throw new ZalbevanException($"Action Not Found: {actionName}", ZalbevanErrorCodes.BadParameter);
        }

        [WebSocketServerMethod]
        private Object CreateProfileCommandGroup(WebSocketRequest request)
        {
            ApplicationProfile profile = this.GetApplicationProfile(request);

            // A group is addressed by its own name together with its super group's name, and the
            // rename and delete handlers below address it the same way.
            String groupName = request.GetGroupName();
            String superGroupName = request.GetSuperGroupName();

            return profile.CreateProfileGroup(groupName, superGroupName);
        }

        [WebSocketServerMethod]
        private Object DeleteProfileCommandGroup(WebSocketRequest request)
        {
            ApplicationProfile profile = this.GetApplicationProfile(request);

            String groupName = request.GetGroupName();
            String superGroupName = request.GetSuperGroupName();

            return profile.DeleteProfileGroup(groupName, superGroupName);
        }

        [WebSocketServerMethod]
        private Object RenameProfileCommandGroup(WebSocketRequest request)
        {
            ApplicationProfile profile = this.GetApplicationProfile(request);

            String groupName = request.GetGroupName();
            String superGroupName = request.GetSuperGroupName();
            String newName = request.GetNewName();

            return profile.RenameProfileGroup(groupName, superGroupName, newName);
        }

        [WebSocketServerMethod]
        private Object GetProfileActionImage(WebSocketRequest request)
        {
            ApplicationProfile profile = this.GetApplicationProfile(request);

            String actionName = request.GetActionName();
            String paramName = request.GetStateName();

            // A missing image gives an empty string instead of null, so the client always receives
            // a string.
            return profile.GetActionImage(actionName, paramName)?.ToBase64String() ?? "";
        }

        [WebSocketServerMethod]
        private Object SetProfileActionImage(WebSocketRequest request)
        {
            ApplicationProfile profile = this.GetApplicationProfile(request);

            String actionName = request.GetActionName();
            String stateName = request.GetStateName();

            // Image as a file
            String imagePath = request.GetParameterString(Constants.ImagePath);
            // A path to an existing file is used first: the file is added to the user's base
            // library, and the image is then set by its path. A missing or empty path fails
            // File.Exists and falls through to the base64 image.
            if (File.Exists(imagePath))
            {
                this.evteFen.LibraryPackageManager.AddFileToUserLibrary(LibraryPackageType.BaseLibrary, imagePath);
                return profile.SetActionImage(actionName, stateName, imagePath);
            }

            // Image as a base64 string 
            using var image = request.GetImage(Constants.Image);
            // The decoded image is disposed when the method returns, after the profile has been
            // given it.
            return profile.SetActionImage(actionName, stateName, image);
        }

        [WebSocketServerMethod]
        private Object SetProfileActionStateImages(WebSocketRequest request)
        {
            ApplicationProfile profile = this.GetApplicationProfile(request);

            String actionName = request.GetActionName();
            StateImageEntry[] stateImageModels = request.GetDataAsArray<StateImageEntry>();

            // Validate the stuff
            if (stateImageModels.Length == 0)
            {
                throw new RequestException("Set Profile Action State Images Requires An Array Data", ZalbevanErrorCodes.BadParameter);
            }

            // Every entry is checked before any image is changed, so one bad entry leaves all of
            // the action's images as they were.
            foreach (var stateImageModel in stateImageModels)
            {
                if (stateImageModel.StateName.IsNullOrEmpty())
                {
                    throw new RequestException("Set Profile Action State Images Invalid State Name", ZalbevanErrorCodes.BadParameter);
                }
                // The base64 image is required and decoded even for entries that also name a file.
                // The decoded bitmap is kept on the entry for the second pass.
                if (stateImageModel.Image.IsNullOrEmpty() == true || BitmapImage.TryCreateFromBase64String(stateImageModel.Image, out BitmapImage bitmapImage) == false)
                {
                    throw new RequestException("Set Profile Action State Images Invalid Image Content", ZalbevanErrorCodes.BadParameter);
                }
                stateImageModel.BitmapImage = bitmapImage;

                // Null and empty paths both mean that no file is given; any other path must name
                // an existing file.
                switch (stateImageModel.FilePath)
                {
                    case null:
                        break;
                    case "":
                        break;

                    default:
                        if (!File.Exists(stateImageModel.FilePath))
                        {
                            throw new RequestException($"The value of 'stateImages/filePath' parameter is not an existing file: {stateImageModel.FilePath}.", ZalbevanErrorCodes.BadParameter);
                        }
                        break;
                }
            }

            // apply the changes
            foreach (var stateImageModel in stateImageModels)
            {
                // An entry with a file path is stored by that path, after the file is added to the
                // user library. Any other entry is stored as its decoded bitmap.
                if (stateImageModel.FilePath is null or "")
                {
                    profile.SetActionImage(actionName, stateImageModel.StateName, stateImageModel.BitmapImage);
                }
                else
                {
                    this.evteFen.LibraryPackageManager.AddFileToUserLibrary(LibraryPackageType.BaseLibrary, stateImageModel.FilePath);
                    profile.SetActionImage(actionName, stateImageModel.StateName, stateImageModel.FilePath);
                }
            }

            // Returns true once every entry has been applied; the results of the individual
            // SetActionImage calls are not checked.
            return true;
        }

        [WebSocketServerMethod]
        private Object DeleteProfileActionImage(WebSocketRequest request)
        {
            ApplicationProfile profile = this.GetApplicationProfile(request);

            String actionName = request.GetActionName();
            String paramName = request.GetStateName();

            return profile.DeleteActionImage(actionName, paramName);
        }

        [WebSocketServerMethod]
        private Object GetProfileActionColor(WebSocketRequest request)
        {
            ApplicationProfile profile = this.GetApplicationProfile(request);

            String actionName = request.GetActionName();
            String paramName = request.GetStateName();

            return profile.GetActionColor(actionName, paramName);
        }

        [WebSocketServerMethod]
        private Object SetProfileActionColor(WebSocketRequest request)
        {
            ApplicationProfile profile = this.GetApplicationProfile(request);

            String actionName = request.GetActionName();
            String paramName = request.GetStateName();
            // The colour is read as an unsigned 32-bit value and stored for the given state of the
            // action.
            UInt32 color = request.GetRequiredParameterUInt32(Constants.Color);

            return profile.SetActionColor(actionName, paramName, color);
        }

        [WebSocketServerMethod]
        private Object DeleteProfileActionColor(WebSocketRequest request)
        {
            ApplicationProfile profile = this.GetApplicationProfile(request);

            String actionName = request.GetActionName();
            String paramName = request.GetStateName();

            return profile.DeleteActionColor(actionName, paramName);
        }

        [WebSocketServerMethod]
        private Object GetRgbColorPalette(WebSocketRequest request)
        {
            // Returns the shared palette instance; the request is not read.
            return RgbColorPalette.Instance;
        }

        [WebSocketServerMethod]
        private Object GetProfileActionMetadata(WebSocketRequest request)
        {
            ApplicationProfile profile = this.GetApplicationProfile(request);

            String actionName = request.GetActionName();
            String metadataName = request.GetMetadataName();

            // Metadata is stored as a JSON string and parsed back into an object for the response.
            // A missing entry and text that cannot be parsed both give null.
            string jsonString = profile.GetActionMetadata(actionName, metadataName);
            if (jsonString == null)
            {
                return null;
            }

            if (!JsonHelpers.TryDeserializeAnyObject(jsonString, out object jsonObject))
            {
                return null;
            }

            return jsonObject;
        }

        [WebSocketServerMethod]
        private Object SetProfileActionMetadata(WebSocketRequest request)
        {
            ApplicationProfile profile = this.GetApplicationProfile(request);

            String actionName = request.GetActionName();
            String metadataName = request.GetMetadataName();

            String jsonString = null;
            // The request data, whatever its shape, is serialised to a JSON string before it is
            // stored, which is the form GetProfileActionMetadata parses back. If serialisation
            // fails, the request ends with an invalid-value error and nothing is stored.
            if (!JsonHelpers.TrySerializeAnyObject(request.Data, ref jsonString))
            {
                throw new ZalbevanException("Failed to serialize data to a JSON string", ZalbevanErrorCodes.InvalidValueType, null);
            }

            return profile.SetActionMetadata(actionName, metadataName, jsonString);
        }

        [WebSocketServerMethod]
        private Object DeleteProfileActionMetadata(WebSocketRequest request)
        {
            ApplicationProfile profile = this.GetApplicationProfile(request);

            String actionName = request.GetActionName();
            String metadataName = request.GetMetadataName();

            return profile.DeleteActionMetadata(actionName, metadataName);
        }

        [WebSocketServerMethod]
        private Object GetServiceState(WebSocketRequest request)
        {
            // The action parameter is only written to the trace.
            String action = request.GetParameterString(Constants.Action);

            Tracer.Trace($"Service state requested, action: '{action}'");
            // Each request refreshes the tray icon, showing or hiding it according to whether the
            // application is installed.
            this.nativeApi.GetNativeGui().ShowTrayIcon(Helpers.IsZalbevanApplicationInstalled());

            return this.CreateServiceStateModel();
        }

        private Object CreateServiceStateModel()
        {
            // A new model is built from the service on every call, so each reply reflects the
            // current state.
            return new ServiceStateModel(this.evteFen);
        }
        #endregion
    }
}
