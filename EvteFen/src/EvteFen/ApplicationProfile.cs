namespace EvteFen
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    
    using EvteFen.Devices.Zalbevan1Devices;
    using EvteFen = global::Zalbevan.EvteFen;
    
    // This class handles an application profile, which dictates the layout, behaviour and icons of the keys and dials
    // Stores the data and methods necessary to edit actions in the active profile
    // Use this ApplicationProfile object and its properties for all operations that affect both the application profile JSON file and its action icon files
    // Do not call methods of individual classes (e.g. getting and setting an action's icon) to modify the action icon,
    // as will not write the value to the JSON file, causing inconsistencies between the .json file and its icon files

    public class ApplicationProfile : ApplicationProfileInfo, IDisposable
    {
        public const string ProfileIconFileName = "ProfileIcon.png";

        private const string ImageFileExtension = ".png";
        private const string JsonFileExtension = ".json";

        private static readonly string GenericPluginNameReplacement =
            StringResources.Lookup(46439) + CommonStrings.GenericPluginName + StringResources.Lookup(46437);

        private DirectoryInfo _actionIconDirectory;
        private readonly DictionaryNoCase<uint> _actionColors = new DictionaryNoCase<uint>();
        private string _profileDirectoryPath;
        private DictionaryNoCase<string> _profileSettings = new DictionaryNoCase<string>();
        private Dictionary<string, string> _actionImages90;
        private Dictionary<string, string> _actionImages60;
        private Dictionary<string, string> _wheelImages;
        private Dictionary<string, uint> _actionColorsSetting;
        private bool _disposed;

        #region Profile Actions Colors Methods

        // Returns a colour dictionary for all actions with an action color defined
        public Dictionary<string, uint> GetActionColors()
        {
            return _actionColors;
        }

        // Fills the provided colour parameter with the action color attribute in the profile's colour dictionary, corresponding with the provided action name
        // Returns true if the action exists in the colour dictionary, otherwise returns false
        public bool TryGetActionColor(string actionName, string stateName, out uint color)
        {
            var actionNameAndState = GetActionAndStateName(actionName, stateName);
            // A stored colour that fails validation is treated as absent, even though the key
            // exists.
            return _actionColors.TryGetValueSafe(actionNameAndState, out color) && BitmapColor.IsValid(color);
        }
        
        // Returns the colour corresponding to the action colour, or 0 if the action doesn't exist in the profile's colour dictionary
        public uint GetActionColor(string actionName, string stateName)
        {
            return TryGetActionColor(actionName, stateName, out var color) ? color : 0;
        }

        // Adds the action color to the profile's colour dictionary 
        // Saves all the colours to a file and modifies the layout
        public bool SetActionColor(string actionName, string stateName, uint color)
        {
            try
            {
                // Invalid colours are rejected before storage, so the dictionary only gains valid
                // values through this method.
                if (actionName.IsNullOrEmpty() || !BitmapColor.IsValid(color))
                {
                    Tracer.Warning($"Colour value {color} is not a valid color for action '{actionName}'.");
                    return false;
                }

                var actionNameAndState = GetActionAndStateName(actionName, stateName);
                // The key combines action and state, so each state of a multi-state action has its
                // own colour.
                _actionColors[actionNameAndState] = color;
                // Every single change rewrites the whole colour file.
                SaveActionColors();
                OnLayoutModified(ProfileLayout20ItemType.ActionColor, actionName);
                return true;
            }
            catch (Exception e)
            {
                Tracer.Warning(e, $"Unable to set color for action: '{actionName}'.");
                return false;
            }
        }

        // Deletes a given action colour from the profile colour dictionary
        // If the dictionary has been modified, saves all colour data to the file and modifies layout
        public bool DeleteActionColor(string actionName, string stateName)
        {
            if (actionName.IsNullOrEmpty())
            {
                return false;
            }
            
            if (!_actionColors.Remove(GetActionAndStateName(actionName, stateName)))
            {
                return false;
            }
                
            SaveActionColors();
            OnLayoutModified(ProfileLayout20ItemType.ActionColor, actionName);
            return true;
        }
        
        // Removes all action colours that start with the action name (multi-state) from the profile colour dictionary
        // If the dictionary has been modified, saves all colour data to the file and modifies layout
        public bool DeleteActionColors(string actionName)
        {
            if (actionName.IsNullOrEmpty())
            {
                return false;
            }
            // Passing no state yields the bare action name, used as a prefix that matches every
            // state key.
            var actionNameWithoutState = GetActionAndStateName(actionName, null);
            // Nothing matched is still reported as success; only an empty name fails.
            if (_actionColors.RemoveAll(x => x.Key.StartsWithNoCase(actionNameWithoutState)) <= 0)
            {
                return true;
            }
            
            SaveActionColors();
            OnLayoutModified(ProfileLayout20ItemType.ActionColor, actionName);
            return true;
        }
        
        // Loads the action color data from the profile color json file into 
        // the action color dictionary. File format replaces actionType with the service's generic plugin's name.
        // If this file does not exist then the action color dictionary is left unchanged
        // Called during profile initialisation
        private bool LoadActionColors()
        {
            var path = GetActionColorFilePath();
            if (!IoHelpers.FileExists(path))
            {
                return false;
            }
            // The file is only read into memory when it deserialises; a malformed file leaves the
            // current colours unchanged.
            if (!JsonHelpers.TryDeserializeAnyObject<Dictionary<string, uint>>(
                    FixGenericPluginName(IoHelpers.ReadTextFile(path)), out var actionColors))
            {
                return false;
            }

            // Cleared only after a successful read, so a failed load never wipes colours already
            // held.
            _actionColors.Clear();
            _actionColors.AddRange(actionColors);
            return true;
        }
        
        // Returns the dictionary of all colours (with single or multi-state actions) used by the profile, having action names that start with the specified actionName
        public DictionaryNoCase<uint> GetAllActionColors(string actionName)
        {
            var actionColors = new DictionaryNoCase<uint>();
            foreach (var colourItem in _actionColors)
            {
                // Prefix match, so other actions whose names start with the same text are included
                // as well.
                if (colourItem.Key.StartsWithNoCase(actionName))
                {
                    actionColors[colourItem.Key] = colourItem.Value;
                }
            }
            return actionColors;
        }

        // Adds all provided action colours in the provided dictionary into the action colour dictionary
        public bool SetAllActionColors(DictionaryNoCase<uint> actionColors)
        {
            if (actionColors.Count == 0)
            {
                return false;
            }

            var result = true;
            foreach (var colorItem in actionColors)
            {
                // Each call already saves; the final save repeats it, and any single failure makes
                // the result false.
                result &= SetActionColor(colorItem.Key, null, colorItem.Value);
            }
            // A non-short-circuiting & ensures the final save runs even when an earlier set
            // failed.
            return result & SaveActionColors();
        }

        // Deletes all action colours for a given action name
        public bool DeleteAllActionColors(string actionName)
        {
            var actionColors = GetAllActionColors(actionName);
            if (actionColors.Count == 0)
            {
                return false;
            }

            var actionColorRemoved = false;
            foreach (var colourItem in actionColors)
            {
                actionColorRemoved |= _actionColors.Remove(colourItem.Key);
            }

            // The save is skipped when nothing was removed; callers get no layout event from this
            // method.
            return actionColorRemoved && SaveActionColors();
        }

        // Replaces old action name with new action name for all action colours in the profile's colour dictionary
        public bool RenameAllActionColors(string oldActionName, string newActionName)
        {
            var actionColors = GetAllActionColors(oldActionName);
            if (actionColors.Count == 0)
            {
                return false;
            }
            
            var actionColorRemoved = false;
            foreach (var colourItem in actionColors)
            {
                // Replacement is case-insensitive and applies to every occurrence in the key,
                // including state text.
                var key = colourItem.Key.ReplaceNoCase(oldActionName, newActionName);
                var value = colourItem.Value;
                // Remove precedes the assignment so a key whose new name equals the old one is not
                // lost.
                actionColorRemoved |= _actionColors.Remove(colourItem.Key);
                _actionColors[key] = value;
            }

            return actionColorRemoved && SaveActionColors();
        }
        
        #endregion
        
        #region Action Icon Methods
        
        /// <summary>
        /// Created lazily and cached, so it keeps the path from the first call even if the profile
        /// directory changes later.
        /// </summary>
        private DirectoryInfo ActionIconDirectory
            => _actionIconDirectory ??= new DirectoryInfo(Path.Combine(GetProfileDirectoryPath(), "Icons"));

        // Returns the appropriate icon for the action.
        // If the action icon is "hidden" the action should be displayed with no action image, that is, true black image for a key, or no change to dials
        public bool TryGetActionIcon(ActionString actionString, out ActionIcon actionIcon)
        {
            return TryGetActionIcon(actionString.ToString(), out actionIcon);
        }

        // Returns the appropriate icon for the given action name, regardless if the layout uses it or not
        // If the action icon is "hidden" the action should be displayed with no action image, that is, true black image for a key, or no change to dials
        public bool TryGetActionIcon(string actionName, out ActionIcon actionIcon)
        {
            var path = GetActionIconFilePath(actionName);
            return TryReadActionIconFromFile(path, out actionIcon);
        }

        // Reads button states from all files starting with the action's name under "Icon" folder
        public bool TryGetMultiStateActionIcons(string actionName, out Dictionary<string, ActionIcon> actionIcons)
        {
            actionIcons = new Dictionary<string, ActionIcon>();
            var files = GetMultiStateActionIconFileInfos(actionName);
            for (var i = 0; i < files.Length; i++)
            {
                var file = files[i];
                var actionString = new ActionString(Path.GetFileNameWithoutExtension(file.Name));
                // Unreadable state files are skipped rather than failing the whole read.
                if (!TryReadActionIconFromFile(file.FullName, out var actionIcon))
                {
                    continue;
                }

                actionIcons[actionString.ActionState] = actionIcon;
            }

            if (actionIcons.Count > 0)
            {
                return true;
            }
            // An empty result is returned as null with false, not an empty dictionary.
            actionIcons = null;
            return false;
        }

        // Reads an action's icon json data from the file at the supplied path, normalises the data and returns it in ActionIcon format
        private bool TryReadActionIconFromFile(string path, out ActionIcon actionIcon)
        {
            if (JsonHelpers.TryDeserializeAnyObjectFromFile(path, out actionIcon))
            {
                // Every icon read is normalised, so callers never see raw file data.
                actionIcon.Normalize();
                return true;
            }
            return false;
        }

        // Sets the action icon in a given file path, modifies layout
        public bool SetActionIcon(string actionName, ActionIcon actionIcon)
        {
            // Normalised before writing so stored files and values read back agree.
            actionIcon.Normalize();
            var filePath = GetActionIconFilePath(actionName);
            if (!JsonHelpers.SerializeAnyObjectToFile(actionIcon, filePath))
            {
                return false;
            }

            OnLayoutModified(ProfileLayout20ItemType.ActionIcon, actionName);
            return true;
        }

        // Write multi-state icons for an action with each iconName as file name
        public bool SetMultiStateActionIcons(string actionName, Dictionary<string, ActionIcon> actionIcons)
        {
            var result = false;

            // actionName is overwritten with each state in turn, so the final event names the last
            // state written.
            foreach (var actionIcon in actionIcons)
            {
                actionName = ActionString.SetStateName(actionName, actionIcon.Key);
                result |= SetActionIcon(actionName, actionIcon.Value);
            }

            // OnLayoutModified called by SetActionIcon if any saving occurs
            if (result)
            {
                OnLayoutModified(ProfileLayout20ItemType.ActionIcon, actionName);
            }
            return result;
        }
        
        // Deletes an action's icon file
        // Calls a method to delete the action's icon directory if it is empty
        public bool DeleteActionIcon(string actionName)
        {
            // Deletes the icons directory when it becomes empty, and raises the event whether or
            // not the file existed.
            var result = IoHelpers.DeleteFile(GetActionIconFilePath(actionName));
            DeleteActionIconEmptyDirectory();
            OnLayoutModified(ProfileLayout20ItemType.ActionIcon, actionName);
            return result;
        }

        public bool DeleteMultiStateActionIcons(string actionName)
        {
            var filePaths = GetMultiStateActionIconFileInfos(actionName).Select(x => x.FullName);
            var result = true;
            foreach (var filePath in filePaths)
            {
                result &= IoHelpers.DeleteFile(filePath);
            }
            DeleteActionIconEmptyDirectory();
            OnLayoutModified(ProfileLayout20ItemType.ActionIcon, actionName);
            return result;
        }

        private string GetActionIconFileName(string actionName)
        {
            actionName.CheckNullOrEmptyArgument(nameof(actionName));
            // Extract the adjustment required by the actionName passed in
            ServiceStrings.TryExtractAdjustmentAsCommand(ref actionName);

            // Convert invalid path and file name characters into underscores
            var fileName = IoHelpers.ReplaceInvalidFileNameChars(actionName);
            return FixLongFileName(fileName, JsonFileExtension);
        }
        
        private string GetActionIconFilePath(string actionName)
        {
            var fileName = GetActionIconFileName(actionName);
            return ActionIconDirectory.Combine(fileName);
        }

        private FileInfo[] GetMultiStateActionIconFileInfos(string actionName)
        {
            if (!ActionIconDirectory.Exists)
            {
                return Array.Empty<FileInfo>();
            }
            // The state is replaced with a wildcard so one search finds every state's icon file
            // for the action.
            var actionNameMatch = ActionString.SetStateName(actionName, "*");
            var fileName = GetActionIconFileName(actionNameMatch);
            // After encoding, the wildcard is substituted back into a search pattern character,
            // since the file name encoding would otherwise have altered it.
            fileName = fileName.ReplaceNoCase(StringResources.Lookup(58349), StringResources.Lookup(58342));
            return ActionIconDirectory.GetFiles(fileName, SearchOption.TopDirectoryOnly);
        }
        
        // If the action icon directory is empty, delete the directory
        private void DeleteActionIconEmptyDirectory()
        {
            if (ActionIconDirectory.Exists)
            {
                if (IoHelpers.IsDirectoryEmpty(ActionIconDirectory.FullName))
                {
                    IoHelpers.DeleteEmptyDirectory(ActionIconDirectory.FullName);
                }
            }
        }
        
        #endregion

        #region Action Image Methods

        // Returns the BitmapImage corresponding to an action's image
        public BitmapImage GetActionImage(string actionName, string stateName)
        {
            return TryGetActionImage(actionName, stateName, out var image) ? image : null;
        }
        
        // Fills the bitmapImage parameter with the action's image
        // Returns true if the file exists and the image was successfully read from the file, otherwise returns false
        public bool TryGetActionImage(string actionName, out BitmapImage bitmapImage)
        {
            var actionString = new ActionString(actionName);
            return TryGetActionImage(actionString, out bitmapImage);
        }
        
        // Fills the bitmapImage parameter with the ActionString's image
        // Returns true if the file exists and the image was successfully read from the file, otherwise returns false
        public bool TryGetActionImage(ActionString actionString, out BitmapImage bitmapImage)
        {
            // Regenerate actionName using ActionString, to avoid issues with inconsistent delimiters
            var actionName = ActionString.ToString(actionString.PluginName, actionString.ActionName, actionString.ActionParameter);
            return TryGetActionImage(actionName, actionString.ActionState, out bitmapImage);
        }
        
        // Fills the bitmapImage parameter with the profile action's image
        // Returns true if the file exists and the image was successfully read from the file, otherwise returns false
        public bool TryGetActionImage(string actionName, string stateName, out BitmapImage bitmapImage)
        {
            bitmapImage = null;
            try
            {
                // Handle invalid action name passed in as an argument
                if (actionName.IsNullOrEmpty())
                {
                    return false;
                }

                // Gets the full path of the action image file from an action name (if it exists)
                if (!TryGetActionImagePath(actionName, stateName, out var path))
                {
                    return false;
                }

                // Non-existent or invalid image file
                if (!BitmapImage.TryCreateFromFile(path, out bitmapImage))
                {
                    Tracer.Warning($"Unable to get image for action: '{actionName}' from file {path}'.");
                    return false;
                }
                
                // TryCreateFromFile may still succeed with a null image, so the result is checked
                // separately.
                return bitmapImage != null;
            }
            catch (Exception e)
            {
                Tracer.Warning(e, $"Unable to get image for action: '{actionName}'.");
                return false;
            }
        }

        // Sets the action image from a bitmap to a file, modifies layout
        public bool SetActionImage(string actionName, string stateName, BitmapImage image)
        {
            try
            {
                // Handle invalid actionName and image parameters
                if (actionName.IsNullOrEmpty() || image == null)
                {
                    return false;
                }

                // Determines path of action image file to write to
                var imagePath = GetActionImageFilePath(actionName, stateName);
                
                // The layout event is raised only after the file is written; an exception skips it
                // and returns false.
                image.SaveToFile(imagePath);
                OnLayoutModified(ProfileLayout20ItemType.ActionIcon, actionName);
                return true;
            }
            catch (Exception e)
            {
                Tracer.Warning(e, $"Unable to set image for action {actionName}.");
                return false;
            }
        }

        public bool SetActionImage(string actionName, string stateName, string filePath)
        {
            try
            {
                // Handle invalid actionName
                if (actionName.IsNullOrEmpty())
                {
                    return false;
                }

                // Handle invalid file path
                if (!IoHelpers.FileExists(filePath))
                {
                    return false;
                }

                var imagePath = GetActionImageFilePath(actionName, stateName);

                // An existing image for the action is overwritten.
                IoHelpers.CopyFile(filePath, imagePath, true);
                OnLayoutModified(ProfileLayout20ItemType.ActionIcon, actionName);

                return true;
            }
            catch (Exception e)
            {
                Tracer.Warning(e, $"Unable to set image by file path for action {actionName} from file {filePath}.");
                return false;
            }
        }
        
        // Deletes an action image file corresponding by its name if it exists, modifies layout
        public bool DeleteActionImage(string actionName, string stateName)
        {
            // If the method does not receive an action name argument
            if (actionName.IsNullOrEmpty())
            {
                return false;
            }
            
            // If the action does not have an action image
            if (!TryGetActionImagePath(actionName, stateName, out var path))
            {
                // No image means nothing to delete, which counts as success.
                return true;
            }
                
            IoHelpers.DeleteFile(path);

            // The layout event is raised even when deletion failed; the return value reports
            // whether the file is really gone.
            OnLayoutModified(ProfileLayout20ItemType.ActionIcon, actionName);
            
            // Returns true if the file does not exist, indicating the file was deleted successfully
            return IoHelpers.FileExists(path) == false;
        }

        public bool DeleteActionImages(string actionName)
        {
            if (actionName.IsNullOrEmpty())
            {
                return false;
            }

            var dirInfo = new DirectoryInfo(GetActionImageDirectoryPath());
            if (!dirInfo.Exists)
            {
                return true;
            }
            
            var deletedActionImageFileCount = 0;
                
            try
            {
                // Matches every file whose name starts with the encoded action name, so all states
                // of the action are removed; other actions sharing that prefix are removed too.
                var actionFileInfo = dirInfo.EnumerateFiles($"{IoHelpers.ReplaceInvalidFileNameChars(actionName)}*");
                foreach (var fileInfo in actionFileInfo)
                {
                    if (IoHelpers.DeleteFile(fileInfo.FullName))
                    {
                        deletedActionImageFileCount += 1;
                    }
                }
            }
            catch
            {
                // Unable to delete so nothing to do
                return true;
            }
            
            // Listeners are only notified when at least one file was actually removed.
            if (deletedActionImageFileCount > 0)
            {
                OnLayoutModified(ProfileLayout20ItemType.ActionIcon, actionName);
            }
            return true;
        }

        private bool TryGetActionImageDirectoryInfo(out DirectoryInfo directoryInfo)
        {
            directoryInfo = new DirectoryInfo(GetActionImageDirectoryPath());
            return directoryInfo.Exists;
        }
        
        // Returns the path to the profile image directory
        private string GetActionImageDirectoryPath()
        {
            return Path.Combine(GetProfileDirectoryPath(), "Images");
        }
        
        // Returns the action image file path, based on action and state names
        private string GetActionImageFilePathWithoutParameterHashing(string actionName, string stateName)
        {
            actionName = GetActionAndStateName(actionName, stateName);

            // Convert invalid path and file name characters into underscores
            var fileName = IoHelpers.ReplaceInvalidFileNameChars(actionName);
            var fullFileName = FixLongFileName(fileName, ".png");
            return Path.Combine(GetActionImageDirectoryPath(), fullFileName);
        }
        
        // Returns the action image file path, based on action and state names
        // If the action parameter is longer than 100 characters it is replaced by a hash
        private string GetActionImageFilePath(string actionName, string stateName)
        {
            var actionString = new ActionString(actionName);
            
            // Replace the parameter if it is long
            if (actionString.ActionParameter?.Length > 100)
            {
                var pluginName = actionString.PluginName;
                var actionNameLocal = actionString.ActionName;
                var actionParameter = $"{actionString.ActionParameter.GetKnuthHash()}-{actionString.ActionParameter.Length}";
                actionName = ActionString.ToString(pluginName, actionNameLocal, actionParameter);
            }

            return GetActionImageFilePathWithoutParameterHashing(actionName, stateName);
        }
        
        // If there is a saved image for the action, replaces path with its path via parameter
        private bool TryGetActionImagePath(string actionName, string stateName, out string path)
        {
            // The unhashed path is tried first so images saved under the full parameter are still
            // found; the hashed path is the fallback.
            path = GetActionImageFilePathWithoutParameterHashing(actionName, stateName);
            if (File.Exists(path))
            {
                return true;
            }
            
            path = GetActionImageFilePath(actionName, stateName);
            if (File.Exists(path))
            {
                return true;
            }
            
            // No file found for the action
            path = null;
            return false;
        }

        // Returns a dictionary containing all actions with images as BitmapImage in the source directory 
        // The actionName is the key and the value is the BitmapImage containing the full image
        // The actionName may be a compound action with name and parameter, with any file characters encoded
        public DictionaryNoCase<BitmapImage> GetAllActionImages(string actionName)
        {
            var actionImages = new DictionaryNoCase<BitmapImage>();

            foreach (var fileInfo in EnumerateAllActionImages(actionName))
            {
                var actionNameFile = Path.GetFileNameWithoutExtension(fileInfo.Name);
                var bitmapImage = BitmapImage.FromFile(fileInfo.FullName);
                actionImages[actionNameFile] = bitmapImage;
            }
            return actionImages;
        }

        // Adds all provided action images in the provided dictionary to target directory 
        public bool SetAllActionImages(DictionaryNoCase<BitmapImage> actionImages)
        {
            var result = true;

            foreach (var image in actionImages)
            {
                result &= SetActionImage(image.Key, null, image.Value);
            }
            return result;
        }

        // Deletes all action images for a given action name 
        public bool DeleteAllActionImages(string actionName)
        {
            var actionImagesRemoved = false;
            foreach (var fileInfo in EnumerateAllActionImages(actionName))
            {
                actionImagesRemoved |= IoHelpers.DeleteFile(fileInfo.FullName);
            }
            return actionImagesRemoved;
        }

        // Replaces old action image with new action image in profile images folder
        public bool RenameAllActionImageFiles(string oldActionName, string newActionName)
        {
            return RenameAllFiles(oldActionName, newActionName, EnumerateAllActionImages);
        }
        
        private IEnumerable<FileInfo> EnumerateAllActionImages(string actionName) 
        {
            if (!TryGetActionImageDirectoryInfo(out var directoryInfo))
            {
                // No action images folder
                yield break;
            }

            foreach (var fileInfo in EnumerateAllFiles(directoryInfo, actionName, ImageFileExtension))
            {
                yield return fileInfo;
            }
        }

        #endregion
        
        #region Action Metadata Methods

        // Returns true if the metadata file is found
        // Returns metadata as a JSON string in the metadata parameter
        public bool TryGetActionMetadata(string actionName, string metadataName, out string metadata)
        {
            var filePath = GetActionMetadataFilePath(actionName, metadataName);
            metadata = IoHelpers.ReadTextFile(filePath);
            // A missing file reads as null, which is reported as not found.
            return metadata != null;
        }
        
        // Returns metadata as a JSON string, or null if the metadata does not exist
        public string GetActionMetadata(string actionName, string metadataName)
        {
            return TryGetActionMetadata(actionName, metadataName, out var metadata) ? metadata : null;
        }
        
        // Sets the metadata values using a JSON string
        public bool SetActionMetadata(string actionName, string metadataName, string metadata)
        {
            var filePath = GetActionMetadataFilePath(actionName, metadataName);
            return IoHelpers.WriteTextFile(filePath, metadata);
        }

        // Deletes a specific metadata json file for an action
        public bool DeleteActionMetadata(string actionName, string metadataName)
        {
            var filePath = GetActionMetadataFilePath(actionName, metadataName);
            IoHelpers.DeleteFile(filePath);
            // Always reports success whether or not a file was there.
            return true;
        }
        
        // Deletes all json metadata files for an action
        public bool DeleteActionMetadata(string actionName)
        {
            var actionMetadataDirectory = new DirectoryInfo(GetActionMetadataDirectoryPath());
            if (!actionMetadataDirectory.Exists)
            {
                return true;
            }
            
            // Each subdirectory is a metadata name; the action's file is deleted from each.
            foreach (var actionMetadataSubDirectory in actionMetadataDirectory.EnumerateDirectories())
            {
                var filePath = GetActionMetadataFilePath(actionName, actionMetadataSubDirectory.Name);
                IoHelpers.DeleteFile(filePath);
            }
            return true;
        }
        
        private bool TryGetActionMetadataDirectoryInfo(out DirectoryInfo directoryInfo)
        {
            directoryInfo = new DirectoryInfo(GetActionMetadataDirectoryPath());
            return directoryInfo.Exists;
        }
        
        private string GetActionMetadataDirectoryPath()
        {
            return Path.Combine(GetProfileDirectoryPath(), "Metadata");
        }
        
        private string GetActionMetadataDirectoryPath(string actionName)
        {
            actionName.CheckNullOrEmptyArgument(nameof(actionName));

            actionName = IoHelpers.ReplaceInvalidFileNameChars(actionName);
            return Path.Combine(GetActionMetadataDirectoryPath(), actionName);
        }

        private string GetActionMetadataFilePath(string actionName, string metadataName)
        {
            actionName.CheckNullOrEmptyArgument(nameof(actionName));
            actionName = IoHelpers.ReplaceInvalidFileNameChars(actionName);
            // Metadata files live in one directory per metadata name, each named after the encoded
            // action.
            actionName = FixLongFileName(actionName, ".json");
            return Path.Combine(GetActionMetadataDirectoryPath(metadataName), actionName);
        }

        public IEnumerable<string> EnumerateActionMetadataNames(string actionName)
        {
            actionName.CheckNullOrEmptyArgument(nameof(actionName));
            var metadataFileNameDirectory = new DirectoryInfo(GetActionMetadataDirectoryPath());
            if (!metadataFileNameDirectory.Exists)
            {
                yield break;
            }

            actionName = IoHelpers.ReplaceInvalidFileNameChars(actionName);
            
            // Searches all subdirectories, and each match yields the name of the directory holding
            // it, which is the metadata name.
            foreach (var fileInfo in metadataFileNameDirectory.GetFiles($"{actionName}.json", SearchOption.AllDirectories))
            {
                // Unlike the write path, this pattern is not length-fixed, so long action names
                // shortened by FixLongFileName are not found.
                var directory = Path.GetDirectoryName(fileInfo.FullName);
                directory = Path.GetFileName(directory);

                yield return directory;
            }
        }

        // Returns a list of all ActionMetadataItems in the source directory 
        public List<ActionMetadataItem> GetAllActionMetadata(string actionName)
        {
            var actionMetadata = new List<ActionMetadataItem>();

            foreach (var fileInfo in EnumerateAllActionMetadataFiles(actionName))
            {
                var actionNameFile = Path.GetFileNameWithoutExtension(fileInfo.Name);
                var metadataName = Path.GetFileName(Path.GetDirectoryName(fileInfo.FullName));
                var jsonContent = IoHelpers.ReadTextFile(fileInfo.FullName);

                var item = new ActionMetadataItem(actionNameFile, metadataName, jsonContent);
                actionMetadata.Add(item);
            }
            return actionMetadata;
        }

        // Writes all provided action metadata items to their metadata files
        public bool SetAllActionMetadata(List<ActionMetadataItem> actionMetadata)
        {
            var result = true;

            foreach (var metadataItem in actionMetadata)
            {
                result &= SetActionMetadata(metadataItem.ActionName, metadataItem.MetadataName,
                    metadataItem.JsonContent);
            }

            return result;
        }
        
        // Deletes all action metadata for a given action name 
        public bool DeleteAllActionMetadata(string actionName)
        {
            var actionMetadataRemoved = false;
            foreach (var fileInfo in EnumerateAllActionMetadataFiles(actionName))
            {
                actionMetadataRemoved |= IoHelpers.DeleteFile(fileInfo.FullName);
            }
            return actionMetadataRemoved;
        }

        // Replaces old action metadata with new action metadata in profile metadata folder
        public bool RenameAllActionMetadataFiles(string oldActionName, string newActionName)
        {
            return RenameAllFiles(oldActionName, newActionName, EnumerateAllActionMetadataFiles);
        }

        private IEnumerable<FileInfo> EnumerateAllActionMetadataFiles(string actionName)
        {
            if (!TryGetActionMetadataDirectoryInfo(out var directoryInfo))
            {
                // No action metadata folder
                yield break;
            }

            foreach (var fileInfo in EnumerateAllFiles(
                         directoryInfo,
                         actionName,
                         JsonFileExtension))
            {
                yield return fileInfo;
            }
        }
        
        #endregion

        #region Profile Settings

        // Provides access to the profile settings used by native plugins
        public DictionaryNoCase<string> ProfileSettings
        {
            get => _profileSettings;
            set => _profileSettings = value;
        }

        public Dictionary<string, string> ActionImages90
        {
            get => _actionImages90;
            set => _actionImages90 = value;
        }

        public Dictionary<string, string> ActionImages60
        {
            get => _actionImages60;
            set => _actionImages60 = value;
        }

        public Dictionary<string, string> WheelImages
        {
            get => _wheelImages;
            set => _wheelImages = value;
        }

        public Dictionary<string, uint> ActionColors
        {
            get => _actionColorsSetting;
            set => _actionColorsSetting = value;
        }
        
        #endregion

        public ProfileLayout Layout { get; set; }
        
        public List<ApplicationProfileMacroCommandBase> MacroCommands { get; set; } = new();
        
        public List<ApplicationProfileMacroAdjustment> MacroAdjustments { get; set; } = new();
        
        public List<ApplicationAction> ProfileCommands { get; set; } = new();
        
        public List<ApplicationAction> ProfileAdjustments { get; set; } = new();

        public string ConversionHistory { get; set; }
        
        public string PackageName { get; set; }
        
        public string PackageVersion { get; set; }
        
        #region Events
        
        public event EventHandler<ApplicationProfileChangedEventArgs> Modified;
        
        public event EventHandler<ApplicationProfileLayoutModifiedEventArgs> LayoutModified;
        #endregion
        
        #region Constructors
        
        public ApplicationProfile()
        {
        }

        /// <summary>
        /// The constructor builds a default layout for the device and modes and subscribes to it
        /// through SetLayout.
        /// </summary>
        public ApplicationProfile(
            string name,
            string displayName,
            DeviceType deviceType,
            string applicationName,
            string nativePluginName,
            ApplicationMode[] modes,
            ApplicationProfileFlags profileFlags): base(name, displayName, deviceType, applicationName, nativePluginName, profileFlags)
        {
            // Create default profile layout based on given application mode and device type
            var layout = SupportedDevices.CreateProfileLayout(DeviceType, modes, profileFlags);
            SetLayout(layout);

            LastModifiedTimeUtc = DateTime.UtcNow;
        }

        /// <summary>
        /// Unsubscribes from the previous layout before switching, so only the current layout's
        /// changes trigger saves.
        /// </summary>
        public void SetLayout(ProfileLayout layout)
        {
            if (Layout != null)
            {
                Layout.Modified -= OnLayoutModified;
            }
            
            Layout = layout;
            
            if (layout != null)
            {
                Layout.Modified += OnLayoutModified;
            }
        }
        
        #endregion

        
        #region Profile Methods

        // Gets the profile directory path, based on the profile source directory source (set during the initial profile load from its file), or the default profile directory
        public string GetProfileDirectoryPath() 
            => _profileDirectoryPath ?? GetProfileDirectoryPath(DeviceType, ApplicationName, Name);

        // Returns the full file path to the profile icon
        // Always aligns with the profile directory path
        public string GetProfileIconFilePath() => Path.Combine(GetProfileDirectoryPath(), ProfileIconFileName);

        public bool Modify(string displayName, string description)
        {
            DisplayName = displayName;
            Description = description;
            
            // The event is raised whether or not the save succeeded.
            var result = SaveFile();
            
            if (Modified == null)
            {
                return result;
            }
            
            Modified(this, new ApplicationProfileChangedEventArgs(DeviceType, ApplicationName, Name));

            return result;
        }
        
        public bool HasRequiredPlugin(string pluginName)
        {
            if (HasPlugin(pluginName))
            {
                return true;
            }
            Tracer.Warning($"Plugin '{pluginName}' required by profile '{Name}' is not in use.");
            return false;
        }
        
        public bool HasPlugin(string pluginName)
        {
            return pluginName.EqualsNoCase(NativePluginName)
                   || AdditionalNativePluginNames.ContainsNoCase(pluginName);
        }

        // Adds an additional native plugin to the profile and saves the profile
        public bool AddAdditionalNativePlugin(string pluginName)
        {
            if (!TryAddAdditionalNativePlugin(pluginName))
            {
                return false;
            }

            SaveAfterModify();
            return true;
        }

        // Attempt to add a native plugin to the profile
        private bool TryAddAdditionalNativePlugin(string pluginName)
        {
            // Only add if the plugin name doesn't exist in any form
            if (NativePluginName.EqualsNoCase(pluginName) || AdditionalNativePluginNames.ContainsNoCase(pluginName))
            {
                Tracer.Warning($"Native plugin {pluginName} already exists in profile '{Name}', profile not changed.");
                return false;
            }

            AdditionalNativePluginNames.Add(pluginName);
            return true;
        }
        
        // Remove an additional native plugin from the profile
        public bool RemoveAdditionalNativePlugin(string pluginName)
        {
            // The default plugin can never be removed; the private method repeats this check for
            // bulk updates.
            if (pluginName.EqualsNoCase(ServiceStrings.GetDefaultPluginName()))
            {
                Tracer.Warning("Native plugin cannot be removed from profile.");
                return false;
            }

            // When removal also dropped layout actions, a Layout event is raised so listeners
            // refresh assignments.
            return TryRemoveAdditionalNativePlugin(pluginName, out var actionRemoved)
                   && (!actionRemoved ? SaveAfterModify() : SaveAfterModify(ProfileLayout20ItemType.Layout, Name));
        }

        private bool TryRemoveAdditionalNativePlugin(string pluginName, out bool actionsRemoved)
        {
            actionsRemoved = false;
            if (pluginName.EqualsNoCase(ServiceStrings.GetDefaultPluginName()))
            {
                Tracer.Warning("Profile not changed: Native plugin cannot be removed from profile.");
                return false;
            }

            if (AdditionalNativePluginNames.RemoveNoCase(pluginName) == 0)
            {
                Tracer.Warning($"Profile not changed: native plugin {pluginName} does not exist in profile.");
                return false;
            }

            // Removing a plugin unassigns all its actions from the layout.
            actionsRemoved = Layout.RemovePluginActions(pluginName) > 0;
            return true;
        }

        // Automatically adds all new, additional plugins from the current service instance to the profile
        public void AddAllAdditionalNativePluginsToProfile(EvteFen evteFen)
        {
            // Determines additional native plugin names excluding the default plugin
            var pluginNames = evteFen.PluginManager.GetAdditionalPlugins(DeviceType).Select(x => x.Name);

            foreach (var pluginName in pluginNames)
            {
                if (NativePluginName.EqualsNoCase(pluginName))
                {
                    continue;
                }
                if (AdditionalNativePluginNames.ContainsNoCase(pluginName))
                {
                    continue;
                }
                AdditionalNativePluginNames.Add(pluginName);
            }
            // Saves even when no plugin was added, but does not update LastModifiedTimeUtc.
            SaveFile();
        }
        
        public bool SetAdditionalNativePlugins(string[] pluginNames)
        {
            var modified = false;
            var actionsRemoved = false;
            List<string> removed = new List<string>();
            // Removals are collected first because the loop below changes
            // AdditionalNativePluginNames, which must not be edited while enumerated.
            foreach (var plugin in AdditionalNativePluginNames)
            {
                // Default plugins and plugins still requested are kept.
                if (ServiceStrings.IsDefaultPluginName(plugin) || pluginNames.ContainsNoCase(plugin))
                {
                    continue;
                }

                removed.Add(plugin);
            }
            foreach (var plugin in removed)
            {
                if (!TryRemoveAdditionalNativePlugin(plugin, out var actionRemoved))
                {
                    continue;
                }

                actionsRemoved = actionsRemoved || actionRemoved;
                modified = true;
            }
            foreach (var pluginName in pluginNames)
            {
                if (TryAddAdditionalNativePlugin(pluginName))
                {
                    modified = true;
                }
            }

            // A Layout event is raised only when actions were unassigned; otherwise a plain save,
            // or nothing when unchanged.
            return actionsRemoved ? SaveAfterModify(ProfileLayout20ItemType.Layout, Name)
                : modified ? SaveAfterModify()
                : true;
        }
        
        #endregion

        #region Profile Settings
       
        // Lets a native plugin retrieve any saved profile setting
        // Returns true if the setting exists in the settings dictionary 
        public bool TryGetProfileSetting(string settingName, out string settingValue)
        {            
            return ProfileSettings.TryGetValue(settingName, out settingValue);
        }

        // Lets a native plugin set a profile setting
        public bool SetProfileSetting(string settingName, string settingValue)
        {
            // Every setting change saves the profile but raises no layout event.
            ProfileSettings[settingName] = settingValue;
            SaveAfterModify();

            return true;
        }

        // Lets a native plugin remove a profile setting
        public bool DeleteProfileSetting(string settingName)
        {
            if (ProfileSettings.Remove(settingName))
            {
                SaveAfterModify();
            }

            return true;
        }
        
        #endregion

        #region Macro Methods

        // Returns the corresponding ApplicationProfileMacro
        public T GetMacroAction<T>(string macroName) where T : ApplicationProfileMacro
        {
            if (string.IsNullOrEmpty(macroName))
            {
                Tracer.Warning($"Unable to extract macro {typeof(T).Name}: Macro name is null or empty");
                return null;
            }

            T macro;
            // Only the two list element types are supported; any other T is refused with a
            // warning.
            if (typeof(T) == typeof(ApplicationProfileMacroCommandBase))
            {
                macro = MacroCommands.FirstOrDefault(x => x.Name.EqualsNoCase(macroName)) as T;
            }
            else if (typeof(T) == typeof(ApplicationProfileMacroAdjustment))
            {
                macro = MacroAdjustments.FirstOrDefault(x => x.Name.EqualsNoCase(macroName)) as T;
            }
            else
            {
                Tracer.Warning($"Unable to extract macro {typeof(T).Name}: Macro type is not supported");
                return null;
            }

            if (macro == null)
            {
                Tracer.Warning($"Macro {macroName} of type {typeof(T).Name} cannot be found in the profile.");
            }

            return macro;
        }
        
        public ApplicationProfileMacro GetMacroAction(string macroName)
        {
            if (string.IsNullOrEmpty(macroName))
            {
                Tracer.Warning("Unable to extract macro: Macro name is null or empty");
                return null;
            }
            
            // Commands are searched before adjustments, so a command wins if both share a name.
            var macroFound = MacroCommands.FirstOrDefault(x => x.Name.EqualsNoCase(macroName)) as ApplicationProfileMacro ??
                    MacroAdjustments.FirstOrDefault(x => x.Name.EqualsNoCase(macroName)) as ApplicationProfileMacro;

            if (macroFound == null)
            {
                Tracer.Warning($"Macro {macroName} cannot be found in the profile.");
            }

            return macroFound;
        }
        
        public bool TryGetMacroAction(string macroName, out ApplicationProfileMacro macro)
        {
            macro = GetMacroAction(macroName);
            return macro != null;
        }

        public ApplicationProfileMacroCommandBase GetMacroCommand(string macroName)
            => GetMacroAction<ApplicationProfileMacroCommandBase>(macroName, MacroCommands);

        public ApplicationProfileMacroAdjustment GetMacroAdjustment(string macroName)
            => GetMacroAction<ApplicationProfileMacroAdjustment>(macroName, MacroAdjustments);

        // Returns the ApplicationProfileMacro type in the ApplicationProfileMacro list corresponding to the macroName
        // Generic: Can be either ApplicationProfileMacroAdjustment or ApplicationProfileMacroCommand
        private T GetMacroAction<T>(string actionName, List<T> macroActionList) where T : ApplicationProfileMacro
        {
            if (TryGetMacroAction(actionName, macroActionList, out var macro))
            {
                return macro;
            }

            Tracer.Warning($"Unable to extract macro {actionName}: not found in the {typeof(T).Name} list.");
            return null;
        }
        
        public bool TryGetMacroCommand(string macroName, out ApplicationProfileMacroCommandBase macro)
            => TryGetMacroAction<ApplicationProfileMacroCommandBase>(macroName, MacroCommands, out macro);

        public bool TryGetMacroAdjustment(string macroName, out ApplicationProfileMacroAdjustment macro)
            => TryGetMacroAction<ApplicationProfileMacroAdjustment>(macroName, MacroAdjustments, out macro);
        
        // Returns the ApplicationProfileMacro type and binary result in the ApplicationProfileMacro list corresponding to the macroName
        // Generic: Can be either ApplicationProfileMacroAdjustment or ApplicationProfileMacroCommand
        private bool TryGetMacroAction<T>(string actionName, List<T> macroActionList, out T resultMacro) where T : ApplicationProfileMacro
        {
            resultMacro = macroActionList.FirstOrDefault(x => x.Name.EqualsNoCase(actionName));
            return resultMacro != null;
        }

        // Gets all the macros associated with a group name (vertical group equivalent)
        // Adds macro adjustments to a commands list. Returns merged list
        public List<ApplicationProfileMacro> GetMacrosFromGroup(string groupName)
        {
            var actionsInGroup = new List<ApplicationProfileMacro>();
            actionsInGroup.AddRange(ApplicationProfileActionGroup.GetMacrosFromGroup(MacroCommands, groupName));
            actionsInGroup.AddRange(ApplicationProfileActionGroup.GetMacrosFromGroup(MacroAdjustments, groupName));
            return actionsInGroup;
        }

        // Takes an array of macro names and return a joined list of both ApplicationProfileMacroAdjustment list and ApplicationProfileMacroCommand list. If macro doesn't exist, doesn't add macro.
        public List<ApplicationProfileMacro> GetMacroActions(string[] macroNames)
        {
            var macros = new List<ApplicationProfileMacro>();

            // Return all the macro commands with macro names equal to an item in the macro names list
            macros.AddRange(MacroCommands.Where(x => macroNames.FirstOrDefault(name => name == x.Name) != null));
            // Return all the macro adjustments with macro names equal to an item in the macro names list
            macros.AddRange(MacroAdjustments.Where(x => macroNames.FirstOrDefault(name => name == x.Name) != null));

            return macros;
        }

        public string CreateMacroCommand()
        {
            return AddMacroAction<ApplicationProfileMacroCommandBase>(MacroCommands, new ApplicationProfileMacroCommand());
        }
        
        public string CreateMacroMultiCommand()
        {
            return AddMacroAction<ApplicationProfileMacroCommandBase>(MacroCommands, new ApplicationProfileMacroMultiCommand());
        }

        public string CreateMacroAdjustment()
        {
            return AddMacroAction(MacroAdjustments, new ApplicationProfileMacroAdjustment());
        }

        public string InsertMacroAction(ApplicationProfileMacro macro, string groupName, string superGroupName = null)
        {
            macro.GroupName = groupName;
            if (!string.IsNullOrEmpty(superGroupName))
            {
                macro.SuperGroupName = superGroupName;
            }
            
            // Ensure macro action (name) does not already exist in profile
            if (GetMacroAction(macro.Name) != null)
            {
                macro.Name = Helpers.NewGuid();    
            }
            // Reference macro list -- macro guaranteed not to be null or empty string
            return macro.IsCommand 
                ? AddMacroAction(MacroCommands, macro as ApplicationProfileMacroCommandBase) 
                : AddMacroAction(MacroAdjustments, macro as ApplicationProfileMacroAdjustment);
        }

        private string AddMacroAction<T>(List<T> macroActionList, T newMacroAction) where T : ApplicationProfileMacro
        {
            if (newMacroAction.Name == null)
            {
                Tracer.Error("Invalid action name passed when attempting to add a macro action.");
                return null;
            }

            // Names must be unique across both commands and adjustments.
            if (GetMacroAction(newMacroAction.Name) != null)
            {
                Tracer.Error("A macro action already exists which has the same name.");
                return null;
            }

            // If a macro already has that GroupName and DisplayName, change the new macro display name
            if (macroActionList.Any(x => x.DisplayName.EqualsExactly(newMacroAction.DisplayName) &&
                                         x.GroupName.EqualsExactly(newMacroAction.GroupName)) &&
                !newMacroAction.DisplayName.EqualsExactly(CommonStrings.Reset))
            {
                newMacroAction.DisplayName = StringExtensions.Format(StringResources.Lookup(51914), newMacroAction.DisplayName);
            }

            macroActionList.Add(newMacroAction);
            SaveAfterModify(ProfileLayout20ItemType.Layout, Name);
            return newMacroAction.Name;
        }

        public bool DeleteMacroAction(string macroName)
        {
            // Deletes from both lists; each returns true when nothing is found, so this only fails
            // on unexpected results.
            return DeleteMacroCommand(macroName) && DeleteMacroAdjustment(macroName);
        }
            
        public bool DeleteMacroCommand(string macroName)
        {
            return DeleteMacroAction(macroName, MacroCommands);
        }

        public bool DeleteMacroAdjustment(string macroName)
        {
            return DeleteMacroAction(macroName, MacroAdjustments);
        }

        private bool DeleteMacroAction<T>(string actionName, List<T> macroActionList) where T : ApplicationProfileMacro
        {
            var macro = GetMacroAction(actionName, macroActionList);
            if (macro == null)
            {
                return true;
            }
            // Taken before removal because the macro object is needed to form the name used for
            // image, colour and metadata cleanup.
            var nameWithoutState = macro.GetActionName();

            macroActionList.RemoveAll(x => x.Name.EqualsNoCase(actionName));
            
            // Remove selection from layout if it exists
            DeleteMacroActionFromLayout<T>(actionName);
            
            DeleteActionImages(nameWithoutState);
            DeleteActionColors(nameWithoutState);
            DeleteActionMetadata(nameWithoutState);
            
            SaveAfterModify(ProfileLayout20ItemType.Layout, Name);
            return true;
        }

        private void DeleteMacroActionFromLayout<T>(string actionName) where T : ApplicationProfileMacro
        {
            var nameWithParam = typeof(T) == typeof(ApplicationProfileMacroAdjustment)
                ? ApplicationProfileMacroAdjustment.FullPluginName
                : ApplicationProfileMacroCommandBase.FullPluginName;
            Layout.RemoveActionWithParameter(nameWithParam, actionName);
        }

        // Copies an existing macro action to another group. Returns new macro action name if successful.
        public string CopyMacroAction(string macroName, string groupName)
        {
            var foundMacro = GetMacroAction(macroName);
            
            if (foundMacro != null)
            {
                var newMacro = foundMacro.CreateDeepCopy(true);
                
                newMacro.Name = Helpers.NewGuid();
                return InsertMacroAction(newMacro, groupName);
            }
            return null;
        }

        public bool MoveMacroAction(string macroName, string groupName, string superGroupName = null)
        {
            var macroAction = GetMacroAction(macroName);
            if (macroAction == null)
            {
                return false;
            }

            return macroAction.IsCommand 
                ? MoveMacroCommand(macroName, groupName, superGroupName) 
                : MoveMacroAdjustment(macroName, groupName, superGroupName);
        }
        
        public bool MoveMacroCommand(string macroName, string groupName, string superGroupName = null)
            => MoveMacroAction(MacroCommands, macroName, groupName, superGroupName);

        public bool MoveMacroAdjustment(string macroName, string groupName, string superGroupName = null)
            => MoveMacroAction(MacroAdjustments, macroName, groupName, superGroupName);

        private bool MoveMacroAction<T>(List<T> macroList, string macroName, string groupName, string superGroupName)
            where T : ApplicationProfileMacro
        {
            var foundMacro = GetMacroAction(macroName, macroList);
            if (foundMacro == null)
            {
                return false;
            }

            // Moving to the same group is refused unless a supergroup change is requested.
            if (foundMacro.GroupName.EqualsExactly(groupName) && string.IsNullOrEmpty(superGroupName)) // null supported
            {
                Tracer.Error("Macro action was not moved because it already exists in the target group and there is no change of its supergroup.");
                return false;
            }

            foundMacro.GroupName = groupName;
            if (!string.IsNullOrEmpty(superGroupName))
            {
                foundMacro.SuperGroupName = superGroupName;
            }
            
            SaveAfterModify(ProfileLayout20ItemType.Layout, Name);
            return true;
        }

        // Writes new data into the macro.
        // Macro can't be renamed by this function.
        // Parameters cannot be modified either.
        public bool ModifyMacroCommand(string macroName, ApplicationProfileMacroCommandBase template)
            => ModifyMacroAction(macroName, template, MacroCommands);

        public bool ModifyMacroAdjustment(string macroName, ApplicationProfileMacroAdjustment template)
            => ModifyMacroAction(macroName, template, MacroAdjustments);

        private bool ModifyMacroAction<T>(string macroName, T template, List<T> macroActionList) where T : ApplicationProfileMacro
        {
            var existingMacro = GetMacroAction(macroName, macroActionList);
            if (existingMacro == null)
            {
                return false;
            }

            // A template without any supported operating system is treated as supporting all of them
            if (template.SupportedOs == 0)
            {
                template.SupportedOs = ZalbevanOperatingSystem.All;
            }

            if (existingMacro is ApplicationProfileMacroCommand macroCommand
                && template is ApplicationProfileMacroCommand macroCommandTemplate)
            {
                // Lists are replaced only when both source and target lists exist; a null list on
                // either side leaves the target unchanged.
                CopyListContents<T, string>(macroCommandTemplate.Actions, macroCommand.Actions);
                CopyListContents<T, MacroActionEditorCommand>(macroCommandTemplate.ActionEditorCommands, macroCommand.ActionEditorCommands);
            }
            else if (existingMacro is ApplicationProfileMacroMultiCommand macroMultiCommand
                     && template is ApplicationProfileMacroMultiCommand macroMultiCommandTemplate)
            {
                CopyListContents<T, ApplicationProfileMacroMultiCommandState>(macroMultiCommandTemplate.States, macroMultiCommand.States);
                CopyListContents<T, MacroActionEditorCommand>(macroMultiCommandTemplate.ActionEditorCommands, macroMultiCommand.ActionEditorCommands);
                // Every state needs a name, so empty names are given a GUID.
                foreach (var state in macroMultiCommand.States)
                {
                    if (string.IsNullOrEmpty(state.Name))
                    {
                        state.Name = Helpers.NewGuid();
                    }
                }
            }
            else if (existingMacro is ApplicationProfileMacroAdjustment macroAdjustment
                     && template is ApplicationProfileMacroAdjustment macroAdjustmentTemplate)
            {
                CopyListContents<T, string>(macroAdjustmentTemplate.ActionsBefore, macroAdjustment.ActionsBefore);
                CopyListContents<T, string>(macroAdjustmentTemplate.ActionsLeft, macroAdjustment.ActionsLeft);
                CopyListContents<T, string>(macroAdjustmentTemplate.ActionsRight, macroAdjustment.ActionsRight);
                CopyListContents<T, string>(macroAdjustmentTemplate.ActionsReset, macroAdjustment.ActionsReset);
                CopyListContents<T, MacroActionEditorCommand>(macroAdjustmentTemplate.ActionEditorCommands, macroAdjustment.ActionEditorCommands);
                macroAdjustment.ClickRateLimit = macroAdjustmentTemplate.ClickRateLimit;
            }
            else
            {
                Tracer.Warning("Unexpected macro set data type. Modifications not saved.");
                return false;
            }

            existingMacro.DisplayName = template.DisplayName;
            existingMacro.Description = template.Description;
            existingMacro.GroupName = template.GroupName;
            existingMacro.SuperGroupName = template.SuperGroupName;
            existingMacro.SupportedOs = template.SupportedOs;
            existingMacro.ShowAsSingleAction = template.ShowAsSingleAction;
            // A target list is created when the template has modes, so the copy below is not
            // skipped for a null target.
            if (template.SupportedModes != null)
            {
                existingMacro.SupportedModes ??= new List<string>();
            }
            CopyListContents<T, string>(template.SupportedModes, existingMacro.SupportedModes);

            SaveAfterModify(ProfileLayout20ItemType.ActionIcon, existingMacro.GetActionName());
            return true;
        }
        
        // Renames a macro group.
        // Prerequisites: oldGroupName and newGroupName can't be null or empty string.
        // Works for empty groups.
        // Only vertical groups are supported.
        public bool RenameMacroGroup(string oldGroupName, string newGroupName)
        {
            var renamedCount = 0;
            
            void RenameMacroActions<T>(List<T> macros) where T : ApplicationProfileMacro
            {
                foreach (var item in macros)
                {
                    if (ApplicationProfileActionGroup.RenameGroup(item, oldGroupName, newGroupName))
                    {
                        renamedCount++;
                    }
                }
            }
            
            RenameMacroActions(MacroCommands);
            RenameMacroActions(MacroAdjustments);
            
            if (renamedCount > 0)
            {
                SaveAfterModify(ProfileLayout20ItemType.Layout, Name);
            }
            Tracer.Trace($"{renamedCount} macro items renamed from group '{oldGroupName}' to '{newGroupName}'.");
            return true;
        }
        
        // Delete a macro group.
        // Prerequisites: groupName can't be null or empty string.
        // Does nothing to empty and nonexistent groups (besides making trace output).
        // Only vertical groups are supported.
        public bool DeleteMacroGroup(string groupName)
        {
            var deletedCount = 0;

            void DoMacroActions<T>(List<T> macros) where T : ApplicationProfileMacro
            {
                // Names are captured into a list first so layout removal does not run during the
                // RemoveAll.
                foreach (var actionName in macros.Where(x => ApplicationProfileActionGroup.IsInGroup(x, groupName)).Select(x => x.Name).ToList())
                {
                    DeleteMacroActionFromLayout<T>(actionName);
                }
                // Unlike single macro deletion, images, colours and metadata of the deleted macros
                // are left in place.
                deletedCount += macros.RemoveAll(x => ApplicationProfileActionGroup.IsInGroup(x, groupName));
            }
            
            DoMacroActions(MacroCommands);
            DoMacroActions(MacroAdjustments);
            
            Tracer.Trace($"{deletedCount} items deleted from macro group '{groupName}'.");
            if (deletedCount > 0)
            {
                SaveAfterModify(ProfileLayout20ItemType.Layout, Name);
            }
            return true;
        }
        
        #endregion

        #region Profile Action Methods => Profile Commands & Adjustments
        
        // Check if profile action command exists in the profile
        public bool ProfileCommandExists(string name)
        {
            return ProfileActionExists(name, ProfileCommands);
        }
        
        // Check if profile action adjustment exists in the profile
        public bool ProfileAdjustmentExists(string name)
        {
            return ProfileActionExists(name, ProfileAdjustments);
        }
        
        // Check if profile action exists in profile action command or adjustment lists
        private bool ProfileActionExists(string name, List<ApplicationAction> actions)
        {
            return actions.Any(x => x.Name.EqualsNoCase(name));
        }

        // If profile command or action exists in the profile, returns true with applicationAction as the
        // ApplicationAction. Otherwise returns false.
        public bool TryGetProfileCommand(string name, out ApplicationAction applicationAction)
        {
            applicationAction = GetProfileCommand(name);
            return applicationAction != null;
        }

        // If profile command or action exists in the profile, returns true with applicationAction as the
        // ApplicationAction. Otherwise returns false.
        public bool TryGetProfileAdjustment(string name, out ApplicationAction applicationAction)
        {
            applicationAction = GetProfileAdjustment(name);
            return applicationAction != null;
        }
        
        // If profile command or action exists in the profile, returns true with applicationAction as the
        // ApplicationAction. Otherwise returns false.
        public bool TryGetProfileCommandOrAdjustment(string name, out ApplicationAction applicationAction)
        {
            applicationAction = GetProfileCommand(name) ?? GetProfileAdjustment(name);
            return applicationAction != null;
        }

        // Returns the profile ApplicationAction, given its name
        public ApplicationAction GetProfileCommand(string name)
        {
            return GetProfileAction(name, ProfileCommands);
        }
        
        // Returns the profile ApplicationAction, given its name
        public ApplicationAction GetProfileAdjustment(string name)
        {
            return GetProfileAction(name, ProfileAdjustments);
        }

        private ApplicationAction GetProfileAction(string name, List<ApplicationAction> actions)
        {
            return actions.FirstOrDefault(x => x.Name.EqualsNoCase(name));
        }
        
        // Creates a profile action command and places it into the profile's command list
        public string CreateProfileCommand(
            string pluginName, 
            PluginAction profileActionTemplate, 
            string actionParameter, 
            string displayName, 
            string description, 
            string groupName, 
            string superGroupName)
        {
            return CreateProfileAction(pluginName, profileActionTemplate, actionParameter, displayName, description, groupName, superGroupName, ProfileCommands);
        }

        // Creates a profile action adjustment and places it into the profile's adjustment list
        public string CreateProfileAdjustment(
            string pluginName, 
            PluginAction profileActionTemplate, 
            string actionParameter, 
            string displayName, 
            string description, 
            string groupName,
            string superGroupName, 
            int clickRateLimit = -1)
        {
            var actionName = CreateProfileAction(pluginName, profileActionTemplate, actionParameter, displayName, description, groupName, superGroupName, ProfileAdjustments);

            // A negative limit means leave the action's default unchanged.
            if (TryGetProfileAdjustment(actionName, out var applicationAction)
                && clickRateLimit >= 0)
            {
                applicationAction.ClickRateLimit = clickRateLimit;
            }

            return actionName;
        }
        
        private string CreateProfileAction(
            string pluginName,
            PluginAction profileActionTemplate,
            string actionParameter,
            string displayName,
            string description,
            string groupName,
            string superGroupName,
            List<ApplicationAction> actions)
        {
            var applicationAction = ApplicationAction.CreateLegacyProfileAction(pluginName, profileActionTemplate, actionParameter, displayName, description, groupName, superGroupName);
            return AddProfileAction(applicationAction, false, actions);
        }
        
        // Adds an application action as a profile action command or a profile action adjustment
        public string AddProfileAction(ApplicationAction action, bool overwriteExisting)
        {
            return action.IsCommand 
                ? AddProfileAction(action, overwriteExisting, ProfileCommands)
                : AddProfileAction(action, overwriteExisting, ProfileAdjustments);
        }
        
        public string AddProfileAction(ApplicationAction action, bool overwriteExisting, List<ApplicationAction> actions)
        {
            if (ProfileActionExists(action.Name, actions))
            {
                if (overwriteExisting)
                {
                    Tracer.Trace($"{action.Name} already exists and will be overwritten.");
                    // Overwriting deletes the existing action's images, colours and metadata, not
                    // just the list entry.
                    DeleteProfileAction(action.Name, actions);
                }
                else
                {
                    Tracer.Warning($"{action.Name} already exists (will not overwrite existing action).");
                    return null;
                }
            }

            actions.Add(action);
            SaveAfterModify(ProfileLayout20ItemType.Layout, Name);
            return action.Name;
        }
        
        // Deletes a profile command if it exists. Returns true if successful.
        public bool DeleteProfileCommand(string name)
        {
            return DeleteProfileAction(name, ProfileCommands);
        }
        
        // Deletes a profile action adjustment if it exists. Returns true if successful.
        public bool DeleteProfileAdjustment(string name)
        {
            return DeleteProfileAction(name, ProfileAdjustments);
        }
        
        // Deletes the profile action from the given list together with its images, colours, metadata and layout assignments
        public bool DeleteProfileAction(string name, List<ApplicationAction> actions)
        {
            // Removes every case-insensitive match, then the action's files and layout
            // assignments, and always reports success.
            actions.RemoveAll(x => x.Name.EqualsNoCase(name));
            DeleteActionImages(name);
            DeleteActionColors(name);
            DeleteActionMetadata(name);
            // Remove selection from layout if it exists
            Layout.RemoveExactAction(name);

            SaveAfterModify(ProfileLayout20ItemType.Layout, Name);
            return true;
        }
        
        // Modifies a profile command
        public string ModifyProfileCommand(string name, string displayName, string description, string groupName, string actionParameter)
        {
            return ModifyProfileAction(name, displayName, description, groupName, actionParameter, ProfileCommands);
        }
        
        // Modifies a profile adjustment
        public string ModifyProfileAdjustment(string name, string displayName, string description, string groupName, string actionParameter)
        {
            return ModifyProfileAction(name, displayName, description, groupName, actionParameter, ProfileAdjustments);
        }
        
        private string ModifyProfileAction(string name, string displayName, string description, string groupName, string actionParameter, List<ApplicationAction> actions)
        {
            var applicationAction = GetProfileAction(name, actions);
            if (applicationAction == null)
            {
                Tracer.Warning($"Modify action failed: Action '{name}' not found in profile.");
                return null;
            }

            if (!applicationAction.IsLegacyProfileAction)
            {
                Tracer.Warning($"Modify action failed: Action '{name}' is not a legacy profile action and its data cannot be modified.");
                return null;
            }

            applicationAction.DisplayName = displayName;
            applicationAction.Description = description;
            if (groupName != null)
            {
                applicationAction.GroupName = groupName;
            }
            if (actionParameter != null)
            {
                applicationAction.LegacyProfileActionParameter = actionParameter;
            }
            
            SaveAfterModify(ProfileLayout20ItemType.ActionIcon, name);
            return name;
        }
        
        // Moves a profile command to another group
        public bool MoveProfileCommand(string name, string groupName, string superGroupName = null)
        {
            return MoveProfileAction(name, groupName, superGroupName, ProfileCommands);
        }
        
        // Moves a profile action adjustment to another group
        public bool MoveProfileAdjustment(string name, string groupName, string superGroupName = null)
        {
            return MoveProfileAction(name, groupName, superGroupName, ProfileAdjustments);
        }
        
        private bool MoveProfileAction(string name, string groupName, string superGroupName, List<ApplicationAction> actions)
        {
            var applicationAction = GetProfileAction(name, actions);
            if (applicationAction != null)
            {
                // A null group becomes the empty group.
                applicationAction.GroupName = groupName ?? "";
                if (!string.IsNullOrEmpty(superGroupName))
                {
                    applicationAction.SuperGroupName = superGroupName;
                }
            }
            else if (MoveProfileAction(name, groupName, superGroupName) == null)
            {
                Tracer.Warning($"Profile action could not be moved because '{name}' was not found in profile.");
                return false;
            }
            
            SaveAfterModify(ProfileLayout20ItemType.Layout, Name);
            return true;
        }

        // Creates an empty profile group by adding a placeholder profile command to it
        public string CreateProfileGroup(string groupName, string superGroupName)
        {
            // A group only exists through its members, so a hidden placeholder command holds the
            // new group open.
            var applicationAction = new ApplicationAction(
                CommonStrings.GenericPluginName,
                StringResources.Lookup(50185),
                Helpers.NewGuid(),
                CommonStrings.EmptyGroupDisplayName,
                null,
                groupName,
                superGroupName,
                true);
            var actionName = AddProfileAction(applicationAction, true, ProfileCommands);
            Tracer.Trace($"Profile group '{groupName}' created with action '{actionName}' in supergroup '{superGroupName}'.");
            return actionName;
        }
        
        // Deletes given supergroup and group with all its actions.
        // Prerequisites: groupName can't be null or empty string.
        // Does nothing to empty and nonexistent groups (besides making trace output).
        // Commands, adjustments and profile actions are included.
        public bool DeleteProfileGroup(string groupName, string superGroupName)
        {
            var deletedCount = 0;

            void DeleteProfileActionsInGroup(List<ApplicationAction> actions)
            {
                var actionNames = actions
                    .Where(action => ApplicationProfileActionGroup.IsInGroup(action, groupName) 
                                     && ApplicationProfileActionGroup.IsInSuperGroup(action, superGroupName))
                    .Select(action => action.Name).ToList();
                // Names are gathered first because DeleteProfileAction changes the list being
                // searched.
                foreach (var actionName in actionNames)
                {
                    DeleteProfileAction(actionName, actions);
                    deletedCount += 1;
                }
            }
            
            DeleteProfileActionsInGroup(ProfileCommands);
            DeleteProfileActionsInGroup(ProfileAdjustments);

            // Profile actions are in a separate list and are deleted through their own method,
            // which also removes reset commands.
            var profileActionNames = ProfileActions
                .Where(action => ApplicationProfileActionGroup.IsInGroup(action, groupName)
                                 && ApplicationProfileActionGroup.IsInSuperGroup(action, superGroupName))
                .Select(action => action.Name).ToList();
            foreach (var profileActionName in profileActionNames)
            {
                DeleteProfileAction(profileActionName);
                deletedCount += 1;
            }
            
            if (deletedCount > 0)
            {
                SaveAfterModify(ProfileLayout20ItemType.Layout, Name);
            }
            Tracer.Trace($"{deletedCount} items deleted from profile group '{groupName}' in supergroup '{superGroupName}'.");
            return true;
        }
        
        // Renames the group of all profile actions in the given supergroup from oldGroupName to newGroupName.
        // Prerequisites: oldGroupName and newGroupName can't be null or empty string.
        // Works for empty groups.
        // Commands, adjustments and profile actions are included.
        public bool RenameProfileGroup(string oldGroupName, string superGroupName, string newGroupName)
        {
            var renamedCount = 0;
            
            void RenameProfileActions(List<ApplicationAction> actions)
            {
                foreach (var item in actions.Where(x => ApplicationProfileActionGroup.IsInSuperGroup(x, superGroupName)))
                {
                    if (ApplicationProfileActionGroup.RenameGroup(item, oldGroupName, newGroupName))
                    {
                        renamedCount++;
                    }
                }
            }
            
            RenameProfileActions(ProfileCommands);
            RenameProfileActions(ProfileAdjustments);

            foreach (var profileAction in ProfileActions.Where(x => ApplicationProfileActionGroup.IsInSuperGroup(x, superGroupName)))
            {
                if (ApplicationProfileActionGroup.RenameGroup(profileAction, oldGroupName, newGroupName))
                {
                    renamedCount++;
                }
            }
            
            if (renamedCount > 0)
            {
                SaveAfterModify(ProfileLayout20ItemType.Layout, Name);
            }
            Tracer.Trace($"{renamedCount} items renamed from group '{oldGroupName}' to '{newGroupName}' in supergroup '{superGroupName}'.");
            return true;
        }

        #endregion

        #region Profile File Methods

        // Replaces an action in the layout and renames its images, colours and metadata
        public bool ReplaceAction(string oldActionName, string newActionName)
        {
            // The layout is updated before the file renames; each rename step ignores failures.
            Layout.ReplaceExactAction(oldActionName, newActionName);
            RenameAllActionImageFiles(oldActionName, newActionName);
            RenameAllActionColors(oldActionName, newActionName);
            RenameAllActionMetadataFiles(oldActionName, newActionName);
            return true;
        }

        public static string GetActionAndStateName(string actionName, string stateName)
        {
            // An empty state leaves the name unchanged.
            return stateName.IsNullOrEmpty() ? actionName : ActionString.SetStateName(actionName, stateName);
        }

        // Appends the extension to the file name, replacing file names that are too long with their length and hashes
        private string FixLongFileName(string fileName, string extension)
        {
            if (extension == null)
            {
                extension = "";
            }

            // An extension given without its leading separator has one prepended, so callers may
            // pass it either way.
            if (extension.Length > 0 && extension[0] != EmbeddedData.GetIntValue(197))
            {
                extension = StringResources.Lookup(55432) + extension;
            }

            if (fileName.Length + extension.Length <= EmbeddedData.GetIntValue(89))
            {
                return fileName + extension;
            }

            var separator = StringResources.Lookup(55428);
            return StringResources.Lookup(56502)
                   + fileName.Length
                   + separator
                   + fileName.GetKnuthHash().ToString(StringResources.Lookup(55985))
                   + separator
                   + new string(fileName.Reverse().ToArray()).GetKnuthHash().ToString(StringResources.Lookup(55973))
                   + extension;
        }

        private IEnumerable<FileInfo> EnumerateAllFiles(DirectoryInfo directoryInfo, string actionName, string extension)
        {
            // The pattern is built through the same character replacement and length fixing as the
            // stored file names, so searches match the names actually written.
            var searchPattern = IoHelpers.ReplaceInvalidFileNameChars(actionName);
            searchPattern = FixLongFileName(searchPattern, "");
            searchPattern = searchPattern + StringResources.Lookup(64067);
            searchPattern = Path.ChangeExtension(searchPattern, extension);

            foreach (var fileInfo in directoryInfo.EnumerateFiles(searchPattern, SearchOption.AllDirectories))
            {
                yield return fileInfo;
            }
        }

        private bool RenameAllFiles(string oldActionName, string newActionName, Func<string, IEnumerable<FileInfo>> enumerateFiles)
        {
            var result = false;
            foreach (var fileInfo in enumerateFiles(oldActionName))
            {
                // Replaces the encoded old name in the file name with the encoded new name; the
                // target is overwritten if it exists.
                var oldFileName = FixLongFileName(IoHelpers.ReplaceInvalidFileNameChars(oldActionName), "");
                var newFileName = FixLongFileName(IoHelpers.ReplaceInvalidFileNameChars(newActionName), "");
                var newFilePath = Path.Combine(fileInfo.DirectoryName, fileInfo.Name.ReplaceNoCase(oldFileName, newFileName));
                result |= IoHelpers.MoveFile(fileInfo.FullName, newFilePath, true);
            }
            return result;
        }

        private static string FixGenericPluginName(string json)
        {
            return json.ReplaceExactly(StringResources.Lookup(57173), GenericPluginNameReplacement);
        }

        // Saves all action colours to the colour file, or deletes the file if there are no colours
        private bool SaveActionColors()
        {
            var path = GetActionColorFilePath();
            return _actionColors.Count != 0
                ? JsonHelpers.SerializeAnyObjectToFile(_actionColors, path)
                : IoHelpers.DeleteFile(path);
        }

        private string GetActionColorFilePath()
        {
            return Path.Combine(GetProfileDirectoryPath(), StringResources.Lookup(57257), StringResources.Lookup(56926));
        }

        /// <summary>
        /// Raises LayoutModified only; unlike the overload below it never saves, so callers that
        /// changed profile data must save separately.
        /// </summary>
        private void OnLayoutModified(object elementType, string elementName)
        {
            LayoutModified?.Invoke(this, new ApplicationProfileLayoutModifiedEventArgs(elementType, elementName));
        }

        /// <summary>
        /// Handler for the layout's own Modified event: saves the profile first, then forwards the
        /// event, collapsing any Layout-type change into one event named after this profile.
        /// </summary>
        private void OnLayoutModified(object sender, ApplicationProfileLayoutModifiedEventArgs e)
        {
            SaveAfterModify();

            if (e.ElementType is ProfileLayout20ItemType itemType && itemType == ProfileLayout20ItemType.Layout)
            {
                LayoutModified?.Invoke(this, new ApplicationProfileLayoutModifiedEventArgs(ProfileLayout20ItemType.Layout, Name));
                return;
            }

            LayoutModified?.Invoke(this, e);
        }

        public void CleanupPluginActions(Func<string, string, bool> shouldActionBeUnassigned)
        {
            shouldActionBeUnassigned.CheckNullArgument(nameof(shouldActionBeUnassigned));

            var timeElapsed = new TimeElapsed();
            var layoutModified = Layout.CleanupPluginActions(shouldActionBeUnassigned);
            Tracer.Trace($"Plugin actions cleaned up in {(float)timeElapsed.TotalMilliseconds} ms, layout modified: {layoutModified}.");

            if (layoutModified)
            {
                SaveAfterModify(ProfileLayout20ItemType.Layout, Name);
            }
        }

        /// <summary>
        /// Saves before raising the event, so listeners that reload the profile see the change on
        /// disk; the event is raised even if the save failed.
        /// </summary>
        private bool SaveAfterModify(object elementType, string elementName)
        {
            var result = SaveAfterModify();
            OnLayoutModified(elementType, elementName);
            return result;
        }

        /// <summary>
        /// LastModifiedTimeUtc is set before serialising so the saved file carries the new time.
        /// </summary>
        private bool SaveAfterModify()
        {
            LastModifiedTimeUtc = DateTime.UtcNow;
            return SaveFile();
        }

        /// <summary>
        /// Returns false instead of throwing; every failure is traced.
        /// </summary>
        public bool SaveFile()
        {
            try
            {
                // Without an application name the profile file path cannot be formed, so nothing
                // is saved and false is returned.
                if (string.IsNullOrEmpty(ApplicationName))
                {
                    return false;
                }

                var filePath = this.GetProfileInfoFilePath();
                return SaveFileTo(filePath);
            }
            catch (Exception e)
            {
                Tracer.Warning(e, "Unable to save profile file.");
                return false;
            }
        }

        public bool SaveFileTo(string filePath)
        {
            try
            {
                // A layout with no modes is never written, matching the load check that rejects
                // such files.
                if (Layout.LayoutModes.Count == 0)
                {
                    Tracer.Error("Profile layout has no modes and cannot be saved.");
                    return false;
                }

                // Serialisation walks the layout, so it is locked to keep concurrent edits out
                // while it is written.
                lock (Layout)
                {
                    return JsonHelpers.SerializeObjectToFile(this, filePath);
                }
            }
            catch (Exception e)
            {
                Tracer.Warning(e, $"Unable to save profile to file '{filePath}'.");
                return false;
            }
        }

        /// <summary>
        /// Copies the whole profile directory, so icons, images, metadata and colours travel with
        /// the profile file.
        /// </summary>
        public bool SaveTo(string targetDirectory)
        {
            try
            {
                lock (Layout)
                {
                    return IoHelpers.CopyDirectory(GetProfileDirectoryPath(), targetDirectory, true);
                }
            }
            catch (Exception e)
            {
                Tracer.Warning(e, $"Unable to save profile to directory '{targetDirectory}'.");
                return false;
            }
        }

        /// <summary>
        /// Removes the whole profile directory including all action files.
        /// </summary>
        public bool Delete()
        {
            return IoHelpers.DeleteDirectory(GetProfileDirectoryPath());
        }

        // Aligns layout type, device type and application name with the given application info
        // Returns true if anything was changed
        public bool Fix(SupportedApplicationInfo applicationInfo)
        {
            var isFixed = false;

            // A missing layout, or one of the wrong generation for the device family, is replaced
            // by a fresh default layout, which discards the old assignments.
            if (Layout == null
                || (applicationInfo.DeviceType.IsZalbevanOriginalFamily() && !(Layout is ProfileLayout10))
                || (applicationInfo.DeviceType.IsZalbevanCtFamily() && !(Layout is ProfileLayout20)))
            {
                Tracer.Warning($"Creating new layout for device type {applicationInfo.DeviceType}, application '{applicationInfo.Name}', profile '{Name}'.");
                // SetLayout moves the Modified subscription from the old layout to the new one.
                SetLayout(SupportedDevices.CreateProfileLayout(applicationInfo.DeviceType, applicationInfo.Modes, default(ApplicationProfileFlags)));
                isFixed = true;
            }

            if (this.DeviceType != applicationInfo.DeviceType)
            {
                Tracer.Warning($"Fixing device type to {applicationInfo.DeviceType}, application '{applicationInfo.Name}', profile '{Name}'.");
                this.DeviceType = applicationInfo.DeviceType;
                isFixed = true;
            }

            if (!ApplicationName.EqualsNoCase(applicationInfo.Name))
            {
                Tracer.Warning($"Fixing application name for device type {applicationInfo.DeviceType}, application '{applicationInfo.Name}', profile '{Name}'.");
                ApplicationName = applicationInfo.Name;
                isFixed = true;
            }

            return isFixed;
        }

        public bool TryGetPreview(EvteFen evteFen, out ApplicationProfilePreview profilePreview)
        {
            var layoutMode = Layout.LayoutModes.FirstOrDefault();
            profilePreview = layoutMode?.GetProfilePreview(evteFen, this);

            if (profilePreview == null)
            {
                Tracer.Warning("Unable to get profile preview.");
                return false;
            }

            return true;
        }

        // Returns the names of all assigned actions that belong to the given plugin
        public List<string> GetPluginActionNames(string pluginName)
        {
            var pluginActionNames = new HashSetNoCase();

            Layout.ForEachAssignedAction((string actionName, out string newActionName) =>
            {
                newActionName = null;

                var actionString = new ActionString(actionName);
                // Adjustment-as-command and profile actions are resolved to the underlying action
                // so the plugin test checks the real owner.
                if (ServiceStrings.IsAdjustmentAsCommand(actionString))
                {
                    actionString = new ActionString(actionString.ActionParameter);
                }
                else if (TryGetProfileAction(actionString, out var profileAction))
                {
                    actionString = new ActionString(profileAction.TemplateActionName);
                }

                if (ServiceStrings.HasPluginName(actionString, pluginName))
                {
                    pluginActionNames.Add(actionName);
                }

                return false;
            });

            return pluginActionNames.ToList();
        }

        public static bool TryLoadFromDirectory(string profileDirectoryPath, out ApplicationProfile applicationProfile)
        {
            return TryLoadFromFile(Path.Combine(profileDirectoryPath, StringResources.Lookup(44486)), out applicationProfile);
        }

        public static bool TryLoadFromFile(string profileInfoFilePath, out ApplicationProfile applicationProfile)
        {
            applicationProfile = null;
            try
            {
                Tracer.Verbose($"Loading profile from file '{profileInfoFilePath}'.");

                var json = IoHelpers.ReadTextFile(profileInfoFilePath);
                // An unreadable file yields null and is reported as a load failure.
                applicationProfile = json == null ? null : LoadFromJson(json);

                if (applicationProfile == null)
                {
                    Tracer.Warning($"Unable to load profile from file '{profileInfoFilePath}'.");
                    return false;
                }

                // The profile is rejected when its layout has no modes, although Init has already
                // run on it.
                if (applicationProfile.Layout.LayoutModes.Count == 0)
                {
                    Tracer.Error("Loaded profile layout has no modes.");
                    return false;
                }

                // Remembered only after a successful load, so later image, icon, colour and
                // metadata paths resolve next to the loaded file rather than to the default
                // profile directory.
                applicationProfile._profileDirectoryPath = Path.GetDirectoryName(profileInfoFilePath);
                applicationProfile._actionColors.Clear();
                applicationProfile.LoadActionColors();
                Tracer.Verbose($"Profile loaded from file '{profileInfoFilePath}'.");
                return true;
            }
            catch (Exception e)
            {
                Tracer.Warning(e, $"Unable to load profile from file '{profileInfoFilePath}'.");
                return false;
            }
        }

        public static ApplicationProfile LoadFromJson(string json)
        {
            try
            {
                Tracer.Verbose("Loading profile from JSON.");

                json = json.Replace(StringResources.Lookup(44978), StringResources.Lookup(44643))
                    .Replace(StringResources.Lookup(44662), StringResources.Lookup(44571));
                json = json.Replace(StringResources.Lookup(44580), StringResources.Lookup(44747));
                // Applied after the other replacements so the generic plugin name is normalised in
                // the final text.
                json = FixGenericPluginName(json);

                var applicationProfile = JsonHelpers.DeserializeObject<ApplicationProfile>(json);
                if (applicationProfile == null)
                {
                    Tracer.Warning("Unable to deserialize profile from JSON.");
                    return null;
                }

                // A profile without a display name is treated as unloadable rather than repaired.
                if (string.IsNullOrEmpty(applicationProfile.DisplayName))
                {
                    Tracer.Warning("Profile display name is missing.");
                    return null;
                }

                Tracer.Verbose($"Loaded profile for device type {applicationProfile.DeviceType}, application '{applicationProfile.ApplicationName}', profile '{applicationProfile.Name}'.");
                // Init subscribes to the layout and loads colours; it must run after
                // deserialisation because the layout and directory only exist then.
                applicationProfile.Init();
                return applicationProfile;
            }
            catch (Exception e)
            {
                // Only an extract of the JSON is logged to keep the trace bounded.
                Tracer.Warning(e, $"Unable to load profile from JSON '{json.GetExtract(EmbeddedData.GetIntValue(109))}'.");
                return null;
            }
        }

        public static string FindEmbeddedProfileFilePath(Plugin plugin, DeviceType deviceType, string templateName)
        {
            return FindEmbeddedProfileFilePath(plugin?.Assembly, deviceType, templateName);
        }

        public static string FindEmbeddedProfileFilePath(Assembly assembly, DeviceType deviceType, string templateName)
        {
            try
            {
                if (assembly == null)
                {
                    return null;
                }

                foreach (var profileFileName in PluginPackage.EnumerateProfileFileNames(deviceType, templateName))
                {
                    var filePath = assembly.FindFile(profileFileName);
                    if (!string.IsNullOrEmpty(filePath))
                    {
                        return filePath;
                    }
                }

                return null;
            }
            catch (Exception e)
            {
                Tracer.Warning(e, $"Unable to find embedded profile '{templateName}' for device type {deviceType} in assembly '{assembly?.FullName}'.");
                return null;
            }
        }

        public static ApplicationProfile LoadFromNativePlugin(Plugin plugin, DeviceType deviceType, string templateName)
        {
            try
            {
                // A profile file in the plugin package takes priority over one embedded in the
                // assembly.
                var profileFilePath = plugin.PluginPackage.FindProfileFilePath(deviceType, templateName);
                if (!string.IsNullOrEmpty(profileFilePath))
                {
                    return LoadFromNativePluginPackage(plugin, deviceType, profileFilePath);
                }

                var embeddedProfileFilePath = FindEmbeddedProfileFilePath(plugin, deviceType, templateName);
                if (!string.IsNullOrEmpty(embeddedProfileFilePath))
                {
                    return LoadFromNativePluginEmbeddedResource(plugin, deviceType, embeddedProfileFilePath);
                }

                Tracer.Warning($"Profile template '{templateName}' not found in plugin '{plugin?.Name}'.");
                return null;
            }
            catch (Exception e)
            {
                Tracer.Warning(e, $"Unable to load profile template '{templateName}' for device type {deviceType} from plugin '{plugin?.Name}'.");
                return null;
            }
        }

        public static ApplicationProfile LoadFromNativePluginPackage(Plugin plugin, DeviceType deviceType, string profileFilePath)
        {
            try
            {
                Tracer.Trace($"Loading profile '{profileFilePath}' for device type {deviceType} from plugin '{plugin.Name}' package.");

                // The archive is read from a copy in a temporary directory, which is removed when
                // the block ends.
                using (var temporaryDirectory = new TemporaryDirectory())
                {
                    var temporaryFilePath = temporaryDirectory.MakeFilePath(Path.GetFileName(profileFilePath));
                    if (!IoHelpers.CopyFile(profileFilePath, temporaryFilePath, true))
                    {
                        return null;
                    }

                    var applicationProfile = new ApplicationProfileArchive(temporaryFilePath).ExtractProfile(deviceType);
                    // The extracted profile may be null; Init is only run on a real one.
                    applicationProfile?.Init();

                    Tracer.Trace($"Profile '{applicationProfile?.Name}' loaded from '{profileFilePath}'.");
                    return applicationProfile;
                }
            }
            catch (Exception e)
            {
                Tracer.Warning(e, $"Unable to load profile '{profileFilePath}' for device type {deviceType} from plugin '{plugin.Name}'.");
                return null;
            }
        }

        public static ApplicationProfile LoadFromNativePluginEmbeddedResource(Plugin plugin, DeviceType deviceType, string embeddedProfileFilePath)
        {
            try
            {
                Tracer.Trace($"Loading embedded profile '{embeddedProfileFilePath}' for device type {deviceType} from plugin '{plugin.Name}'.");

                using (var temporaryDirectory = new TemporaryDirectory())
                {
                    var profileArchive = new ApplicationProfileArchive(plugin.Assembly.ExtractFileToDirectory(embeddedProfileFilePath, temporaryDirectory.DirectoryPath));
                    var applicationProfile = profileArchive.ExtractProfile(deviceType);
                    applicationProfile?.Init();

                    Tracer.Trace($"Profile '{applicationProfile?.Name}' loaded from embedded '{embeddedProfileFilePath}'.");
                    return applicationProfile;
                }
            }
            catch (Exception e)
            {
                Tracer.Warning(e, $"Unable to load embedded profile '{embeddedProfileFilePath}' for device type {deviceType} from plugin '{plugin.Name}'.");
                return null;
            }
        }

        public bool TryExtractPluginActionFromProfileAction(ActionString actionString, out string actionName)
        {
            if (TryGetProfileAction(actionString, out var applicationProfileAction))
            {
                actionName = applicationProfileAction.TemplateActionName;
                return true;
            }

            actionName = null;
            return false;
        }

        private void Init()
        {
            // Subscribes directly instead of through SetLayout; calling Init twice on one profile
            // would subscribe the handler twice.
            Layout.Modified += OnLayoutModified;
            // Colours are held in memory only after this load; a missing or unreadable colour file
            // leaves the dictionary empty.
            LoadActionColors();
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    // Setting the layout to null detaches the Modified handler so the layout no
                    // longer keeps this profile alive or saves it.
                    SetLayout(null);
                }

                _disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion

        #region Profile Actions

        public List<ApplicationProfileAction> ProfileActions { get; set; } = new();
        
        public ApplicationProfileAction GetProfileAction(string actionName)
        {
            if (string.IsNullOrEmpty(actionName))
            {
                return null;
            }

            var a = ProfileActions.FirstOrDefault(x => actionName.EqualsNoCase(x.Name));
            if (a != null)
            {
                return a;
            }
            
            a = ProfileActions.FirstOrDefault(x => actionName.StartsWithNoCase(x.Name + ":"));
            if (a != null)
            {
                return a;
            }
            
            // Lookup order is exact name, then a name that prefixes actionName followed by a
            // colon, then a stored name ending in a colon plus actionName, then a stored name
            // containing it between colons; the first match wins, so an exact match always beats a
            // partial one.
            a = ProfileActions.FirstOrDefault(x => x.Name.EndsWithNoCase(":" + actionName));
            if (a != null)
            {
                return a;
            }
            
            a = ProfileActions.FirstOrDefault(x => x.Name.ContainsNoCase(":" + actionName + ":"));
            return a;
        }

        public bool TryGetProfileAction(string actionName, out ApplicationProfileAction applicationProfileAction)
        {
            applicationProfileAction = GetProfileAction(actionName);
            return applicationProfileAction != null;
        }
        
        public bool TryGetProfileAction(ActionString actionString, out ApplicationProfileAction applicationProfileAction)
        {
            applicationProfileAction = ServiceStrings.IsProfileAction(actionString)
                ? GetProfileAction(actionString.ActionParameter)
                : null;
            return applicationProfileAction != null;
        }

        public IEnumerable<ApplicationProfileAction> GetProfileActionsForTemplate(string templateActionName)
        {
            return ProfileActions.Where(x => x.TemplateActionName.EqualsNoCase(templateActionName));
        }

        public string AddProfileAction(ApplicationProfileAction profileAction)
        {
            // A name clash gives the action a GUID parameter to make it unique.
            if (TryGetProfileAction(profileAction.Name, out _))
            {
                // Edit action name to make unique
                profileAction.Name = ActionString.SetActionParameter(profileAction.Name, Helpers.NewGuid());
            }
            ProfileActions.Add(profileAction);

            SaveAfterModify(ProfileLayout20ItemType.Layout, Name);

            return profileAction.Name;
        }
        
        public IEnumerable<ApplicationProfileAction> CreateProfileAction(
            PluginAction profileActionTemplate,
            string profileActionTemplateName,
            string displayName,
            string description,
            string groupName,
            string superGroupName,
            ActionEditorActionParameters actionParameters)
        {
            var list = new List<ApplicationProfileAction>();
            
            // A command is added alone; an adjustment may bring a linked reset command.
            if (profileActionTemplate.IsCommand)
            {
                var command = new ApplicationProfileCommand(
                    profileActionTemplate,
                    profileActionTemplateName,
                    displayName,
                    description,
                    groupName, 
                    superGroupName, 
                    actionParameters);
                ProfileActions.Add(command);
                list.Add(command);
                SaveAfterModify(ProfileLayout20ItemType.Layout, Name);
                return list;
            }
            
            // An adjustment with a reset also gets an associated reset command
            var adjustment = new ApplicationProfileAdjustment(
                profileActionTemplate,
                profileActionTemplateName,
                displayName,
                description,
                groupName, 
                superGroupName, 
                actionParameters);

            ProfileActions.Add(adjustment);
            list.Add(adjustment);

            if (profileActionTemplate.HasReset)
            {
                var command = new ApplicationProfileCommand(
                    profileActionTemplate, 
                    profileActionTemplateName,
                    displayName,
                    description,
                    groupName, 
                    superGroupName, 
                    actionParameters);

                // The reset command and adjustment reference each other by name so both can be
                // found and moved or deleted together.
                command.IsResetCommand = true;
                command.AdjustmentName = adjustment.Name;
                adjustment.HasReset = true;
                adjustment.ResetCommandName = command.Name;
                ProfileActions.Add(command);
                list.Add(command);
            }

            SaveAfterModify(ProfileLayout20ItemType.Layout, Name);
            return list;
        }
        
        public bool DeleteProfileAction(string profileActionName)
        {
            // Delete action itself with its images, colours, metadata and layout assignments
            void DeleteAction(string actionName)
            {
                ProfileActions.RemoveAll(x => x.Name.EqualsNoCase(actionName));
                DeleteActionImages(actionName);
                DeleteActionColors(actionName);
                DeleteActionMetadata(actionName);
                // Remove selection from layout if it exists
                Layout.RemoveExactAction(actionName);
            }

            // The given name is deleted first; a partial match found afterwards is deleted too,
            // along with its reset command.
            DeleteAction(profileActionName);
            
            // The lookup runs after the first deletion, so it only finds remaining actions, such
            // as one matched by partial name.
            if (TryGetProfileAction(profileActionName, out var applicationProfileAction))
            {
                if (!profileActionName.EqualsNoCase(applicationProfileAction.Name))
                {
                    DeleteAction(applicationProfileAction.Name);
                }
                
                // Try to find and delete profile action Reset command for the applicationProfileAction being deleted
                if (TryGetResetProfileCommand(applicationProfileAction, out var command))
                {
                    DeleteAction(command.Name);
                }
            }
            SaveAfterModify(ProfileLayout20ItemType.Layout, Name);
            return true;
        }
        
        // Moves a profile action and any associated reset profile command to another group as a single operation
        // Returns the list of items moved
        public IEnumerable<ApplicationProfileAction> MoveProfileAction(string profileActionName, string groupName, string superGroupName = null)
        {
            if (groupName == null)
            {
                groupName = "";
            }
            // Unknown actions return null rather than an empty list.
            if (!TryGetProfileAction(profileActionName, out var applicationProfileAction))
            {
                return null;
            }
            
            var movedApplicationProfileActions = new List<ApplicationProfileAction>();

            void MoveApplicationProfileAction(ApplicationProfileAction action)
            {
                action.GroupName = groupName;
                if (!string.IsNullOrEmpty(superGroupName))
                {
                    action.SuperGroupName = superGroupName;
                }
                movedApplicationProfileActions.Add(action);
            }
            
            MoveApplicationProfileAction(applicationProfileAction);

            // A linked reset command always moves with its adjustment.
            if (TryGetResetProfileCommand(applicationProfileAction, out var command))
            {
                MoveApplicationProfileAction(command);
            }
            
            SaveAfterModify(ProfileLayout20ItemType.Layout, Name);
            return movedApplicationProfileActions;
        }

        private bool TryGetResetProfileCommand(ApplicationProfileAction action, out ApplicationProfileCommand resetCommand)
        {
            resetCommand = null;
            
            // See if selected action is a profile action adjustment with an assigned command
            var adjustment = action as ApplicationProfileAdjustment;
            // Only adjustments flagged as having a reset can own one.
            if (adjustment?.HasReset != true)
            {
                return false;
            }

            if (!TryGetProfileAction(adjustment.ResetCommandName, out var resetAction))
            {
                return false;
            }
            
            // Check profile command for reset command action
            resetCommand = resetAction as ApplicationProfileCommand;
            if (resetCommand == null)
            {
                return false;
            }
            if (!resetCommand.IsResetCommand)
            {
                resetCommand = null;
                return false;
            }
            // Both links must agree; the comparison here is case-sensitive.
            if (!resetCommand.AdjustmentName.Equals(action.Name))
            {
                resetCommand = null;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Valid supergroups are the fixed generic ones, the main native plugin name when set, and
        /// any additional plugin name.
        /// </summary>
        public bool IsSuperGroupNameValid(string superGroupName)
        {
            if (string.IsNullOrEmpty(superGroupName))
            {
                return false;
            }
            if (superGroupName.EqualsNoCase(GenericActions.MacroSuperGroupName))
            {
                return true;
            }
            if (superGroupName.EqualsNoCase(GenericActions.MidiSuperGroupName))
            {
                return true;
            }
            if (superGroupName.EqualsNoCase(GenericActions.NavigationSuperGroupName))
            {
                return true;
            }
            if (superGroupName.EqualsNoCase(GenericActions.DesktopSuperGroupName))
            {
                return true;
            }
            if (HasNativePlugin && superGroupName.EqualsNoCase(NativePluginName))
            {
                return true;
            }
            return AdditionalNativePluginNames.ContainsNoCase(superGroupName);
        }

        #endregion
        
        #region Internal
        
        // Replaces the contents of the target list with the contents of the source list, if both exist
        internal static void CopyListContents<T, TItem>(List<TItem> source, List<TItem> target) where T : ApplicationProfileMacro
        {
            if (source != null && target != null)
            {
                target.Clear();
                target.AddRange(source);
            }
        }

        #endregion
    }
}
