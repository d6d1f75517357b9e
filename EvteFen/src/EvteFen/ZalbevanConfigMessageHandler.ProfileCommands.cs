namespace EvteFen
{
   using System;
   using System.Dynamic;
   using System.IO;
   using System.Linq;

   public partial class ZalbevanConfigMessageHandler : EvteFenMessageHandler
   {
      /// <summary>
      /// The LINQ sequences are deferred, so they are only enumerated when the result is
      /// serialized, not here. Macros merges the display groups of both commands and adjustments,
      /// drops duplicates and sorts them.
      /// </summary>
      private Object GetMacroList(ZalbevanMessageRequest data)
      {
         // ExpandoObject lets the properties below be added dynamically. They are serialized under
         // these property names.
         Object result = new ExpandoObject();

         var applicationProfile = this.GetApplicationProfile(data);

         // Build distinct macro list. It should not take be a many milliseconds because even a complex macro can have max hundreds of commands
         ((dynamic)result).Macros = applicationProfile.MacroCommands.Select(x => x.DisplayGroup).Concat(applicationProfile.MacroAdjustments.Select(x => x.DisplayGroup)).Distinct().OrderBy(x => x);

         ((dynamic)result).MacroCommands = applicationProfile.MacroCommands.OrderBy(x => x.DisplayName);

         ((dynamic)result).MacroAdjustments = applicationProfile.MacroAdjustments.OrderBy(x => x.DisplayName);

         return result;
      }

      // Return full macro action data
      private Object GetMacro(ZalbevanMessageRequest data)
      {
         var applicationProfile = this.GetApplicationProfile(data);

         // Get action name
         var actionName = data.GetMacroName();

         // Return macro data
         return applicationProfile.GetMacroAction(actionName);
      }

      /// <summary>
      /// A null or empty result is turned into an error rather than an empty array, so the client
      /// never receives an empty list from here.
      /// </summary>
      private Object GetMacros(ZalbevanMessageRequest data)
      {
         var applicationProfile = this.GetApplicationProfile(data);

         var actionNames = data.GetDataAsStringArray();

         // Return macro data
         var macros = applicationProfile.GetMacroActions(actionNames);
         if (!macros.IsNullOrEmpty())
         {
            return macros.ToArray();
         }

         throw new ZalbevanException(Tr.SelectedMacrosNotAvailable, ZalbevanErrorCodes.SendMessageError);
      }

      /// <summary>
      /// Only plugin actions that are commands are accepted here. Adjustments go through
      /// CreateProfileAdjustment. A null result from the profile is reported as the command already
      /// existing.
      /// </summary>
      private Object CreateProfileCommand(ZalbevanMessageRequest data)
      {
         // Get profile
         var applicationProfile = this.GetApplicationProfile(data);

         // Get command name and parameter
         var actionName = data.GetActionName();
         var parameterName = data.GetParameterName();

         // Get display, description & default group name
         var displayName = data.GetDisplayName();
         var description = data.GetDescription();
         var optionalGroupName = data.GetOptionalGroupName();
         var optionalSuperGroupName = data.GetOptionalSuperGroupName();

         // Get original command (e.g. to resolve the parameters)
         var command = this.EvteFen.PluginManager.GetPluginAction(actionName);
         if ((command == null) || !command.IsCommand)
         {
            throw new ZalbevanException(Tr.CannotFindPluginCommand, ZalbevanErrorCodes.SendMessageError);
         }

         // Get plugin name
         var actionString = new ActionString(actionName);

         // Create new command
         return applicationProfile.CreateProfileCommand(actionString.PluginName, command, parameterName, displayName, description, optionalGroupName, optionalSuperGroupName) ?? throw new ZalbevanException(Tr.ProfileCommandAlreadyExists, ZalbevanErrorCodes.ConfigMissingDataError);
      }

      private Object DeleteProfileCommand(ZalbevanMessageRequest data)
      {
         // Get profile
         var applicationProfile = this.GetApplicationProfile(data);

         // Get command name
         var actionName = data.GetActionName();

         // Delete command
         return applicationProfile.DeleteProfileCommand(actionName);
      }

      /// <summary>
      /// A null parameter means the command keeps its name. A non-null parameter renames it, and
      /// the collision check below runs before anything is modified, so a clash leaves the command
      /// unchanged.
      /// </summary>
      private Object ModifyProfileCommand(ZalbevanMessageRequest data)
      {
         // Get profile
         var applicationProfile = this.GetApplicationProfile(data);

         // Get command name and parameter
         var actionName = data.GetActionName();
         var parameterName = data.GetOptionalActionParameter();

         // Get display, description & group name
         var displayName = data.GetDisplayName();
         var description = data.GetDescription();
         var optionalGroupName = data.GetOptionalGroupName();

         // Rename only if it does not already exist
         if (parameterName != null)
         {
            var actionString = new ActionString(actionName);
            // The collision key is the new full name: the same plugin and action with the new
            // parameter.
            var actionFullName = ActionString.ToString(actionString.PluginName, actionString.ActionName, parameterName);
            if (applicationProfile.ProfileCommandExists(actionFullName))
            {
               throw new ZalbevanException(Tr.ProfileCommandAlreadyExists, ZalbevanErrorCodes.ConfigMissingDataError);
            }
         }

         // A null result from the profile is reported as a failed modification.
         return applicationProfile.ModifyProfileCommand(actionName, displayName, description, optionalGroupName, parameterName) ?? throw new ZalbevanException(Tr.ModifyDataFailed, ZalbevanErrorCodes.SendMessageError);
      }

      private Object MoveProfileCommand(ZalbevanMessageRequest data)
      {
         // Get profile
         var applicationProfile = this.GetApplicationProfile(data);

         // Get command name
         var actionName = data.GetActionName();

         // Get group name
         var optionalGroupName = data.GetGroupName();

         // Rename
         return applicationProfile.MoveProfileCommand(actionName, optionalGroupName, null);
      }

      /// <summary>
      /// Only non-command plugin actions are accepted. When the action has a reset, a matching
      /// profile command named with the reset prefix plus the display name is created first. A
      /// reset command that already exists under that name is left as it is.
      /// </summary>
      private Object CreateProfileAdjustment(ZalbevanMessageRequest data)
      {
         // Get profile
         var applicationProfile = this.GetApplicationProfile(data);

         // Get command name and parameter
         var actionName = data.GetActionName();
         var parameterName = data.GetParameterName();

         // Get display, description & group name
         var displayName = data.GetDisplayName();
         var description = data.GetDescription();
         var optionalGroupName = data.GetOptionalGroupName();
         var optionalSuperGroupName = data.GetOptionalSuperGroupName();

         // Get original command (adjustment, e.g. to resolve the parameters)
         var command = this.EvteFen.PluginManager.GetPluginAction(actionName);
         if (command == null || command.IsCommand)
         {
            throw new ZalbevanException(Tr.CannotFindPluginAdjustment, ZalbevanErrorCodes.SendMessageError);
         }

         // Get plugin name
         var actionString = new ActionString(actionName);

         // Create reset command
         if (command.HasReset)
         {
            var resetActionName = ActionString.ToString(actionString.PluginName, command.GetResetActionName());
            var resetCommand = this.EvteFen.PluginManager.GetPluginAction(resetActionName);
            // The reset command is only created when the profile has none under that name, so
            // repeating the request does not add a second reset command.
            if (applicationProfile.GetProfileCommand(resetActionName) == null)
            {
               applicationProfile.CreateProfileCommand(actionString.PluginName, resetCommand, parameterName, Tr.Reset + " " + displayName, description, optionalGroupName, optionalSuperGroupName);
            }
         }

         // Create new adjustment
         return applicationProfile.CreateProfileAdjustment(actionString.PluginName, command, parameterName, displayName, description, optionalGroupName, optionalSuperGroupName, -1) ?? throw new ZalbevanException(Tr.ProfileAdjustmentAlreadyExists, ZalbevanErrorCodes.ConfigMissingDataError);
      }

      private Object DeleteProfileAdjustment(ZalbevanMessageRequest data)
      {
         // Get profile
         var applicationProfile = this.GetApplicationProfile(data);

         // Get adjustment name
         var actionName = data.GetActionName();

         // Delete reset command first
         var actionString = new ActionString(actionName).ToResetAction();
         // The result of this delete is ignored, so an adjustment without a reset command is still
         // deleted.
         applicationProfile.DeleteProfileCommand(actionString.ToString());

         // Delete adjustment
         return applicationProfile.DeleteProfileAdjustment(actionName);
      }

      private Object ModifyProfileAdjustment(ZalbevanMessageRequest data)
      {
         // Get profile
         var applicationProfile = this.GetApplicationProfile(data);

         // Get command name and parameter
         var actionName = data.GetActionName();
         var parameterName = data.GetOptionalActionParameter();

         // Get display, description & group name
         var displayName = data.GetDisplayName();
         var description = data.GetDescription();
         var optionalGroupName = data.GetOptionalGroupName();

         // Rename only if it does not already exist
         if (parameterName != null)
         {
            var actionString = new ActionString(actionName);
            var actionFullName = ActionString.ToString(actionString.PluginName, actionString.ActionName, parameterName);
            if (applicationProfile.ProfileAdjustmentExists(actionFullName))
            {
               throw new ZalbevanException(Tr.ProfileAdjustmentAlreadyExists, ZalbevanErrorCodes.ConfigMissingDataError);
            }
         }

         // Execute modify query
         return applicationProfile.ModifyProfileAdjustment(actionName, displayName, description, optionalGroupName, parameterName);
      }

      private Object MoveProfileAdjustment(ZalbevanMessageRequest data)
      {
         // Get profile
         var applicationProfile = this.GetApplicationProfile(data);

         // Get adjustment name
         var actionName = data.GetActionName();

         // Get group name
         var optionalGroupName = data.GetGroupName();

         // Rename
         return applicationProfile.MoveProfileAdjustment(actionName, optionalGroupName, null);
      }

      /// <summary>
      /// The cast sets all 32 bits of the DeviceType value instead of naming a single defined
      /// value.
      /// </summary>
      private Object GetProfileActionList(ZalbevanMessageRequest data)
      {
         // Get command name
         var actionString = new ActionString(data.GetActionName());

         var plugin = this.GetPlugin(actionString.PluginName);

         // Return parameters
         return plugin.GetActionParameters(actionString.ActionName, (DeviceType)UInt32.MaxValue);
      }

      private Object GetProfileActionData(ZalbevanMessageRequest data)
      {
         // Get command name
         var actionString = new ActionString(data.GetActionName());

         var plugin = this.GetPlugin(actionString.PluginName);

         // Return action metadata
         if (!plugin.TryGetProfileActionData(actionString.ActionName, out var actionData))
         {
            // An action without profile data yields null rather than an error.
            return null;
         }

         // Deep copy is not needed here, since we don't modify these values before they are serialized into JSON and sent to the client!!

         return actionData;
      }

      /// <summary>
      /// Adjustments are looked up first, so a name that matches both an adjustment and a command
      /// resolves to the adjustment. If neither matches, an error is thrown.
      /// </summary>
      private Object GetProfileAction(ZalbevanMessageRequest data)
      {
         var applicationProfile = this.GetApplicationProfile(data);

         var actionName = data.GetActionName();

         // The profile data is the main source of the action data; adjustments are looked up first
         var profileAction = CreateProfileActionModel2(applicationProfile.GetProfileAdjustment(actionName));
         if (profileAction == null)
         {
            // Return single command
            var profileCommand = CreateProfileActionModel2(applicationProfile.GetProfileCommand(actionName));
            if (profileCommand == null)
            {
               throw new ZalbevanException(Tr.CannotFindPluginProfileActionProfile.Format((Object)actionName), ZalbevanErrorCodes.SendMessageError);
            }

            return profileCommand;
         }

         // If we have reset command
         var profileActionReset = profileAction.ResetCommandName.IsNullOrEmpty() ? null : applicationProfile.GetProfileCommand(profileAction.ResetCommandName);
         // A reset name that is empty, or that has no command in this profile, yields the
         // adjustment alone rather than an error.
         if (profileActionReset == null)
         {
            //Return single action
            return profileAction;
         }

         // Adjustment type is reported by the original action only, the reset action only is likely a command
         // to reflect the type of the original action on the client
         profileActionReset.ProfileActionType = profileAction.ProfileActionType;
         // When the adjustment's reset command exists, the response is a two-element array with
         // the adjustment first and the reset command second. Otherwise it is a single model, so
         // callers must handle both shapes.
         return new ProfileActionModel[]
         {
            profileAction,
            CreateProfileActionModel2(profileActionReset)
         };
      }

      private Object CreateProfileCommandGroup(ZalbevanMessageRequest data)
      {
         // Get profile
         var applicationProfile = this.GetApplicationProfile(data);

         // Get group and super group name
         var groupName = data.GetGroupName();
         var superGroupName = data.GetSuperGroupName();

         // Create group
         return applicationProfile.CreateProfileGroup(groupName, superGroupName);
      }

      private Object DeleteProfileCommandGroup(ZalbevanMessageRequest data)
      {
         // Get profile
         var applicationProfile = this.GetApplicationProfile(data);

         // Get group and super group name
         var groupName = data.GetGroupName();
         var superGroupName = data.GetSuperGroupName();

         // Delete group
         return applicationProfile.DeleteProfileGroup(groupName, superGroupName);
      }

      private Object RenameProfileCommandGroup(ZalbevanMessageRequest data)
      {
         // Get profile
         var applicationProfile = this.GetApplicationProfile(data);

         // Get group and super group name
         var groupName = data.GetGroupName();
         var superGroupName = data.GetSuperGroupName();
         var newName = data.GetNewName();

         // Rename group
         return applicationProfile.RenameProfileGroup(groupName, superGroupName, newName);
      }

      /// <summary>
      /// A missing image is returned as an empty string, never as null.
      /// </summary>
      private Object GetProfileActionImage(ZalbevanMessageRequest data)
      {
         // Get profile
         var applicationProfile = this.GetApplicationProfile(data);

         // Get command name and parameter
         var actionName = data.GetActionName();
         var stateName = data.GetStateName();

         var bitmapImage = applicationProfile.GetActionImage(actionName, stateName);

         return bitmapImage?.ToBase64String() ?? "";
      }

      /// <summary>
      /// A path to an existing file takes precedence and is copied into the user library before the
      /// profile refers to it. File.Exists returns false for a null path, so a missing path falls
      /// through to the image data in the message.
      /// </summary>
      private Object SetProfileActionImage(ZalbevanMessageRequest data)
      {
         // Get profile
         var applicationProfile = this.GetApplicationProfile(data);

         // Get command name and parameter
         var actionName = data.GetActionName();
         var stateName = data.GetStateName();

         // Get file path
         var path = data.GetParameterString(Constants.FilePathQueryKey, null);

         // Save image from path
         if (File.Exists(path))
         {
            // Copy UI icon file from external storage to user assets
            this.EvteFen.LibraryPackageManager.AddFileToUserLibrary(LibraryPackageType.ProfilesDb, path);

            return applicationProfile.SetActionImage(actionName, stateName, path);
         }

         // Otherwise try Image data parameter
         using var bitmapImage = data.GetImage(Constants.InMessageImageQueryKey);

         // The bitmap is disposed when this method returns, after SetActionImage has run.
         return applicationProfile.SetActionImage(actionName, stateName, bitmapImage);
      }

      /// <summary>
      /// Every entry is checked before the profile is loaded or anything is written, so one bad
      /// entry fails the whole request and no state image changes. An empty array is also rejected.
      /// </summary>
      private Object SetProfileActionStateImages(ZalbevanMessageRequest data)
      {
         var filesStateImages = data.GetDataAsArray<StateImageInfo>();
         if (filesStateImages.Length == 0)
         {
            throw new ZalbevanException("No changes detected!!!", ZalbevanErrorCodes.ConfigInvalidDataError);
         }

         foreach (var stateImage in filesStateImages)
         {
            if (stateImage.StateName.IsNullOrEmpty())
            {
               throw new ZalbevanException("No state name!!!", ZalbevanErrorCodes.ConfigInvalidDataError);
            }

            // A decodable base64 image is required for every entry, even one that also has a file
            // path. In that case the second pass uses the file and never uses the decoded bitmap.
            if (!stateImage.Image.IsNullOrEmpty() && BitmapImage.TryCreateFromBase64String(stateImage.Image, out var bitmapImage))
            {
               stateImage.BitmapImage = bitmapImage;
            }
            else
            {
               throw new ZalbevanException("No input!!!", ZalbevanErrorCodes.ConfigInvalidDataError);
            }

            if (!stateImage.FilePath.IsNullOrEmpty())
            {
               if (!File.Exists(stateImage.FilePath))
               {
                  throw new ZalbevanException($"File ({stateImage.FilePath}) does not exist!!!", ZalbevanErrorCodes.ConfigInvalidDataError);
               }
            }
         }

         // Get profile
         var applicationProfile = this.GetApplicationProfile(data);

         // Get command name and parameter
         var actionName = data.GetActionName();

         // Second pass. For each state, a file path takes precedence over the decoded image, and
         // the file is copied into the user library before it is assigned.
         foreach (var stateImage in filesStateImages)
         {
            if (!stateImage.FilePath.IsNullOrEmpty())
            {
               // Copy UI icon file from external storage to user assets
               this.EvteFen.LibraryPackageManager.AddFileToUserLibrary(LibraryPackageType.ProfilesDb, stateImage.FilePath);

               applicationProfile.SetActionImage(actionName, stateImage.StateName, stateImage.FilePath);
            }
            else
            {
               applicationProfile.SetActionImage(actionName, stateImage.StateName, stateImage.BitmapImage);
            }
         }

         // The result is only reached when every entry has been applied. Any failure before that
         // is thrown, never returned as false.
         return true;
      }

      private Object DeleteProfileActionImage(ZalbevanMessageRequest data)
      {
         // Get profile
         var applicationProfile = this.GetApplicationProfile(data);

         // Get command name and parameter
         var actionName = data.GetActionName();
         var stateName = data.GetStateName();

         return applicationProfile.DeleteActionImage(actionName, stateName);
      }

      private Object GetProfileActionColor(ZalbevanMessageRequest data)
      {
         // Get profile
         var applicationProfile = this.GetApplicationProfile(data);

         // Get command name and parameter
         var actionName = data.GetActionName();
         var stateName = data.GetStateName();

         return applicationProfile.GetActionColor(actionName, stateName);
      }

      private Object SetProfileActionColor(ZalbevanMessageRequest data)
      {
         // Get profile
         var applicationProfile = this.GetApplicationProfile(data);

         // Get command name and parameter
         var actionName = data.GetActionName();
         var stateName = data.GetStateName();

         var color = data.GetRequiredParameterUInt32(Constants.ColorQueryKey);

         return applicationProfile.SetActionColor(actionName, stateName, color);
      }

      private Object DeleteProfileActionColor(ZalbevanMessageRequest data)
      {
         // Get profile
         var applicationProfile = this.GetApplicationProfile(data);

         // Get command name and parameter
         var actionName = data.GetActionName();
         var stateName = data.GetStateName();

         return applicationProfile.DeleteActionColor(actionName, stateName);
      }

      // Get the RGB color palette
      private Object GetRgbColorPalette(ZalbevanMessageRequest data)
      {
         // Return RGB color palette
         return RgbColorPalette.Instance;
      }

      // Get profile action metadata
      private Object GetProfileActionMetadata(ZalbevanMessageRequest data)
      {
         var applicationProfile = this.GetApplicationProfile(data);

         var actionName = data.GetActionName();
         var metadataName = data.GetMetadataName();

         // Metadata is stored as a JSON string and parsed back into a generic object here.
         var actionMetadata = applicationProfile.GetActionMetadata(actionName, metadataName);
         if (actionMetadata == null)
         {
            // It's ok if this data doesn't exist; just return null
            return null;
         }

         // Missing metadata and unparseable metadata both return null, so the client cannot tell
         // them apart.
         if (!JsonHelpers.TryDeserializeAnyObject<Object>(actionMetadata, out var parsedObject))
         {
            // If deserialization fails, just return null
            return null;
         }

         return parsedObject;
      }

      // Set profile action metadata
      private Object SetProfileActionMetadata(ZalbevanMessageRequest data)
      {
         var applicationProfile = this.GetApplicationProfile(data);

         var actionName = data.GetActionName();
         var metadataName = data.GetMetadataName();

         String serializedObject = null;
         // The whole request data is serialized as the metadata value. serializedObject starts as
         // null because it is passed by ref.
         if (!JsonHelpers.TrySerializeAnyObject(data.Data, ref serializedObject))
         {
            throw new ZalbevanException("Failed to serialize action metada!!!", ZalbevanErrorCodes.InvalidParameterError);
         }

         return applicationProfile.SetActionMetadata(actionName, metadataName, serializedObject);
      }

      // Delete profile action metadata
      private Object DeleteProfileActionMetadata(ZalbevanMessageRequest data)
      {
         var applicationProfile = this.GetApplicationProfile(data);

         var actionName = data.GetActionName();
         var metadataName = data.GetMetadataName();

         return applicationProfile.DeleteActionMetadata(actionName, metadataName);
      }
   }
}
