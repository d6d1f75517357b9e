/*
 * Keeps one application's device profile in memory and on disk. The layout, macros, legacy and
 * current profile actions and settings are serialized into the profile info file by SaveFile.
 * Per-action colours live in one JSON file, and icons, images and metadata are separate files
 * under the profile directory, all keyed by sanitized action names. Most mutating methods change
 * the in-memory lists and then call SaveAfterModify, which stamps LastModifiedTimeUtc, writes the
 * file and raises LayoutModified. After deserialization, Init must wire the layout's Modified
 * event and read the colour file before the profile is used.
 */
namespace EvteFen;

using EvteFen.Devices.Zalbevan1Devices;
using Zalbevan;

using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;
using System.Collections.Concurrent;

public partial class ApplicationProfile : ApplicationProfileInfo, IDisposable
{
    public const String ProfileIconFileName = "ProfileIcon.png";

    private const String ActionImageFileExtension = ".png";
    private const String ActionMetadataFileExtension = ".json";

    /// <summary>
    /// Joins the parts of a profile action name; GetProfileAction relies on it for its looser
    /// matching steps.
    /// </summary>
    private const String ActionNameSeparator = "___";

    /// <summary>
    /// Set by TryLoadFromFile to the folder the info file was read from; while null, the profile
    /// directory is computed from device type, application name and profile name.
    /// </summary>
    private String _overrideProfileDirectoryPath;

    #region Profile colors (Colour)

    /// <summary>
    /// Case-insensitive map from an action name, optionally carrying a state added by
    /// GetActionAndStateName, to its colour. It is persisted by SaveActionColors and reloaded by
    /// LoadActionColors.
    /// </summary>
    private readonly DictionaryNoCase<UInt32> _actionColors = new DictionaryNoCase<UInt32>();   // Keys are Action names.

    /// <summary>
    /// Hands out the live dictionary itself, so changes made through it are neither saved nor
    /// announced.
    /// </summary>
    public Dictionary<String, UInt32> GetActionColors() => this._actionColors;

    /// <summary>
    /// Looks up the combined action and state key. A stored colour counts as found only when
    /// BitmapColor.IsValid accepts it. A missing key yields false with color set to zero.
    /// </summary>
    public Boolean TryGetActionColor(String actionName, String stateName, out UInt32 color)
    {
        if (this._actionColors.TryGetValueSafe(GetActionAndStateName(actionName, stateName), out var storedColor))
        {
            return Zalbevan.BitmapColor.IsValid(color = storedColor);
        }

        return (color = default) != default;
    }

    public UInt32 GetActionColor(String actionName, String stateName) => this.TryGetActionColor(actionName, stateName, out var color) ? color : default;

    public Boolean SetActionColor(String actionName, String stateName, UInt32 color)
    {
        var result = false;
        try
        {
            // Rejects an empty action name or a colour that BitmapColor.IsValid refuses before
            // anything is stored, so the map only ever receives valid colours through this path.
            if (actionName.IsNullOrEmpty() || !Zalbevan.BitmapColor.IsValid(color))
            {
                Tracer.Warning($"SetActionColor: Invalid color {color} or action name '{actionName}'");
                return false;
            }

            // The colour file is rewritten on every single change, and a layout event of type
            // Actions is raised afterwards so listeners can refresh.
            this._actionColors[GetActionAndStateName(actionName, stateName)] = color;
            SaveActionColors();
            OnLayoutModified(ProfileLayout20ItemType.Actions, actionName);

            result = true;
        }
        catch (Exception ex)
        {
            // Any failure while storing, saving or notifying is logged and reported as false
            // instead of being thrown.
            Tracer.Warning(ex, $"SetActionColor: Setting action color failed for {actionName}");
        }

        return result;
    }

    /// <summary>
    /// Removes only the exact action and state key. Nothing is saved or announced when the key was
    /// absent, and the method then returns false.
    /// </summary>
    public Boolean DeleteActionColor(String actionName, String stateName)
    {
        if (actionName.IsNullOrEmpty())
        {
            return false;
        }

        if (!this._actionColors.Remove(GetActionAndStateName(actionName, stateName)))
        {
            return false;
        }

        SaveActionColors();
        OnLayoutModified(ProfileLayout20ItemType.Actions, actionName);

        return true;
    }

    /// <summary>
    /// Removes every key that starts with the action name, case-insensitively, which drops all of
    /// its state-specific colours as well. It returns true even when nothing matched, and saves
    /// only if something was removed.
    /// </summary>
    public Boolean DeleteActionColors(String actionName)
    {
        if (actionName.IsNullOrEmpty())
        {
            return false;
        }

        actionName = GetActionAndStateName(actionName, null);
        if (this._actionColors.RemoveAll(pair => pair.Key.StartsWithNoCase(actionName)) > 0)
        {
            SaveActionColors();
            OnLayoutModified(ProfileLayout20ItemType.Actions, actionName);
        }

        return true;
    }

    /// <summary>
    /// Replaces the in-memory colours with the file's content. A missing or unreadable file leaves
    /// the current map untouched and returns false. Init calls this after loading.
    /// </summary>
    private Boolean LoadActionColors()
    {
        var filePath = this.GetActionColorFilePath();
        if (!filePath.FileExists())
        {
            return false;
        }

        // The generic plugin tag is rewritten in the raw text before deserializing, the same way
        // LoadFromJson rewrites the profile file, so colour keys line up with action names.
        if (!FixGenericPluginName(filePath.ReadTextFile()).TryDeserializeAnyObject(out Dictionary<String, UInt32> actionColors))
        {
            return false;
        }

        this._actionColors.Clear();
        this._actionColors.AddRange(actionColors);

        return true;
    }

    /// <summary>
    /// Returns a new case-insensitive map holding every entry whose key starts with the given name,
    /// so the result can be changed without affecting the profile.
    /// </summary>
    public DictionaryNoCase<UInt32> GetAllActionColors(String actionName)
    {
        var actionColors = new DictionaryNoCase<UInt32>();
        foreach (var pair in this._actionColors)
        {
            if (pair.Key.StartsWithNoCase(actionName))
            {
                actionColors[pair.Key] = pair.Value;
            }
        }

        return actionColors;
    }

    /// <summary>
    /// Each entry's key is used as-is as the action name with no separate state. The
    /// non-short-circuit &amp; lets every entry be tried even after a failure, and a final save is
    /// added to the result. An empty input returns false at once.
    /// </summary>
    public Boolean SetAllActionColors(DictionaryNoCase<UInt32> actionColors)
    {
        if (actionColors.Count == 0)
        {
            return false;
        }

        var result = true;
        foreach (var pair in actionColors)
        {
            result &= this.SetActionColor(pair.Key, null, pair.Value);  
        }

        return result & this.SaveActionColors();
    }

    /// <summary>
    /// Works from the prefix snapshot of GetAllActionColors so the live map is not changed while it
    /// is being enumerated. It returns false when nothing matched; otherwise it returns the outcome
    /// of saving.
    /// </summary>
    public Boolean DeleteAllActionColors(String actionName)
    {
        var actionColors = this.GetAllActionColors(actionName);
        if (actionColors.Count == 0)
        {
            return false;
        }

        var result = false;
        foreach (var pair in actionColors)
        {
            result |= this._actionColors.Remove(pair.Key);
        }

        return result ? this.SaveActionColors() : false;
    }

    /// <summary>
    /// Each matching key is removed and re-added with the old name replaced case-insensitively by
    /// the new one. For example, "Old#Red" with old "Old" and new "New" becomes "New#Red", keeping
    /// the same colour.
    /// </summary>
    public Boolean RenameAllActionColors(String oldActionName, String newActionName)
    {
        var actionColors = this.GetAllActionColors(oldActionName);
        if (actionColors.Count == 0)
        {
            return false;
        }

        var result = false;
        foreach (var pair in actionColors)
        {
            this._actionColors.Remove(pair.Key);
            var actionName = pair.Key.ReplaceNoCase(oldActionName, newActionName);
            var color = pair.Value;
            this._actionColors[actionName] = color;
            result = true;
        }

        return result ? this.SaveActionColors() : false;
    }

    #endregion

    #region Action icons

    private DirectoryInfo _actionIconDirectory;
    /// <summary>
    /// Created on first use from the current profile directory and then reused for the lifetime of
    /// the object.
    /// </summary>
    private DirectoryInfo ActionIconDirectory => this._actionIconDirectory ?? (this._actionIconDirectory = new DirectoryInfo(Path.Combine(this.GetProfileDirectoryPath(), "ActionIcons")));

    public Boolean TryGetActionIcon(ActionString actionString, out ActionIcon actionIcon) => this.TryGetActionIcon(actionString.ToString(), out actionIcon);

    /// <summary>
    /// Icons are stored as serialized ActionIcon objects, one file per action name, and are read
    /// back through TryReadActionIconFromFile.
    /// </summary>
    public Boolean TryGetActionIcon(String actionName, out ActionIcon actionIcon)
    {
        var filePath = this.GetActionIconFilePath(actionName);
        return this.TryReadActionIconFromFile(filePath, out actionIcon);
    }

    /// <summary>
    /// Reads every file matching the action's multi-state pattern. Each key in the result is the
    /// state part parsed from the file name, and unreadable files are skipped. When no icon is
    /// read, the out value is null and the method returns false.
    /// </summary>
    public Boolean TryGetMultiStateActionIcons(String actionName, out Dictionary<String, ActionIcon> actionIcons)
    {
        actionIcons = new Dictionary<String, ActionIcon>();

        var filePaths = this.GetMultiStateActionIconFileInfos(actionName);
        for (var i = 0; i < filePaths.Length; i++)
        {
            var filePath = filePaths[i];
            if (!this.TryReadActionIconFromFile(filePath.FullName, out var actionIcon))
            {
                continue;
            }

            var name = new ActionString(Path.GetFileNameWithoutExtension(filePath.Name));
            actionIcons[name.ActionState] = actionIcon;
        }

        if (actionIcons.Count > 0)
        {
            return true;
        }

        actionIcons = null;
        return false;
    }

    /// <summary>
    /// Every icon is normalized right after reading, just as SetActionIcon normalizes before
    /// writing, so callers always receive the normalized form.
    /// </summary>
    private Boolean TryReadActionIconFromFile(String filePath, out ActionIcon actionIcon)
    {
        if (filePath.TryDeserializeAnyObjectFromFile(out actionIcon))
        {
            actionIcon.Normalize();
            return true;
        }

        return false;
    }

    public Boolean SetActionIcon(String actionName, ActionIcon actionIcon)
    {
        String filePath;

        // The icon is normalized before it is written, so the file holds the same form that
        // readers get back.
        actionIcon.Normalize();

        filePath = this.GetActionIconFilePath(actionName);
        // The icon folder goes when its last icon is deleted (DeleteActionIcon), so it is made again here.
        if (!IoHelpers.EnsureFileDirectoryExists(filePath) || !actionIcon.SerializeAnyObjectToFile(filePath))
        {
            return false;
        }

        this.OnLayoutModified(ProfileLayout20ItemType.WheelButton, actionName);

        return true;
    }

    /// <summary>
    /// Each dictionary key is set as the state of the action name before that state's icon is
    /// written. The result is true if at least one write succeeded, and only then is one more
    /// layout event raised, using the last composed name.
    /// </summary>
    public Boolean SetMultiStateActionIcons(String actionName, Dictionary<String, ActionIcon> actionIcons)
    {
        var result = false;
        foreach (var pair in actionIcons)
        {
            actionName = ActionString.SetStateName(actionName, pair.Key);

            result |= this.SetActionIcon(actionName, pair.Value);
        }

        if (result)
        {
            this.OnLayoutModified(ProfileLayout20ItemType.WheelButton, actionName);
        }

        return result;
    }

    /// <summary>
    /// Returns the outcome of deleting the file. The icon folder is removed if this left it empty,
    /// and a layout event is raised in either case.
    /// </summary>
    public Boolean DeleteActionIcon(String actionName)
    {
        var result = IoHelpers.DeleteFile(this.GetActionIconFilePath(actionName));

        this.DeleteActionIconEmptyDirectory();

        this.OnLayoutModified(ProfileLayout20ItemType.WheelButton, actionName);

        return result;
    }

    /// <summary>
    /// The result stays true only if every matching file was deleted, so it is also true when there
    /// were no files.
    /// </summary>
    public Boolean DeleteMultiStateActionIcons(String actionName)
    {
        var actionIconFilePaths = this.GetMultiStateActionIconFileInfos(actionName).Select(f => f.FullName);

        var result = true;
        foreach (var filePath in actionIconFilePaths)
        {
            result &= IoHelpers.DeleteFile(filePath);
        }

        this.DeleteActionIconEmptyDirectory();

        this.OnLayoutModified(ProfileLayout20ItemType.WheelButton, actionName);

        return result;
    }

    /// <summary>
    /// Throws for a null or empty name. ServiceStrings.TryExtractAdjustmentAsCommand may rewrite
    /// the name in place; invalid file characters are then replaced and long names shortened by
    /// FixLongFileName, with ".thumb" added.
    /// </summary>
    private String GetActionIconFileName(String actionName)
    {
        actionName.CheckNullOrEmptyArgument(nameof(actionName));

        ServiceStrings.TryExtractAdjustmentAsCommand(ref actionName);
        actionName = IoHelpers.ReplaceInvalidFileNameChars(actionName);

        return this.FixLongFileName(actionName, ".thumb");
    }

    private String GetActionIconFilePath(String actionName)
    {
        var actionIconFileName = this.GetActionIconFileName(actionName);
        return this.ActionIconDirectory.Combine(actionIconFileName);
    }

    /// <summary>
    /// Builds a search pattern by placing a placeholder as the state part, turning it into a file
    /// name, and then putting "*" in the placeholder's place ("*" itself is no file name character:
    /// the file name would hold "_" for it). Only the top level of the icon folder is searched, and
    /// a missing folder yields an empty array.
    /// </summary>
    private FileInfo[] GetMultiStateActionIconFileInfos(String actionName)
    {
        if (!this.ActionIconDirectory.Exists)
        {
            return Array.Empty<FileInfo>();
        }

        var placeholder = Guid.NewGuid().ToString("N");
        var fileName = this.GetActionIconFileName(ActionString.SetStateName(actionName, placeholder));
        fileName = fileName.ReplaceNoCase(placeholder, "*");

        return this.ActionIconDirectory.GetFiles(fileName, SearchOption.TopDirectoryOnly);
    }

    /// <summary>
    /// Called after deletions so that a profile with no icons leaves no empty ActionIcons folder
    /// behind.
    /// </summary>
    private void DeleteActionIconEmptyDirectory()
    {
        if (this.ActionIconDirectory.Exists)
        {
            if (IoHelpers.IsDirectoryEmpty(this.ActionIconDirectory.FullName))
            {
                IoHelpers.DeleteEmptyDirectory(this.ActionIconDirectory.FullName);
            }
        }
    }

    #endregion

    #region Action images

    public BitmapImage GetActionImage(String actionName, String stateName) => this.TryGetActionImage(actionName, stateName, out var bitmapImage) ? bitmapImage : null;

    public Boolean TryGetActionImage(String actionName, out BitmapImage bitmapImage)
    {
        var actionString = new ActionString(actionName);

        return this.TryGetActionImage(actionString, out bitmapImage);
    }

    /// <summary>
    /// The state is split off from the action string, and the image is looked up by plugin, action
    /// and parameter plus that state.
    /// </summary>
    public Boolean TryGetActionImage(ActionString actionString, out BitmapImage bitmapImage)
    {
        var name = ActionString.ToString(actionString.PluginName, actionString.ActionName, actionString.ActionParameter);

        return this.TryGetActionImage(name, actionString.ActionState, out bitmapImage);
    }

    /// <summary>
    /// Any exception, an empty name, a missing file or an image that fails to load all end in false
    /// with a null image. Load failures and exceptions are logged.
    /// </summary>
    public Boolean TryGetActionImage(String actionName, String stateName, out BitmapImage bitmapImage)
    {
        bitmapImage = null;

        try
        {
            if (actionName.IsNullOrEmpty())
            {
                return false;
            }

            if (!this.TryGetActionImagePath(actionName, stateName, out var filePath))
            {
                return false;
            }

            if (!BitmapImage.TryCreateFromFile(filePath, out bitmapImage))
            {
                Tracer.Warning($"Failed to load image for '{actionName}' from '{filePath}'");
                return false;
            }
        }
        catch (Exception ex)
        {
            Tracer.Warning(ex, $"TryGetActionImage: Getting action image failed for {actionName}");
            return false;
        }

        return bitmapImage != null;
    }

    /// <summary>
    /// The image must pass VerifyBitmapImage and is written to the hashed path from
    /// GetActionImageFilePath. Only a layout event is raised; the profile file itself is not saved.
    /// </summary>
    public Boolean SetActionImage(String actionName, String stateName, BitmapImage image)
    {
        try
        {
            if (actionName.IsNullOrEmpty())
            {
                return false;
            }

            if (!image.VerifyBitmapImage())
            {
                return false;
            }

            var filePath = this.GetActionImageFilePath(actionName, stateName);
            IoHelpers.EnsureFileDirectoryExists(filePath);
            image.SaveToFile(filePath);

            this.OnLayoutModified(ProfileLayout20ItemType.WheelButton, actionName);
        }
        catch (Exception ex)
        {
            Tracer.Warning(ex, $"SetActionImage: Setting action image failed for {actionName}");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Loads the bitmap from disk first and then reuses the image overload. A bad path or an empty
    /// action name is logged and returns false.
    /// </summary>
    public Boolean SetActionImage(String actionName, String stateName, String filePath)
    {
        if (actionName.IsNullOrEmpty() || !BitmapImage.TryCreateFromFile(filePath, out var bitmapImage))
        {
            Tracer.Warning($"SetActionImage: Failed to create BitmapImage for '{actionName}' from '{filePath}'");
            return false;
        }

        return this.SetActionImage(actionName, stateName, bitmapImage);
    }

    /// <summary>
    /// A missing image counts as already deleted and returns true without raising an event.
    /// Otherwise the result reports whether the file is gone after the delete.
    /// </summary>
    public Boolean DeleteActionImage(String actionName, String stateName)
    {
        if (actionName.IsNullOrEmpty())
        {
            return false;
        }

        if (!this.TryGetActionImagePath(actionName, stateName, out var filePath))
        {
            return true;
        }
            
        IoHelpers.DeleteFile(filePath);
        this.OnLayoutModified(ProfileLayout20ItemType.WheelButton, actionName);

        return !IoHelpers.FileExists(filePath);
    }

    /// <summary>
    /// Deletes every top-level file in the images folder whose name begins with the sanitized
    /// action name, which covers all of its states. Errors during enumeration end the loop but
    /// still return true, and an event is raised only when at least one file was deleted.
    /// </summary>
    public Boolean DeleteActionImages(String actionName)
    {
        if (actionName.IsNullOrEmpty())
        {
            return false;
        }

        var directory = new DirectoryInfo(this.GetActionImageDirectoryPath());
        if (!directory.Exists)
        {
            return true;
        }

        var count = 0;
        try
        {
            foreach (var file in directory.EnumerateFiles(actionName.ReplaceInvalidFileNameChars() + "*"))
            {
                if (IoHelpers.DeleteFile(file.FullName))
                {
                    count++;
                }
            }
        }
        catch
        {
            // Disregard errors
            return true;
        }

        if (count > 0)
        {
            this.OnLayoutModified(ProfileLayout20ItemType.WheelButton, actionName);
        }
           
        return true;   
    }

    private Boolean TryGetActionImageDirectoryInfo(out DirectoryInfo directoryInfo)
    {
        directoryInfo = new DirectoryInfo(this.GetActionImageDirectoryPath());
        return directoryInfo.Exists;
    }

    private String GetActionImageDirectoryPath() => Path.Combine(this.GetProfileDirectoryPath(), "ActionImages");

    /// <summary>
    /// Builds ActionImages/&lt;action and state&gt;.png from the name as given. Invalid characters
    /// are replaced and overlong names are shortened by FixLongFileName.
    /// </summary>
    private String GetActionImageFilePathWithoutParameterHashing(String actionName, String stateName)
    {
        actionName = GetActionAndStateName(actionName, stateName);
        var fileName = this.FixLongFileName(actionName.ReplaceInvalidFileNameChars(), ActionImageFileExtension);
        return Path.Combine(this.GetActionImageDirectoryPath(), fileName);
    }

    /// <summary>
    /// Action parameters longer than 100 characters are replaced by "&lt;Knuth
    /// hash&gt;.&lt;length&gt;" before the file name is built. For example, a 250-character
    /// parameter becomes "&lt;hash&gt;.250", so the file name no longer carries the whole
    /// parameter.
    /// </summary>
    private String GetActionImageFilePath(String actionName, String stateName)
    {
        var actionString = new ActionString(actionName);
        if (actionString.ActionParameter != null && actionString.ActionParameter.Length > 100)
        {
            var pluginName = actionString.PluginName;
            var actionNameWithoutParameter = actionString.ActionName;
            var actionParameter = $"{actionString.ActionParameter.GetKnuthHash()}.{actionString.ActionParameter.Length}";
            actionName = ActionString.ToString(pluginName, actionNameWithoutParameter, actionParameter);
        }

        return this.GetActionImageFilePathWithoutParameterHashing(actionName, stateName);
    }                      

    /// <summary>
    /// Tries the plain path first and then the hashed one, so images stored either way are found.
    /// For parameters of 100 characters or fewer the two paths are the same.
    /// </summary>
    private Boolean TryGetActionImagePath(String actionName, String stateName, out String actionImagePath)
    {
        actionImagePath = this.GetActionImageFilePathWithoutParameterHashing(actionName, stateName);
        if (File.Exists(actionImagePath))
        {
            return true;
        }

        actionImagePath = this.GetActionImageFilePath(actionName, stateName);
        if (File.Exists(actionImagePath))
        {
            return true;
        }

        actionImagePath = null;
        return false;
    }

    /// <summary>
    /// Keys in the result are file names without extension, which carry the action and state; each
    /// image is read with BitmapImage.FromFile.
    /// </summary>
    public DictionaryNoCase<BitmapImage> GetAllActionImages(String actionName)
    {
        var actionImages = new DictionaryNoCase<BitmapImage>();
        foreach (var filePath in this.EnumerateAllActionImages(actionName))
        {
            var name = Path.GetFileNameWithoutExtension(filePath.Name);
            var image = BitmapImage.FromFile(filePath.FullName);
            actionImages[name] = image;
        }

        return actionImages;
    }

    /// <summary>
    /// Each key is passed as the full action name with no separate state. The result is false if
    /// any single write fails, but every entry is still attempted.
    /// </summary>
    public Boolean SetAllActionImages(DictionaryNoCase<BitmapImage> actionImages)
    {
        var result = true;
        foreach (var pair in actionImages)
        {
            result &= this.SetActionImage(pair.Key, null, pair.Value);
        }

        return result;
    }

    /// <summary>
    /// Returns true if at least one file was deleted. No layout event is raised.
    /// </summary>
    public Boolean DeleteAllActionImages(String actionName)
    {
        var result = false;
        foreach (var file in this.EnumerateAllActionImages(actionName))
        {
            result |= IoHelpers.DeleteFile(file.FullName);
        }

        return result;
    }

    public Boolean RenameAllActionImageFiles(String oldActionName, String newActionName)
    {
        return this.RenameAllFiles(oldActionName, newActionName, this.EnumerateAllActionImages);
    }

    /// <summary>
    /// Yields nothing when the ActionImages folder does not exist; otherwise it defers to
    /// EnumerateAllFiles with the ".png" extension.
    /// </summary>
    private IEnumerable<FileInfo> EnumerateAllActionImages(String actionName)
    {
        if (!this.TryGetActionImageDirectoryInfo(out var actionImagesDirectoryInfo))
        {
            yield break;
        }

        foreach (var fileInfo in this.EnumerateAllFiles(actionImagesDirectoryInfo, actionName, ActionImageFileExtension))
        {
            yield return fileInfo;
        }
    }

    #endregion

    #region Action metadata (Json files)

    /// <summary>
    /// Metadata is plain text stored at ActionMetadata/&lt;metadata name&gt;/&lt;action&gt;.json. A
    /// null read result is reported as absent.
    /// </summary>
    public Boolean TryGetActionMetadata(String actionName, String metadataName, out String metadata)
    {
        var filePath = this.GetActionMetadataFilePath(actionName, metadataName);
        metadata = filePath.ReadTextFile();
        return metadata != null;
    }

    public String GetActionMetadata(String actionName, String metadataName) => this.TryGetActionMetadata(actionName, metadataName, out var metadata) ? metadata : null;

    public Boolean SetActionMetadata(String actionName, String metadataName, String metadata)
    {
        var filePath = this.GetActionMetadataFilePath(actionName, metadataName);
        return filePath.WriteTextFile(metadata);
    }

    /// <summary>
    /// Always returns true, whether or not the file existed.
    /// </summary>
    public Boolean DeleteActionMetadata(String actionName, String metadataName)
    {
        var filePath = this.GetActionMetadataFilePath(actionName, metadataName);
        IoHelpers.DeleteFile(filePath);
        return true;
    }

    /// <summary>
    /// Each subfolder of ActionMetadata is a metadata name, so the action's file is deleted from
    /// every one of them. A missing root folder returns true.
    /// </summary>
    public Boolean DeleteActionMetadata(String actionName)
    {
        var directory = new DirectoryInfo(this.GetActionMetadataDirectoryPath());
        if (!directory.Exists)
        {
            return true;
        }

        foreach (var metadataDirectory in directory.EnumerateDirectories())
        {
            var filePath = this.GetActionMetadataFilePath(actionName, metadataDirectory.Name);
            IoHelpers.DeleteFile(filePath);
        }

        return true;
    }

    private Boolean TryGetActionMetadataDirectoryInfo(out DirectoryInfo directoryInfo)
    {
        directoryInfo = new DirectoryInfo(this.GetActionMetadataDirectoryPath());
        return directoryInfo.Exists;
    }

    private String GetActionMetadataDirectoryPath() => Path.Combine(this.GetProfileDirectoryPath(), "ActionMetadata");

    /// <summary>
    /// Throws for a null or empty metadata name. Invalid file name characters are replaced before
    /// the name is used as a folder name.
    /// </summary>
    private String GetActionMetadataDirectoryPath(String metadataName)
    {
        metadataName.CheckNullOrEmptyArgument(nameof(metadataName));

        metadataName = IoHelpers.ReplaceInvalidFileNameChars(metadataName);
        return Path.Combine(this.GetActionMetadataDirectoryPath(), metadataName);
    }

    /// <summary>
    /// Throws for a null or empty action name, then builds the sanitized and possibly shortened
    /// "&lt;action&gt;.json" inside the metadata name's folder.
    /// </summary>
    private String GetActionMetadataFilePath(String actionName, String metadataName)
    {
        actionName.CheckNullOrEmptyArgument(nameof(actionName));

        actionName = IoHelpers.ReplaceInvalidFileNameChars(actionName);
        var fileName = this.FixLongFileName(actionName, ActionMetadataFileExtension);

        return Path.Combine(this.GetActionMetadataDirectoryPath(metadataName), fileName);
    }

    public IEnumerable<String> EnumerateActionMetadataNames(String actionName)
    {
        // We just set the metadata type as directory name
        actionName.CheckNullOrEmptyArgument(nameof(actionName));

        var actionMetadataDirectory = new DirectoryInfo(this.GetActionMetadataDirectoryPath());
        if (!actionMetadataDirectory.Exists)
        {
            yield break;
        }

        actionName = IoHelpers.ReplaceInvalidFileNameChars(actionName);
        // Searches all subfolders for "<sanitized action>.json" and yields each file's parent
        // folder name, which is the metadata name.
        var actionFilesWithExtension = actionMetadataDirectory.GetFiles(actionName + ActionMetadataFileExtension, SearchOption.AllDirectories);

        for (var i = 0; i < actionFilesWithExtension.Length; i++)
        {
            var parentDirectory = Path.GetDirectoryName(actionFilesWithExtension[i].FullName);
            var metadataName = Path.GetFileName(parentDirectory);

            yield return metadataName;
        }
    }

    /// <summary>
    /// For each matching file, the file name without extension and its parent folder name are
    /// passed to ActionMetadataItem along with the file's text.
    /// </summary>
    public List<ActionMetadataItem> GetAllActionMetadata(String actionName)
    {
        var actionMetadataList = new List<ActionMetadataItem>();

        foreach (var filePath in this.EnumerateAllActionMetadataFiles(actionName))
        {
            var metadataName = Path.GetFileNameWithoutExtension(filePath.Name);
            var metadataType = Path.GetFileName(Path.GetDirectoryName(filePath.FullName));
            var jsonContent = IoHelpers.ReadTextFile(filePath.FullName);

            var actionMetadata = new ActionMetadataItem(metadataName, metadataType, jsonContent);
            actionMetadataList.Add(actionMetadata);
        }

        return actionMetadataList;
    }

    /// <summary>
    /// Writes each item with the file path built from its ActionName and MetadataName. The result
    /// is false if any write fails, but every item is still attempted.
    /// </summary>
    public Boolean SetAllActionMetadata(List<ActionMetadataItem> actionMetadata)
    {
        var result = true;
        foreach (var item in actionMetadata)
        {
            result &= this.SetActionMetadata(item.ActionName, item.MetadataName, item.JsonContent);
        }

        return result;
    }

    /// <summary>
    /// Returns true if at least one metadata file was deleted.
    /// </summary>
    public Boolean DeleteAllActionMetadata(String actionName)
    {
        var result = false;
        foreach (var file in this.EnumerateAllActionMetadataFiles(actionName))
        {
            result |= IoHelpers.DeleteFile(file.FullName);
        }

        return result;
    }

    public Boolean RenameAllActionMetadataFiles(String oldActionName, String newActionName)
    {
        return this.RenameAllFiles(oldActionName, newActionName, this.EnumerateAllActionMetadataFiles);
    }

    /// <summary>
    /// Yields nothing without an ActionMetadata folder; otherwise it searches every metadata
    /// subfolder with the ".json" extension.
    /// </summary>
    private IEnumerable<FileInfo> EnumerateAllActionMetadataFiles(String actionName)
    {
        if (!this.TryGetActionMetadataDirectoryInfo(out var actionMetadataDirectory))
        {
            yield break;
        }

        foreach (var fileInfo in this.EnumerateAllFiles(actionMetadataDirectory, actionName, ActionMetadataFileExtension))
        {
            yield return fileInfo;
        }
    }

    #endregion

    #region Properties

    /// <summary>
    /// Free-form settings with case-insensitive names, changed through SetProfileSetting and
    /// DeleteProfileSetting, which save the profile.
    /// </summary>
    public DictionaryNoCase<String> ProfileSettings { get; set; } = new DictionaryNoCase<String>();
    public Dictionary<String, String> ActionImages90 { get; set; }
    public Dictionary<String, String> ActionImages60 { get; set; }
    public Dictionary<String, String> WheelImages { get; set; }
    public Dictionary<String, UInt32> ActionColors { get; set; }
    public ProfileLayout Layout { get; set; }
    /// <summary>
    /// Macro commands and adjustments are kept in separate lists, and the lookups below search them
    /// by case-insensitive name.
    /// </summary>
    public List<ApplicationProfileMacroCommandBase> MacroCommands { get; set; } = new List<ApplicationProfileMacroCommandBase>();
    public List<ApplicationProfileMacroAdjustment> MacroAdjustments { get; set; } = new List<ApplicationProfileMacroAdjustment>();
    public List<ApplicationAction> ProfileCommands { get; set; } = new List<ApplicationAction>();               // Legacy profile commands
    public List<ApplicationAction> ProfileAdjustments { get; set; } = new List<ApplicationAction>();           // Legacy profile adjustments
    public List<ApplicationProfileAction> ProfileActions { get; set; } = new List<ApplicationProfileAction>();  // Profile plugin action instances

    public String ConversionHistory { get; set; }

    public String PackageName { get; set; }
    public String PackageVersion { get; set; }
    #endregion

    /// <summary>
    /// Modified is raised by Modify; LayoutModified is raised after most changes to actions,
    /// groups, plugins and per-action files.
    /// </summary>
    public event EventHandler<ApplicationProfileChangedEventArgs> Modified;
    public event EventHandler<ApplicationProfileLayoutModifiedEventArgs> LayoutModified;

    public ApplicationProfile()
    {
    }

    /// <summary>
    /// Creates the device layout for the given modes and flags and attaches it through SetLayout,
    /// so layout changes are saved and forwarded from the start.
    /// </summary>
    public ApplicationProfile(String name, String displayName, DeviceType deviceType, String applicationName, String nativePluginName, ApplicationMode[] modes, ApplicationProfileFlags profileFlags)
        : base(name, displayName, deviceType, applicationName, nativePluginName, profileFlags)
    {
        var layout = SupportedDevices.CreateProfileLayout(this.DeviceType, modes, profileFlags);
        this.SetLayout(layout);

        this.LastModifiedTimeUtc = DateTime.UtcNow;
    }

    /// <summary>
    /// Unhooks the previous layout before attaching the new one, so a replaced layout can no longer
    /// trigger saves. Passing null simply detaches, which Dispose relies on.
    /// </summary>
    public void SetLayout(ProfileLayout layout)
    {
        if (this.Layout != null)
        {
            this.Layout.Modified -= this.OnLayoutModified;
        }

        this.Layout = layout;
        if (layout != null)
        {
            this.Layout.Modified += this.OnLayoutModified;
        }
    }

    /// <summary>
    /// Uses the folder the profile was loaded from when known; otherwise the path is derived from
    /// device type, application name and profile name.
    /// </summary>
    public String GetProfileDirectoryPath() => this._overrideProfileDirectoryPath ?? ApplicationProfileInfo.GetProfileDirectoryPath(this.DeviceType, ApplicationName, this.Name);

    public String GetProfileIconFilePath() => Path.Combine(this.GetProfileDirectoryPath(), ProfileIconFileName);
    /// <summary>
    /// Saves first and then raises Modified even if the save failed. The caller gets the save
    /// result.
    /// </summary>
    public Boolean Modify(String displayName, String description)
    {
        this.DisplayName = displayName;
        this.Description = description;

        var result = this.SaveFile();
        this.Modified?.Invoke(this, new ApplicationProfileChangedEventArgs(this.DeviceType, this.ApplicationName, this.Name));

        return result;
    }

    public Boolean HasRequiredPlugin(String pluginName)
    {
        if (this.HasPlugin(pluginName))
        {
            return true;
        }

        Tracer.Warning($"HasRequiredPlugin: ApplicationProfile {this.Name} is missing required plugin '{pluginName}'.");

        return false;
    }

    /// <summary>
    /// True when the name matches the native plugin or any additional plugin, compared
    /// case-insensitively.
    /// </summary>
    public Boolean HasPlugin(String pluginName) => pluginName.EqualsNoCase(this.NativePluginName) || this.AdditionalNativePluginNames.ContainsNoCase(pluginName);

    public Boolean AddAdditionalNativePlugin(String pluginName)
    {
        if (!this.TryAddAdditionalNativePlugin(pluginName))
        {
            return false;
        }

        SaveAfterModify();

        return true;
    }        

    /// <summary>
    /// Refuses a name that is already the native plugin or already listed, so the additional list
    /// keeps no duplicates.
    /// </summary>
    private Boolean TryAddAdditionalNativePlugin(String pluginName)
    {
        if (this.NativePluginName.EqualsNoCase(pluginName) || this.AdditionalNativePluginNames.ContainsNoCase(pluginName))
        {
            Tracer.Warning($"TryAddAdditionalNativePlugin: Plugin '{pluginName}' is already in profile {this.Name}.");
            return false;
        }

        this.AdditionalNativePluginNames.Add(pluginName);
        return true;
    }

    /// <summary>
    /// The default plugin is never removed. A plain save is done when the removal left the layout
    /// untouched; when plugin actions were also taken out of the layout, a Plugin layout event is
    /// raised as well.
    /// </summary>
    public Boolean RemoveAdditionalNativePlugin(String pluginName)
    {
        if (pluginName.EqualsNoCase(ServiceStrings.GetDefaultPluginName()))
        {
            Tracer.Warning($"RemoveNativePlugin: RemoveNativePlugin is called with the profile's native plugin. This may mean a serious malfunction in code.");
            return false;
        }

        if (!this.TryRemoveAdditionalNativePlugin(pluginName, out var profileChanged))
        {
            return false;
        }

        if (!profileChanged)
        {
            return this.SaveAfterModify();
        }

        return this.SaveAfterModify(ProfileLayout20ItemType.Plugin, this.Name);
    }

    /// <summary>
    /// After dropping the name from the list, every layout action belonging to that plugin is
    /// removed. profileChanged is true only when at least one was removed.
    /// </summary>
    private Boolean TryRemoveAdditionalNativePlugin(String pluginName, out Boolean profileChanged)
    {
        profileChanged = false;

        if (pluginName.EqualsNoCase(ServiceStrings.GetDefaultPluginName()))
        {
            Tracer.Warning($"TryRemoveAdditionalNativePlugin: TryRemoveAdditionalNativePlugin is called with the default plugin. This may mean a serious malfunction in code.");
            return false;
        }

        if (this.AdditionalNativePluginNames.RemoveNoCase(pluginName) == 0)
        {
            Tracer.Warning($"TryRemoveAdditionalNativePlugin: {pluginName} plugin was not found in the list of additional plugins!");
            return false;
        }

        // Remove plugin actions
        profileChanged = this.Layout.RemovePluginActions(pluginName) > 0;

        return true;
    }

    /// <summary>
    /// Adds every additional plugin that the plugin manager reports for this device type and that
    /// the profile lacks. The file is saved directly, without updating the modified time or raising
    /// an event.
    /// </summary>
    public void AddAllAdditionalNativePluginsToProfile(EvteFen evteFen)
    {
        foreach (var pluginName in evteFen.PluginManager.GetAdditionalPlugins(this.DeviceType).Select(x => x.Name))
        {
            if (this.AdditionalNativePluginNames.ContainsNoCase(pluginName))
            {
                continue;
            }
            if (this.NativePluginName.EqualsNoCase(pluginName))
            {
                continue;
            }

            this.AdditionalNativePluginNames.Add(pluginName);
        }

        this.SaveFile();
    }

    /// <summary>
    /// Brings the additional plugin list in line with pluginNames. For example, with current [A, B]
    /// and new [B, C], A is removed, C is added, and B is left alone. The default plugin is never
    /// removed.
    /// </summary>
    public Boolean SetAdditionalNativePlugins(String[] pluginNames)
    {
        var profileChanged = false;
        var result = false;

        var removedPlugins = new List<String>();
        // Removals are gathered first because TryRemoveAdditionalNativePlugin changes the list
        // that is being enumerated here.
        foreach (var oldPluginName in this.AdditionalNativePluginNames)
        {
            if (ServiceStrings.IsDefaultPluginName(oldPluginName) || pluginNames.ContainsNoCase(oldPluginName))
            {
                continue;
            }

            removedPlugins.Add(oldPluginName);
        }

        Boolean pluginProfileChanged;
        foreach (var removedPlugin in removedPlugins)
        {
            if (!this.TryRemoveAdditionalNativePlugin(removedPlugin, out pluginProfileChanged))
            {
                continue;
            }

            result = true;
            profileChanged |= pluginProfileChanged;
        }

        // Add new plugins
        foreach (var pluginName in pluginNames)
        {
            if (this.TryAddAdditionalNativePlugin(pluginName))
            {
                result = true;
            }
        }

        // Removed layout actions call for a Plugin layout event; a change to the names alone only
        // needs a save; when nothing changed, nothing is written and true is returned.
        if (profileChanged)
        {
            return this.SaveAfterModify(ProfileLayout20ItemType.Plugin, this.Name);
        }

        if (result)
        {
            return this.SaveAfterModify();
        }

        return true;
    }

    public Boolean TryGetProfileSetting(String settingName, out String settingValue)
    {
        return this.ProfileSettings.TryGetValue(settingName, out settingValue);
    }

    /// <summary>
    /// Overwrites or adds the value and always saves; the save result is ignored and true is
    /// returned.
    /// </summary>
    public Boolean SetProfileSetting(String settingName, String settingValue)
    {
        this.ProfileSettings[settingName] = settingValue;
        this.SaveAfterModify();

        return true;
    }

    /// <summary>
    /// Saves only when a setting was actually removed, and returns true either way.
    /// </summary>
    public Boolean DeleteProfileSetting(String settingName)
    {
        if (this.ProfileSettings.Remove(settingName))
        {
            this.SaveAfterModify();
        }

        return true;
    }

    /// <summary>
    /// Dispatches on the exact type argument: only ApplicationProfileMacroCommandBase and
    /// ApplicationProfileMacroAdjustment are handled. Any other T, even a derived macro type, is
    /// logged and yields default.
    /// </summary>
    public T GetMacroAction<T>(String macroName) where T : ApplicationProfileMacro
    {
        T result = default;

        if (String.IsNullOrEmpty(macroName))
        {
            Tracer.Warning($"Called GetMacroAction{typeof(T).Name}() with null or empty param. This means bug in code.");
            return result;
        }

        if (typeof(T) == typeof(ApplicationProfileMacroCommandBase))
        {
            result = this.MacroCommands.FirstOrDefault(cmd => cmd.Name.EqualsNoCase(macroName)) as T;
        }
        else if (typeof(T) == typeof(ApplicationProfileMacroAdjustment))
        {
            result = this.MacroAdjustments.FirstOrDefault(adj => adj.Name.EqualsNoCase(macroName)) as T;
        }
        else
        {
            Tracer.Warning($"GetMacro{typeof(T).Name}() internal error: There is no handling for typeof(T)={typeof(T).Name}.");
            return result;
        }

        if (result == null)
        {
            Tracer.Warning($"GetMacroAction: Unable to find macro {macroName} of type {typeof(T).Name}.");
        }

        return result;
    }

    /// <summary>
    /// Searches commands first and then adjustments, so when both lists hold the same name the
    /// command wins.
    /// </summary>
    public ApplicationProfileMacro GetMacroAction(String macroName)
    {
        if (String.IsNullOrEmpty(macroName))
        {
            Tracer.Warning("GetMacroAction() called with null or empty param. This means bug in code.");
            return null;
        }

        var actionResult = this.MacroCommands.FirstOrDefault(cmd => cmd.Name.EqualsNoCase(macroName)) as ApplicationProfileMacro;
        if (actionResult == null)
        {
            actionResult = this.MacroAdjustments.FirstOrDefault(adj => adj.Name.EqualsNoCase(macroName));
        }
        if (actionResult == null)
        {
            Tracer.Warning($"GetMacroAction() was unable to find macro {macroName}");
        }

        return actionResult;
    }

    public Boolean TryGetMacroAction(String macroName, out ApplicationProfileMacro macro)
    {
        macro = this.GetMacroAction(macroName);
        return macro != null;
    }

    public ApplicationProfileMacroCommandBase GetMacroCommand(String macroName)
    {
        return this.GetMacroAction<ApplicationProfileMacroCommandBase>(macroName, this.MacroCommands);
    }

    public ApplicationProfileMacroAdjustment GetMacroAdjustment(String macroName)
    {
        return this.GetMacroAction<ApplicationProfileMacroAdjustment>(macroName, this.MacroAdjustments);
    }

    /// <summary>
    /// Same lookup as TryGetMacroAction but logs a warning when nothing is found, then returns
    /// default.
    /// </summary>
    private T GetMacroAction<T>(String macroName, List<T> macros) where T : ApplicationProfileMacro
    {
        if (this.TryGetMacroAction<T>(macroName, macros, out var result))
        {
            return result;
        }

        Tracer.Warning($"GetMacroAction: Unable to find macro {macroName} of type {typeof(T).Name}.");

        return default;
    }

    public Boolean TryGetMacroCommand(String macroName, out ApplicationProfileMacroCommandBase macro)
    {
        return this.TryGetMacroAction<ApplicationProfileMacroCommandBase>(macroName, this.MacroCommands, out macro);
    }

    public Boolean TryGetMacroAdjustment(String macroName, out ApplicationProfileMacroAdjustment macro)
    {
        return this.TryGetMacroAction<ApplicationProfileMacroAdjustment>(macroName, this.MacroAdjustments, out macro);
    }

    /// <summary>
    /// Case-insensitive name match that returns the first hit in list order.
    /// </summary>
    private Boolean TryGetMacroAction<T>(String macroName, List<T> actions, out T result) where T : ApplicationProfileMacro
    {
        result = actions.FirstOrDefault(act => act.Name.EqualsNoCase(macroName));
        return result != null;
    }

    public List<ApplicationProfileMacro> GetMacrosFromGroup(String groupName)
    {
        var returnList = new List<ApplicationProfileMacro>();
        returnList.AddRange(ApplicationProfileActionGroup.GetMacrosFromGroup(this.MacroCommands, groupName));
        returnList.AddRange(ApplicationProfileActionGroup.GetMacrosFromGroup(this.MacroAdjustments, groupName));

        return returnList;
    }

    /// <summary>
    /// Commands come before adjustments in the result, each in its list's own order rather than the
    /// order of macroNames.
    /// </summary>
    public List<ApplicationProfileMacro> GetMacroActions(String[] macroNames)
    {
        var result = new List<ApplicationProfileMacro>();
        result.AddRange(this.MacroCommands.Where(command => macroNames.FirstOrDefault(macroName => command.Name.EqualsNoCase(macroName)) != null));
        result.AddRange(this.MacroAdjustments.Where(adjustment => macroNames.FirstOrDefault(macroName => adjustment.Name.EqualsNoCase(macroName)) != null));
        return result;
    }

    public String CreateMacroCommand() => this.AddMacroAction(this.MacroCommands, new ApplicationProfileMacroCommand());
    public String CreateMacroMultiCommand() => this.AddMacroAction(this.MacroCommands, new ApplicationProfileMacroMultiCommand());
    public String CreateMacroAdjustment() => this.AddMacroAction(this.MacroAdjustments, new ApplicationProfileMacroAdjustment());

    /// <summary>
    /// Sets the group, and the super group only when one is given. A name that is already used in
    /// either list is replaced with a new GUID, so AddMacroAction will not reject the macro.
    /// </summary>
    public String InsertMacroAction(ApplicationProfileMacro macro, String groupName, String superGroupName = null)
    {
        macro.GroupName = groupName;

        if (!String.IsNullOrEmpty(superGroupName))
        {
            macro.SuperGroupName = superGroupName;
        }

        if (this.GetMacroAction(macro.Name) != null)
        {
            // Macro name is already in use
            macro.Name = Helpers.NewGuid();
        }

        // IsCommand decides the target list, and the macro is cast to the matching element type.
        return !macro.IsCommand
            ? this.AddMacroAction(this.MacroAdjustments, macro as ApplicationProfileMacroAdjustment)
            : this.AddMacroAction(this.MacroCommands, macro as ApplicationProfileMacroCommandBase);
    }

    /// <summary>
    /// Rejects a null name or a name already used by any macro. A non-empty display name that
    /// exactly matches another macro in the same group gets " (dup)" appended once; for example, a
    /// third "Zoom" becomes "Zoom (dup)" even if that already exists. The list is then saved with a
    /// Plugin event.
    /// </summary>
    private String AddMacroAction<T>(List<T> actions, T template) where T : ApplicationProfileMacro
    {
        if (template.Name == null)
        {
            Tracer.Error("Macro template name is null. This means bug in code.");
            return null;
        }

        if (this.GetMacroAction(template.Name) != null)
        {
            Tracer.Error("Macro with this name already exists. Cannot create a new one.");
            return null;
        }

        if (actions.Any(act => act.DisplayName.EqualsExactly(template.DisplayName) && act.GroupName.EqualsExactly(template.GroupName)) && !template.DisplayName.EqualsExactly(""))
        {
            template.DisplayName = $"{template.DisplayName} (dup)";
        }

        actions.Add(template);
        this.SaveAfterModify(ProfileLayout20ItemType.Plugin, this.Name);

        return template.Name;
    }

    /// <summary>
    /// Both removals always run, because each returns true even when the macro is not found in its
    /// list.
    /// </summary>
    public Boolean DeleteMacroAction(String macroName)
    {
        return this.DeleteMacroCommand(macroName) && this.DeleteMacroAdjustment(macroName);
    }

    public Boolean DeleteMacroCommand(String macroName)
    {
        return this.DeleteMacroAction<ApplicationProfileMacroCommandBase>(macroName, this.MacroCommands);
    }

    public Boolean DeleteMacroAdjustment(String macroName)
    {
        return this.DeleteMacroAction<ApplicationProfileMacroAdjustment>(macroName, this.MacroAdjustments);
    }

    /// <summary>
    /// A missing macro counts as deleted. The action name is taken before removal because the
    /// images, colours and metadata are keyed by it. The macro is also unassigned from the layout
    /// before saving.
    /// </summary>
    private Boolean DeleteMacroAction<T>(String macroName, List<T> actions) where T : ApplicationProfileMacro
    {
        var macro = this.GetMacroAction<T>(macroName, actions);
        if (macro == null)
        {
            return true;
        }

        var actionName = macro.GetActionName();
        actions.RemoveAll(cmd => cmd.Name.EqualsNoCase(macroName));
        this.DeleteMacroActionFromLayout<T>(macroName);
        this.DeleteActionImages(actionName);
        this.DeleteActionColors(actionName);
        this.DeleteActionMetadata(actionName);
        this.SaveAfterModify(ProfileLayout20ItemType.Plugin, this.Name);

        return true;
    }

    /// <summary>
    /// Layout entries refer to a macro through the macro adjustment or macro command plugin name
    /// with the macro name as parameter. Every type other than ApplicationProfileMacroAdjustment is
    /// treated as a command.
    /// </summary>
    private void DeleteMacroActionFromLayout<T>(String macroName) where T : ApplicationProfileMacro
    {
        var pluginStringName = typeof(T) == typeof(ApplicationProfileMacroAdjustment) ? ServiceStrings.MacroAdjustmentPluginName : ServiceStrings.MacroCommandPluginName;
        this.Layout.RemoveActionWithParameter(pluginStringName, macroName);
    }

    /// <summary>
    /// The deep copy gets a fresh GUID name and is inserted into groupName, keeping whatever super
    /// group the copy carried.
    /// </summary>
    public String CopyMacroAction(String macroName, String groupName)
    {
        var action = this.GetMacroAction(macroName);
        if (action == null)
        {
            return null;
        }

        var newAction = action.CreateDeepCopy(true);
        newAction.Name = Zalbevan.Helpers.NewGuid();

        return this.InsertMacroAction(newAction, groupName, null);
    }

    /// <summary>
    /// Dispatches on IsCommand so the move is done in the list that actually holds the macro.
    /// </summary>
    public Boolean MoveMacroAction(String macroName, String groupName, String superGroupName = null)
    {
        var action = this.GetMacroAction(macroName);
        if (action == null)
        {
            return false;
        }

        return action.IsCommand ? this.MoveMacroCommand(macroName, groupName, superGroupName) : this.MoveMacroAdjustment(macroName, groupName, superGroupName);
    }

    public Boolean MoveMacroCommand(String macroName, String groupName, String superGroupName = null)
    {
        return this.MoveMacroAction<ApplicationProfileMacroCommandBase>(this.MacroCommands, macroName, groupName, superGroupName);
    }

    public Boolean MoveMacroAdjustment(String macroName, String groupName, String superGroupName = null)
    {
        return this.MoveMacroAction<ApplicationProfileMacroAdjustment>(this.MacroAdjustments, macroName, groupName, superGroupName);
    }

    /// <summary>
    /// A move to the same group without a super group would change nothing, so it is logged and
    /// refused. The super group is overwritten only when a non-empty one is given.
    /// </summary>
    private Boolean MoveMacroAction<T>(List<T> actions, String macroName, String groupName, String superGroupName) where T : ApplicationProfileMacro
    {
        var macro = this.GetMacroAction<T>(macroName, actions);
        if (macro == null)
        {
            return false;
        }

        if (macro.GroupName.EqualsExactly(groupName))
        {
            if (String.IsNullOrEmpty(superGroupName))
            {
                Tracer.Error("MoveMacroAction: Tried to move action when both macroGroupName and macroSuperGroupName given were the same. This means bug in code.");
                return false;
            }
        }

        macro.GroupName = groupName;
        if (!String.IsNullOrEmpty(superGroupName))
        {
            macro.SuperGroupName = superGroupName;
        }

        this.SaveAfterModify(ProfileLayout20ItemType.Plugin, this.Name);

        return true;
    }

    public Boolean ModifyMacroCommand(String macroName, ApplicationProfileMacroCommandBase template)
    {
        return this.ModifyMacroAction<ApplicationProfileMacroCommandBase>(macroName, template, this.MacroCommands);
    }

    public Boolean ModifyMacroAdjustment(String macroName, ApplicationProfileMacroAdjustment template)
    {
        return this.ModifyMacroAction<ApplicationProfileMacroAdjustment>(macroName, template, this.MacroAdjustments);
    }

    /// <summary>
    /// Copies the template's content into the existing macro instead of replacing the object, so
    /// the list keeps the same instance. The template is only applied when both are the same
    /// concrete kind; otherwise nothing changes and false is returned.
    /// </summary>
    private Boolean ModifyMacroAction<T>(String macroName, T template, List<T> actions) where T : ApplicationProfileMacro
    {
        var macro = this.GetMacroAction<T>(macroName, actions);
        if (macro == null)
        {
            return false;
        }

        // The template is adjusted in place before being copied, so None is stored as both OsX and
        // Windows.
        if (template.SupportedOs == ZalbevanOperatingSystem.None)
        {
            // Set the flag only if supposed to be available in some OSX or Windows or both
            template.SupportedOs = ZalbevanOperatingSystem.OsX | ZalbevanOperatingSystem.Windows;
        }

        if (macro is ApplicationProfileMacroCommand macroCommand && template is ApplicationProfileMacroCommand templateCommand)
        {
            CopyListItems(templateCommand.Actions, macroCommand.Actions);
            CopyListItems(templateCommand.ActionEditorCommands, macroCommand.ActionEditorCommands);
        }
        else if (macro is ApplicationProfileMacroMultiCommand macroMultiCommand && template is ApplicationProfileMacroMultiCommand templateMultiCommand)
        {
            CopyListItems(templateMultiCommand.States, macroMultiCommand.States);
            CopyListItems(templateMultiCommand.ActionEditorCommands, macroMultiCommand.ActionEditorCommands);

            // Generate unique name for new state if name is empty
            foreach (var state in macroMultiCommand.States)
            {
                if (state.Name.IsNullOrEmpty())
                {
                    state.Name = Helpers.NewGuid();
                }
            }
        }
        else if (macro is ApplicationProfileMacroAdjustment macroAdjustment && template is ApplicationProfileMacroAdjustment templateAdjustment)
        {
            CopyListItems(templateAdjustment.ActionsBefore, macroAdjustment.ActionsBefore);
            CopyListItems(templateAdjustment.ActionsLeft, macroAdjustment.ActionsLeft);
            CopyListItems(templateAdjustment.ActionsRight, macroAdjustment.ActionsRight);
            CopyListItems(templateAdjustment.ActionsReset, macroAdjustment.ActionsReset);
            CopyListItems(templateAdjustment.ActionEditorCommands, macroAdjustment.ActionEditorCommands);
            macroAdjustment.ClickRateLimit = templateAdjustment.ClickRateLimit;
        }
        else
        {
            Tracer.Warning($"ModifyMacroAction: Unexpected action type");
            return false;
        }

        macro.DisplayName = template.DisplayName;
        // A null template list leaves the macro's modes unchanged, and a missing target list is
        // created first so the copy has somewhere to go.
        if (template.SupportedModes != null)
        {
            if (macro.SupportedModes == null)
            {
                macro.SupportedModes = new List<String>();
            }

            CopyListItems(template.SupportedModes, macro.SupportedModes);
        }

        macro.SuperGroupName = template.SuperGroupName;
        macro.GroupName = template.GroupName;
        macro.Description = template.Description;
        macro.ShowAsSingleAction = template.ShowAsSingleAction;
        macro.SupportedOs = template.SupportedOs;

        // Saved with a WheelButton event carrying the macro's action name, so listeners can
        // refresh that single assignment.
        this.SaveAfterModify(ProfileLayout20ItemType.WheelButton, macro.GetActionName());

        return true;

        // Replaces the target's contents with the source's items, so the target list object itself
        // is kept. If either list is null, nothing happens.
        static void CopyListItems<TItem>(List<TItem> source, List<TItem> target)
        {
            if (source != null && target != null)
            {
                target.Clear();
                target.AddRange(source);
            }
        }
    }

    /// <summary>
    /// Counts renames across both macro lists and saves only when at least one macro moved; it
    /// always returns true.
    /// </summary>
    public Boolean RenameMacroGroup(String oldGroupName, String newGroupName)
    {
        var renameCount = 0;

        void RenameGroupMacros<T>(List<T> actions) where T : ApplicationProfileMacro
        {
            foreach (var action in actions)
            {
                if (ApplicationProfileActionGroup.RenameGroup(action, oldGroupName, newGroupName))
                {
                    renameCount += 1;
                }
            }
        }

        RenameGroupMacros(this.MacroCommands);
        RenameGroupMacros(this.MacroAdjustments);

        if (renameCount > 0)
        {
            this.SaveAfterModify(ProfileLayout20ItemType.Plugin, this.Name);
        }

        Tracer.Trace($"{renameCount} macro actions moved from group '{oldGroupName}' to '{newGroupName}'.");

        return true;
    }

    /// <summary>
    /// Collects the names of the macros in the group before RemoveAll runs, so their layout entries
    /// can still be removed afterwards. Saves only when something was removed and always returns
    /// true.
    /// </summary>
    public Boolean DeleteMacroGroup(String groupName)
    {
        var removeCount = 0;

        void DeleteGroupMacros<T>(List<T> actions) where T : ApplicationProfileMacro
        {
            var removeStates = actions.Where(command => ApplicationProfileActionGroup.IsInGroup(command, groupName)).Select(cmd => cmd.Name).ToList();
            removeCount += actions.RemoveAll(cmd => ApplicationProfileActionGroup.IsInGroup(cmd, groupName));
            foreach (var state in removeStates)
            {
                this.DeleteMacroActionFromLayout<T>(state);
            }
        }

        DeleteGroupMacros(this.MacroCommands);
        DeleteGroupMacros(this.MacroAdjustments);

        Tracer.Trace($"{removeCount} macro actions deleted with group '{groupName}'.");

        if (removeCount > 0)
        {
            this.SaveAfterModify(ProfileLayout20ItemType.Plugin, this.Name);
        }

        return true;
    }

    #region Plugin actions (ApplicationAction)

    public Boolean ProfileCommandExists(String name) => this.ProfileActionExists(name, this.ProfileCommands);
    public Boolean ProfileAdjustmentExists(String name) => this.ProfileActionExists(name, this.ProfileAdjustments);

    /// <summary>
    /// Case-insensitive name check within one of the two legacy lists.
    /// </summary>
    private Boolean ProfileActionExists(String name, List<ApplicationAction> actions)
    {
        return actions.Any(c => c.Name.EqualsNoCase(name));
    }

    public Boolean TryGetProfileCommand(String name, out ApplicationAction applicationAction)
    {
        applicationAction = this.GetProfileCommand(name);
        return applicationAction != null;
    }

    public Boolean TryGetProfileAdjustment(String name, out ApplicationAction applicationAction)
    {
        applicationAction = this.GetProfileAdjustment(name);
        return applicationAction != null;
    }

    /// <summary>
    /// Searches commands first, so a command hides an adjustment with the same name.
    /// </summary>
    public Boolean TryGetProfileCommandOrAdjustment(String name, out ApplicationAction applicationAction)
    {
        applicationAction = this.GetProfileCommand(name) ?? this.GetProfileAdjustment(name);
        return applicationAction != null;
    }

    public ApplicationAction GetProfileCommand(String name) => this.GetProfileAction(name, this.ProfileCommands);
    public ApplicationAction GetProfileAdjustment(String name) => this.GetProfileAction(name, this.ProfileAdjustments);

    private ApplicationAction GetProfileAction(String name, List<ApplicationAction> actions)
    {
        return actions.FirstOrDefault(c => c.Name.EqualsNoCase(name));
    }

    public String CreateProfileCommand(String pluginName, PluginAction profileActionTemplate, String actionParameter, String displayName, String description, String groupName, String superGroupName)
    {
        return this.CreateProfileAction(pluginName, profileActionTemplate, actionParameter, displayName, description, groupName, superGroupName, this.ProfileCommands);
    }

    /// <summary>
    /// A negative clickRateLimit leaves the default. Otherwise the limit is set on the adjustment
    /// that was just added, found again by its returned name.
    /// </summary>
    public String CreateProfileAdjustment(String pluginName, PluginAction profileActionTemplate, String actionParameter, String displayName, String description, String groupName, String superGroupName, Int32 clickRateLimit = -1)
    {
        var name = this.CreateProfileAction(pluginName, profileActionTemplate, actionParameter, displayName, description, groupName, superGroupName, this.ProfileAdjustments);
        if (clickRateLimit >= 0)
        {
            if (this.TryGetProfileAdjustment(name, out var applicationAction))
            {
                applicationAction.ClickRateLimit = clickRateLimit;
            }
        }

        return name;
    }

    /// <summary>
    /// Creates a legacy profile command or adjustment from PluginAction generic and returns the profile action name
    /// </summary>
    /// <param name="pluginName">Name of the plugin.</param>
    /// <param name="profileActionTemplate">Command or Adjustment template.</param>
    /// <param name="actionParameter">Action parameter gives a unique name for profile action.</param>
    /// <param name="displayName">Profile action display name.</param>
    /// <param name="description">Action description for UX purposes.</param>
    /// <param name="groupName">Action is shown in a submenu for UX purposes.</param>
    /// <param name="superGroupName">Native plugin name or null.</param>
    /// <param name="actions">Target list of legacy profile actions.</param>
    /// <returns>Profile action name.</returns>
    private String CreateProfileAction(String pluginName, PluginAction profileActionTemplate, String actionParameter, String displayName, String description, String groupName, String superGroupName, List<ApplicationAction> actions)
    {
        var profileAction = ApplicationAction.CreateLegacyProfileAction(pluginName, profileActionTemplate, actionParameter, displayName, description, groupName, superGroupName);
        return this.AddProfileAction(profileAction, false, actions);
    }

    /// <summary>
    /// IsCommand chooses between the legacy command list and the legacy adjustment list.
    /// </summary>
    public String AddProfileAction(ApplicationAction action, Boolean overwriteExisting)
    {
        return !action.IsCommand ? this.AddProfileAction(action, overwriteExisting, this.ProfileAdjustments) : this.AddProfileAction(action, overwriteExisting, this.ProfileCommands);
    }

    /// <summary>
    /// A duplicate name returns null unless overwriting is allowed. In that case the old action is
    /// removed first, together with its images, colours, metadata and layout assignment.
    /// </summary>
    public String AddProfileAction(ApplicationAction action, Boolean overwriteExisting, List<ApplicationAction> actions)
    {
        if (this.ProfileActionExists(action.Name, actions))
        {
            if (!overwriteExisting)
            {
                Tracer.Warning($"AddProfileCommand: Error command or adjustment {action.Name} already exist. Unable to add new one.");
                return null;
            }

            Tracer.Trace($"AddProfileCommand: Delete existing command or adjustment {action.Name}.");
            this.DeleteProfileAction(action.Name, actions);
        }

        actions.Add(action);
        this.SaveAfterModify(ProfileLayout20ItemType.Plugin, this.Name);

        return action.Name;
    }

    public Boolean DeleteProfileCommand(String name) => this.DeleteProfileAction(name, this.ProfileCommands);
    public Boolean DeleteProfileAdjustment(String name) => this.DeleteProfileAction(name, this.ProfileAdjustments);

    /// <summary>
    /// Removes every case-insensitive match from the list along with its per-action files and its
    /// exact layout assignment, then saves. It always returns true.
    /// </summary>
    public Boolean DeleteProfileAction(String name, List<ApplicationAction> actions)
    {
        actions.RemoveAll(c => c.Name.EqualsNoCase(name));
        this.DeleteActionImages(name);
        this.DeleteActionColors(name);
        this.DeleteActionMetadata(name);
        this.Layout.RemoveExactAction(name);

        this.SaveAfterModify(ProfileLayout20ItemType.Plugin, this.Name);

        return true;
    }

    public String ModifyProfileCommand(String name, String displayName, String description, String groupName, String actionParameter)
    {
        return this.ModifyProfileAction(name, displayName, description, groupName, actionParameter, this.ProfileCommands);
    }

    public String ModifyProfileAdjustment(String name, String displayName, String description, String groupName, String actionParameter)
    {
        return this.ModifyProfileAction(name, displayName, description, groupName, actionParameter, this.ProfileAdjustments);
    }

    /// <summary>
    /// Only legacy profile actions can be edited here. Display name and description are always
    /// overwritten, while a null group or a null parameter keeps the current value.
    /// </summary>
    private String ModifyProfileAction(String name, String displayName, String description, String groupName, String actionParameter, List<ApplicationAction> actions)
    {
        var action = this.GetProfileAction(name, actions);
        if (action == null)
        {
            Tracer.Warning($"{nameof(this.ModifyProfileAction)}: Legacy profile action '{name}' is not found.");
            return null;
        }

        if (!action.IsLegacyProfileAction)
        {
            Tracer.Warning($"{nameof(this.ModifyProfileAction)}: Application action '{name}' is not a legacy profile action.");
            return null;
        }

        action.DisplayName = displayName;
        action.Description = description;
        action.GroupName = groupName ?? action.GroupName;
        if (actionParameter != null)
        {
            action.LegacyProfileActionParameter = actionParameter;
        }

        this.SaveAfterModify(ProfileLayout20ItemType.WheelButton, name);

        return name;
    }

    public Boolean MoveProfileCommand(String name, String groupName, String superGroupName = null) => this.MoveProfileAction(name, groupName, superGroupName, this.ProfileCommands);
    public Boolean MoveProfileAdjustment(String name, String groupName, String superGroupName = null) => this.MoveProfileAction(name, groupName, superGroupName, this.ProfileAdjustments);

    /// <summary>
    /// A null group becomes the empty string. When the legacy list has no match, the move is handed
    /// to the ApplicationProfileAction overload, and only a miss there too returns false.
    /// </summary>
    private Boolean MoveProfileAction(String name, String groupName, String superGroupName, List<ApplicationAction> actions)
    {
        var action = this.GetProfileAction(name, actions);
        if (action != null)
        {
            action.GroupName = groupName ?? "";
            if (!String.IsNullOrEmpty(superGroupName))
            {
                action.SuperGroupName = superGroupName;
            }
        }
        else if (this.MoveProfileAction(name, groupName, superGroupName) == null)
        {
            Tracer.Warning($"MoveCommand: Command '{name}' is not found.");
            return false;
        }

        this.SaveAfterModify(ProfileLayout20ItemType.Plugin, this.Name);

        return true;
    }

    /// <summary>
    /// Accepts the built-in macro, MIDI, navigation and desktop super groups, the native plugin
    /// name when the profile has one, and any additional plugin name, all compared
    /// case-insensitively.
    /// </summary>
    public Boolean IsSuperGroupNameValid(String superGroupName)
    {
        if (String.IsNullOrEmpty(superGroupName))
        {
            return false;
        }

        if (
            superGroupName.EqualsNoCase(GenericActions.MacroSuperGroupName) ||
            superGroupName.EqualsNoCase(GenericActions.MidiSuperGroupName) ||
            superGroupName.EqualsNoCase(GenericActions.NavigationSuperGroupName) ||
            superGroupName.EqualsNoCase(GenericActions.DesktopSuperGroupName) ||
            (this.HasNativePlugin && superGroupName.EqualsNoCase(this.NativePluginName)))
        {
            return true;
        }

        return this.AdditionalNativePluginNames.ContainsNoCase(superGroupName);
    }

    /// <summary>
    /// Adds a placeholder "Empty" action of the generic plugin with a GUID parameter, so the group
    /// exists before it holds any real action.
    /// </summary>
    public String CreateProfileGroup(String groupName, String superGroupName)
    {
        var profileAction = new ApplicationAction(CommonStrings.GenericPluginName, "Empty", Helpers.NewGuid(), CommonStrings.EmptyGroupDisplayName, null, groupName, superGroupName, true);
        var uniqueName = this.AddProfileAction(profileAction, true, this.ProfileCommands);
        Tracer.Trace($"CreateProfileGroup: Created a new profile group '{groupName}' with uniqueName={uniqueName} in '{superGroupName}'.");
        return uniqueName;
    }

    public Boolean DeleteProfileGroup(String groupName, String superGroupName)
    {
        var removeCount = 0;

        void DeleteGroupActions(List<ApplicationAction> actions)
        {
            var removeActions = actions.Where(action => ApplicationProfileActionGroup.IsInGroup(action, groupName) && ApplicationProfileActionGroup.IsInSuperGroup(action, superGroupName)).Select(m => m.Name).ToList();  // Do the ToList() because DeleteProfileAction() changes actions collection and we cannot use Where() enumerator directly
            foreach (var actionName in removeActions)
            {
                this.DeleteProfileAction(actionName, actions);
                removeCount += 1;
            }
        }

        // Legacy lists go first, then profile actions. Each delete already saves on its own, and
        // the final save after the loops runs only if something was removed.
        DeleteGroupActions(this.ProfileCommands);
        DeleteGroupActions(this.ProfileAdjustments);

        // Names are taken into a list before deleting because DeleteProfileAction changes
        // ProfileActions.
        var removeProfileActions = this.ProfileActions.Where(action => ApplicationProfileActionGroup.IsInGroup(action, groupName) && ApplicationProfileActionGroup.IsInSuperGroup(action, superGroupName)).Select(m => m.Name).ToList();
        foreach (var actionName in removeProfileActions)
        {
            this.DeleteProfileAction(actionName);
            removeCount += 1;
        }

        if (removeCount > 0)
        {
            this.SaveAfterModify(ProfileLayout20ItemType.Plugin, this.Name);
        }

        Tracer.Trace($"{removeCount} profile actions deleted with group '{groupName}'/'{superGroupName}'.");

        return true;
    }

    /// <summary>
    /// Only actions in the given super group are renamed, in both legacy lists and in
    /// ProfileActions. Saves only when something changed; always returns true.
    /// </summary>
    public Boolean RenameProfileGroup(String oldGroupName, String superGroupName, String newGroupName)
    {
        var renameCount = 0;

        void RenameGroupsInList(List<ApplicationAction> actions)
        {
            foreach (var profileAction in actions.Where(action => ApplicationProfileActionGroup.IsInSuperGroup(action, superGroupName)))
            {
                if (ApplicationProfileActionGroup.RenameGroup(profileAction, oldGroupName, newGroupName))
                {
                    renameCount += 1;
                }
            }
        }

        RenameGroupsInList(this.ProfileCommands);
        RenameGroupsInList(this.ProfileAdjustments);

        foreach (var profileAction in this.ProfileActions.Where(action => ApplicationProfileActionGroup.IsInSuperGroup(action, superGroupName)))
        {
            if (ApplicationProfileActionGroup.RenameGroup(profileAction, oldGroupName, newGroupName))
            {
                renameCount += 1;
            }
        }

        if (renameCount > 0)
        {
            this.SaveAfterModify(ProfileLayout20ItemType.Plugin, this.Name);
        }

        Tracer.Trace($"{renameCount} profile actions renamed from group '{oldGroupName}' to '{newGroupName}' in '{superGroupName}'.");
        
        return true;
    }

    #endregion

    #region Profile actions (ApplicationProfileAction)

    /// <summary>
    /// Matching is tried in four steps: exact name; a query that starts with a stored name plus
    /// separator; a stored name that ends with separator plus query; a stored name that contains
    /// the query framed by separators. For example, a stored "A___B" is found by "A___B___C" in the
    /// second step and by "B" in the third.
    /// </summary>
    public ApplicationProfileAction GetProfileAction(String actionName)
    {
        if (String.IsNullOrEmpty(actionName))
        {
            return null;
        }

        return this.ProfileActions.FirstOrDefault(action => actionName.EqualsNoCase(action.Name))
            ?? this.ProfileActions.FirstOrDefault(action => actionName.StartsWithNoCase(action.Name + ActionNameSeparator))
            ?? this.ProfileActions.FirstOrDefault(action => action.Name.EndsWithNoCase(ActionNameSeparator + actionName))
            ?? this.ProfileActions.FirstOrDefault(action => action.Name.ContainsNoCase(ActionNameSeparator + actionName + ActionNameSeparator));
    }

    public Boolean TryGetProfileAction(String actionName, out ApplicationProfileAction applicationProfileAction)
    {
        applicationProfileAction = this.GetProfileAction(actionName);
        return applicationProfileAction != null;
    }

    public Boolean TryGetProfileAction(ActionString actionString, out ApplicationProfileAction applicationProfileAction)
    {
        // Only action strings that ServiceStrings.IsProfileAction accepts are looked up, and it is
        // their parameter that is matched.
        applicationProfileAction = ServiceStrings.IsProfileAction(actionString) ? this.GetProfileAction(actionString.ActionParameter) : null;
        return applicationProfileAction != null;
    }

    public IEnumerable<ApplicationProfileAction> GetProfileActionsForTemplate(String templateActionName)
    {
        return this.ProfileActions.Where(action => action.TemplateActionName.EqualsNoCase(templateActionName));
    }

    /// <summary>
    /// Uses the loose lookup, so any match counts as a clash. A clash replaces the name's action
    /// parameter with a new GUID, and the final name is returned.
    /// </summary>
    public String AddProfileAction(ApplicationProfileAction profileAction)
    {
        if (this.TryGetProfileAction(profileAction.Name, out _))
        {
            profileAction.Name = ActionString.SetActionParameter(profileAction.Name, Helpers.NewGuid());
        }

        this.ProfileActions.Add(profileAction);
        this.SaveAfterModify(ProfileLayout20ItemType.Plugin, this.Name);

        return profileAction.Name;
    }

    /// <summary>
    /// An adjustment whose template HasReset also gets a companion reset command. The two are
    /// linked both ways, AdjustmentName on one side and ResetCommandName on the other, which
    /// TryGetResetProfileCommand checks later. Every created action is returned.
    /// </summary>
    public IEnumerable<ApplicationProfileAction> CreateProfileAction(PluginAction profileActionTemplate, String profileActionTemplateName, String displayName, String description, String groupName, String superGroupName, ActionEditorActionParameters actionParameters)
    {
        var result = new List<ApplicationProfileAction>();

        if (profileActionTemplate.IsCommand)
        {
            var command = new ApplicationProfileCommand(profileActionTemplate, profileActionTemplateName, displayName, description, groupName, superGroupName, actionParameters);
            this.ProfileActions.Add(command);
            result.Add(command);
        }
        else
        {
            var adjustment = new ApplicationProfileAdjustment(profileActionTemplate, profileActionTemplateName, displayName, description, groupName, superGroupName, actionParameters);
            this.ProfileActions.Add(adjustment);
            result.Add(adjustment);

            if (profileActionTemplate.HasReset)
            {
                var resetCommand = new ApplicationProfileCommand(profileActionTemplate, profileActionTemplateName, displayName, description, groupName, superGroupName, actionParameters);
                resetCommand.IsResetCommand = true;
                resetCommand.AdjustmentName = adjustment.Name;
                adjustment.HasReset = true;
                adjustment.ResetCommandName = resetCommand.Name;
                this.ProfileActions.Add(resetCommand);
                result.Add(resetCommand);
            }
        }

        this.SaveAfterModify(ProfileLayout20ItemType.Plugin, this.Name);

        return result;
    }

    public Boolean DeleteProfileAction(String profileActionName)
    {
        void DeleteAction(String actionName)
        {
            this.ProfileActions.RemoveAll(c => c.Name.EqualsNoCase(actionName));
            this.DeleteActionImages(actionName);
            this.DeleteActionColors(actionName);
            this.DeleteActionMetadata(actionName);
            this.Layout.RemoveExactAction(actionName);
        }

        // The lookup must happen before deletion, because deleting removes the entry it would have
        // found.
        var found = this.TryGetProfileAction(profileActionName, out var profileAction);

        DeleteAction(profileActionName);

        if (found)
        {
            // Delete counterpart/reset commands also
            if (!profileActionName.EqualsNoCase(profileAction.Name))
            {
                // name was a legacy adjustment button, and application action holds the command, remove adjustment as well
                DeleteAction(profileAction.Name);
            }

            if (this.TryGetResetProfileCommand(profileAction, out var resetCommand))
            {
                DeleteAction(resetCommand.Name);
            }
        }

        this.SaveAfterModify(ProfileLayout20ItemType.Plugin, this.Name);

        return true;
    }

    /// <summary>
    /// Moves the action and its reset command, if any, together so they stay in the same group. A
    /// null group becomes the empty string. Returns null when the action is not found.
    /// </summary>
    public IEnumerable<ApplicationProfileAction> MoveProfileAction(String profileActionName, String groupName, String superGroupName = null)
    {
        if (this.TryGetProfileAction(profileActionName, out var primaryAction))
        {
            var result = new List<ApplicationProfileAction>();

            void MoveAction(ApplicationProfileAction action)
            {
                action.GroupName = groupName ?? "";
                if (!String.IsNullOrEmpty(superGroupName))
                {
                    action.SuperGroupName = superGroupName;
                }

                result.Add(action);
            }

            MoveAction(primaryAction);
            if (this.TryGetResetProfileCommand(primaryAction, out var resetCommand))
            {
                MoveAction(resetCommand);
            }

            this.SaveAfterModify(ProfileLayout20ItemType.Plugin, this.Name);

            return result;
        }

        return null;
    }

    /// <summary>
    /// Only adjustments with HasReset qualify. The linked action must be a command marked
    /// IsResetCommand whose AdjustmentName equals the adjustment's name exactly, with case
    /// respected; otherwise no reset command is reported.
    /// </summary>
    private Boolean TryGetResetProfileCommand(ApplicationProfileAction action, out ApplicationProfileCommand resetCommand)
    {
        resetCommand = null;
        if (action is ApplicationProfileAdjustment adjustment)
        {
            if (!adjustment.HasReset)
            {
                return false;
            }

            if (!this.TryGetProfileAction(adjustment.ResetCommandName, out var resetAction))
            {
                return false;
            }

            resetCommand = resetAction as ApplicationProfileCommand;
            if (resetCommand == null)
            {
                return false;
            }

            // Sanity check
            if (!resetCommand.IsResetCommand || !resetCommand.AdjustmentName.Equals(action.Name))
            {
                resetCommand = null;
                return false;
            }
        }

        return resetCommand != null;
    }

    #endregion

    /// <summary>
    /// Renames an action everywhere it is stored: layout assignments first, then image files,
    /// colour keys and metadata files. Always returns true.
    /// </summary>
    public Boolean ReplaceAction(String oldActionName, String newActionName)
    {
        // Replace Layout Action
        this.Layout.ReplaceExactAction(oldActionName, newActionName);

        // Replace icon image file name
        this.RenameAllActionImageFiles(oldActionName, newActionName);

        // Replace action colors
        this.RenameAllActionColors(oldActionName, newActionName);

        // Replace metadata ActionName
        this.RenameAllActionMetadataFiles(oldActionName, newActionName);

        return true;
    }

    // Sets the action and state name concatenation
    public static String GetActionAndStateName(String actionName, String stateName)
    {
        // An empty or null state leaves the name unchanged; otherwise ActionString.SetStateName
        // adds the state.
        if (!stateName.IsNullOrEmpty())
        {
            return ActionString.SetStateName(actionName, stateName);
        }

        // No state name
        return actionName;
    }

    // Action names can be too long for the file system when combined with the profile directory path,
    // so long names are replaced with their length and hashes.
    private String FixLongFileName(String fileName, String fileExtension)
    {
        // A null extension becomes empty and a missing leading dot is added, so "png" becomes
        // ".png".
        if (fileExtension == null)
        {
            fileExtension = "";
        }

        if (fileExtension.Length > 0)
        {
            if (fileExtension[0] != '.')
            {
                fileExtension = "." + fileExtension;
            }
        }

        // Names within the limit keep their form, for example "Zoom" with ".png" gives "Zoom.png".
        if (fileName.Length + fileExtension.Length <= Constants.Plugin.Webassistant.MaxAllowedPath)
        {
            return fileName + fileExtension;
        }

        // Longer names become "<length>_<Knuth hash hex>_<string hash hex><extension>".
        return $"{fileName.Length}_{fileName.GetKnuthHash():X}_{new String(fileName.Reverse().ToArray()).GetKnuthHash():X}{fileExtension}";
    }

    /// <summary>
    /// Builds "&lt;sanitized name&gt;_*" with the given extension, for example "Zoom" with ".json"
    /// gives "Zoom_*.json", and searches every subfolder of the root. Throws for a null or empty
    /// name.
    /// </summary>
    private IEnumerable<FileInfo> EnumerateAllFiles(DirectoryInfo rootDirectoryInfo, String firstLevelDirectory, String fileExtension)
    {
        firstLevelDirectory.CheckNullOrEmptyArgument(nameof(firstLevelDirectory));

        firstLevelDirectory = IoHelpers.ReplaceInvalidFileNameChars(firstLevelDirectory);
        firstLevelDirectory = this.FixLongFileName(firstLevelDirectory, "");
        firstLevelDirectory += "_*";

        var fileWildCard = Path.ChangeExtension(firstLevelDirectory, fileExtension);
        var files = rootDirectoryInfo.EnumerateFiles(fileWildCard, SearchOption.AllDirectories);

        foreach (var filePath in files)
        {
            yield return filePath;
        }
    }

    /// <summary>
    /// Every file that the enumerator yields for the old name is moved to a path in which the
    /// file name's encoded old name is replaced by the encoded new one, overwriting any existing
    /// target. Returns true if at least one move succeeded.
    /// </summary>
    private Boolean RenameAllFiles(String oldActionName, String newActionName, Func<String, IEnumerable<FileInfo>> enumerateAllFiles)
    {
        var result = false;
        var oldFileName = this.FixLongFileName(IoHelpers.ReplaceInvalidFileNameChars(oldActionName), "");
        var newFileName = this.FixLongFileName(IoHelpers.ReplaceInvalidFileNameChars(newActionName), "");
        foreach (var file in enumerateAllFiles.Invoke(oldActionName))
        {
            var oldFullName = file.FullName;
            var newFullName = Path.Combine(file.DirectoryName, file.Name.Replace(oldFileName, newFileName));
            result |= IoHelpers.MoveFile(oldFullName, newFullName, overwriteTarget: true);
        }

        return result;
    }

    /// <summary>
    /// The quote followed by the generic plugin name and a dot, as it appears before an action name
    /// inside JSON text.
    /// </summary>
    private static readonly String GenericPluginTag = $"\"{CommonStrings.GenericPluginName}.";

    /// <summary>
    /// Rewrites every exact occurrence of ProfileActionGenericPluginTag into GenericPluginTag. Both
    /// the profile JSON and the colour file pass through it before deserializing.
    /// </summary>
    private static String FixGenericPluginName(String json) => json.ReplaceExactly(ProfileActionGenericPluginTag, GenericPluginTag);

    private Boolean SaveActionColors()
    {
        var filePath = this.GetActionColorFilePath();
        // An empty map deletes the colour file instead of writing an empty object.
        return this._actionColors.Count == 0 ? IoHelpers.DeleteFile(filePath) : JsonHelpers.SerializeAnyObjectToFile(this._actionColors, filePath);
    }

    private String GetActionColorFilePath() => Path.Combine(this.GetProfileDirectoryPath(), "Actions", "Colors.json");

    /// <summary>
    /// Only raises LayoutModified; nothing is saved here.
    /// </summary>
    private void OnLayoutModified(Object elementType, String elementNameOrParameter) => this.LayoutModified?.Invoke(this, new ApplicationProfileLayoutModifiedEventArgs(elementType, elementNameOrParameter));

    /// <summary>
    /// Handler for the layout's own Modified event. It saves first, then forwards the event; Plugin
    /// events are re-raised with the profile name as the element.
    /// </summary>
    private void OnLayoutModified(Object sender, ApplicationProfileLayoutModifiedEventArgs e)
    {
        this.SaveAfterModify();

        var layoutEventArgs = e;
        if (layoutEventArgs.ElementType is ProfileLayout20ItemType layoutItem)
        {
            if (layoutItem == ProfileLayout20ItemType.Plugin)
            {
                this.LayoutModified?.Invoke(this, new ApplicationProfileLayoutModifiedEventArgs(ProfileLayout20ItemType.Plugin, this.Name));
                return;
            }
        }

        this.LayoutModified?.Invoke(this, e);
    }

    /// <summary>
    /// Throws for a null callback. The time spent by the layout cleanup is traced, and the profile
    /// is saved with a Plugin event only when the layout reports a change.
    /// </summary>
    public void CleanupPluginActions(Func<String, String, Boolean> shouldActionBeUnassigned)
    {
        shouldActionBeUnassigned.CheckNullArgument(nameof(shouldActionBeUnassigned));

        var timeElapsed = new TimeElapsed();
        var result = this.Layout.CleanupPluginActions(shouldActionBeUnassigned);

        Tracer.Trace($"CleanupPluginActions: Clean up plugin actions took {timeElapsed.TotalMilliseconds:F1} ms with result={result}.");

        if (result)
        {
            this.SaveAfterModify(ProfileLayout20ItemType.Plugin, this.Name);
        }
    }

    /// <summary>
    /// Saves before notifying so that listeners see the persisted state. The save result is
    /// returned even though the event is raised in any case.
    /// </summary>
    private Boolean SaveAfterModify(Object elementType, String elementName)
    {
        var saveFile = this.SaveAfterModify();
        this.OnLayoutModified(elementType, elementName);
        
        return saveFile;
    }

    /// <summary>
    /// Every save through this path updates LastModifiedTimeUtc first.
    /// </summary>
    private Boolean SaveAfterModify()
    {
        this.LastModifiedTimeUtc = DateTime.UtcNow;

        return this.SaveFile();
    }

    public Boolean SaveFile()
    {
        try
        {
            // Without an application name there is no profile path to write to, so the save is
            // skipped with false.
            if (String.IsNullOrEmpty(this.ApplicationName))
            {
                return false;
            }

            var profileFilePath = this.GetProfileInfoFilePath();
            
            return this.SaveFileTo(profileFilePath);
        }
        catch (Exception ex)
        {
            Tracer.Warning(ex, "SaveFile: Saving profile failed.");
            return false;
        }
    }

    public Boolean SaveFileTo(String filePath)
    {
        try
        {
            // A layout without modes is never written, because TryLoadFromFile would refuse to
            // load it back.
            if (this.Layout.LayoutModes.Count == 0)
            {
                Tracer.Error($"SaveFileTo: Serious error: Layout modes count was 0.");
                return false;
            }

            var layout = this.Layout;
            // The lock is taken on the layout object, so other code that locks the same object
            // cannot change it during serialization.
            lock (layout) // make sure no-one modifies the file structures while saving
            {
                var jsonResult = this.SerializeObjectToFile(filePath);
                if (!jsonResult)
                {
                    return false;
                }
            }
        }
        catch (Exception ex)
        {
            Tracer.Warning(ex, $"SaveFileTo: SaveFile failed to save profile to {filePath}.");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Copies the whole profile directory, including colours, icons, images and metadata, while
    /// holding the layout lock. Failures are logged and return false.
    /// </summary>
    public Boolean SaveTo(String targetDirectory)
    {
        try
        {
            var layout = this.Layout;
            lock (layout) // make sure no-one modifies the file structures while saving
            {
                var sourceDirectory = this.GetProfileDirectoryPath();
                return IoHelpers.CopyDirectory(sourceDirectory, targetDirectory, recursive: true);
            }
        }
        catch (Exception ex)
        {
            Tracer.Warning(ex, $"SaveTo: SaveTo failed to save profile to {targetDirectory}.");
            return false;
        }
    }

    public Boolean Delete()
    {
        var deleteDirectory = IoHelpers.DeleteDirectory(this.GetProfileDirectoryPath());

        return deleteDirectory;
    }

    /// <summary>
    /// Replaces the layout when it is missing or of the wrong family for the device
    /// (ProfileLayout10 or ProfileLayout20), then corrects the device type and application name.
    /// Returns true if anything changed; it does not save.
    /// </summary>
    public Boolean Fix(SupportedApplicationInfo applicationInfo)
    {
        var modified = false;
        if (this.Layout == null || (applicationInfo.DeviceType.IsZalbevanOriginalFamily() && !(this.Layout is ProfileLayout10)) || (applicationInfo.DeviceType.IsZalbevanCtFamily() && !(this.Layout is ProfileLayout20)))
        {
            Tracer.Warning($"Unexpected profile layout format for device type '{applicationInfo.DeviceType}', application '{applicationInfo.Name}', profile '{this.Name}'. Creating a new layout.");
            this.SetLayout(SupportedDevices.CreateProfileLayout(applicationInfo.DeviceType, applicationInfo.Modes, default));
            modified = true;
        }

        if (this.DeviceType != applicationInfo.DeviceType)
        {
            Tracer.Warning($"Bad profile device type. Converting it to '{applicationInfo.DeviceType}', application '{applicationInfo.Name}', profile '{this.Name}'.");
            this.DeviceType = applicationInfo.DeviceType;
            modified = true;
        }

        if (!this.ApplicationName.EqualsNoCase(applicationInfo.Name))
        {
            Tracer.Warning($"Bad profile application. Fixing it for device type '{applicationInfo.DeviceType}', application '{applicationInfo.Name}', profile '{this.Name}'.");
            this.ApplicationName = applicationInfo.Name;
            modified = true;
        }

        return modified;
    }

    public Boolean TryGetPreview(EvteFen evteFen, out ApplicationProfilePreview profilePreview)
    {
        // The preview is built from the first layout mode only; with no modes, the result is null
        // and false is returned.
        var layoutMode = this.Layout.LayoutModes.FirstOrDefault();
        profilePreview = layoutMode?.GetProfilePreview(evteFen, this);
        if (profilePreview == null)
        {
            Tracer.Warning($"GetPreview: ApplicationProfile Preview cannot be generated.");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Walks every assigned layout action. Adjustment-as-command actions are unwrapped to their
    /// parameter and profile actions to their template, but the original identifier is what gets
    /// collected. The case-insensitive set drops duplicates.
    /// </summary>
    public List<String> GetPluginActionNames(String pluginName)
    {
        var unnamedPluginActions = new HashSetNoCase();

        Boolean ForEachAction(String actionIdentifier, out String pluginActionIdentifier)
        {
            pluginActionIdentifier = null;
            var actionString = new ActionString(actionIdentifier);

            // Extract action from action adjustment
            if (ServiceStrings.IsAdjustmentAsCommand(actionString))
            {
                actionString = new ActionString(actionString.ActionParameter);
            }

            // Extract action name from profile action
            else if (this.TryGetProfileAction(actionString, out var applicationAction))
            {
                actionString = new ActionString(applicationAction.TemplateActionName);
            }

            if (ServiceStrings.HasPluginName(actionString, pluginName))
            {
                unnamedPluginActions.Add(actionIdentifier);
            }

            return false;
        }

        this.Layout.ForEachAssignedAction(ForEachAction);

        return unnamedPluginActions.ToList();
    }

    public static Boolean TryLoadFromDirectory(String profileDirectoryPath, out ApplicationProfile applicationProfile)
    {
        return TryLoadFromFile(Path.Combine(profileDirectoryPath, ProfileInfoFileName), out applicationProfile);
    }

    /// <summary>
    /// Reads and parses the info file and rejects profiles without layout modes. It then records
    /// the file's folder as the profile directory, so later file paths resolve next to where it was
    /// loaded.
    /// </summary>
    public static Boolean TryLoadFromFile(String profileInfoFilePath, out ApplicationProfile applicationProfile)
    {
        applicationProfile = null;

        try
        {
            Tracer.Verbose($"ApplicationProfile.LoadFromFile: {profileInfoFilePath}.");

            var json = profileInfoFilePath.ReadTextFile();
            applicationProfile = json == null ? null : LoadFromJson(json);
            if (applicationProfile == null)
            {
                Tracer.Warning($"ApplicationProfile.LoadFromFile: Failed to load profile from file '{profileInfoFilePath}'.");
                return false;
            }

            if (applicationProfile.Layout.LayoutModes.Count == 0)
            {
                Tracer.Error("ApplicationProfile.LoadFromFile: Profile is missing LayoutModes definition - cannot initialize device layout.");
                return false;
            }

            applicationProfile._overrideProfileDirectoryPath = Path.GetDirectoryName(profileInfoFilePath);
            applicationProfile._actionColors.Clear();
            applicationProfile.LoadActionColors();

            Tracer.Verbose($"LoadFromFile: ApplicationProfile succesfully initialized from path {profileInfoFilePath}");
        }
        catch (Exception ex)
        {
            Tracer.Warning(ex, $"ApplicationProfile.LoadFromFile: Failed to load profile from file '{profileInfoFilePath}'.");
            return false;
        }

        return true;
    }

    internal static Boolean IsValidDirectoryName(String name)
    {
        // Empty names are allowed; any other name must pass IsSafeFileName, because Name and
        // ApplicationName become folder names in the profile path.
        return String.IsNullOrEmpty(name) || name.IsSafeFileName();
    }

    /// <summary>
    /// Repairs run before parsing: FixFeature53414 first, then the generic plugin tag rewrite. A
    /// profile missing its display name or having an unsafe name is rejected with null, and Init
    /// runs only on an accepted profile.
    /// </summary>
    public static ApplicationProfile LoadFromJson(String json)
    {
        try
        {
            Tracer.Verbose($"LoadFromJson: Loading profile from Json.");

            ApplicationProfile.FixFeature53414(ref json);

            json = FixGenericPluginName(json);

            var profile = JsonHelper.DeserializeObject<ApplicationProfile>(json);
            if (profile == null)
            {
                Tracer.Warning("LoadFromJson: Profile was null after loading.");
                return null;
            }

            if (String.IsNullOrEmpty(profile.DisplayName))
            {
                Tracer.Warning("LoadFromJson: Profile is missing DisplayName - cannot load profile.");
                return null;
            }

            if (!IsValidDirectoryName(profile.Name) || !IsValidDirectoryName(profile.ApplicationName))
            {
                Tracer.Warning($"{nameof(ApplicationProfile)} {nameof(profile.Name)}='{profile.Name}', {nameof(profile.ApplicationName)}='{profile.ApplicationName}' has an item that is not a valid directory name.");
                return null;
            }

            Tracer.Verbose($"LoadFromJson: Loaded ApplicationProfile for device type {profile.DeviceType}, app name {profile.ApplicationName}, profile {profile.Name}.");

            profile.Init();

            return profile;
        }
        catch (Exception ex)
        {
            // On failure, at most the first 1000 characters of the JSON are logged.
            Tracer.Warning(ex, $"LoadFromJson: Load failed with Json=`{json.GetExtract(1000)}`");
            return null;
        }
    }

    public static String FindEmbeddedProfileFilePath(Plugin plugin, DeviceType deviceType, String templateName)
    {
        return FindEmbeddedProfileFilePath(plugin?.Assembly, deviceType, templateName);
    }

    /// <summary>
    /// Tries the candidate file names from PluginPackage in order and returns the first one found
    /// in the assembly, or null when none is found or an error occurs.
    /// </summary>
    public static String FindEmbeddedProfileFilePath(Assembly assembly, DeviceType deviceType, String templateName)
    {
        try
        {
            if (null == assembly)
            {
                return null;
            }
            var profileFileNames = PluginPackage.EnumerateProfileFileNames(deviceType, templateName);
            String profileFilePath = null;
            foreach (var profileFileName in profileFileNames)
            {
                profileFilePath = assembly.FindFile(profileFileName);
                if (!String.IsNullOrEmpty(profileFilePath))
                {
                    return profileFilePath;
                }
            }

            return null;
        }
        catch (Exception ex)
        {
            Tracer.Warning(ex, $"FindEmbeddedProfileFilePath: Finding embedded profile `{templateName}` for device type {deviceType} from {assembly?.FullName} failed.");
            return null;
        }
    }

    public static ApplicationProfile LoadFromNativePlugin(Plugin plugin, DeviceType deviceType, String templateName)
    {
        return TryLoadFromNativePlugin(plugin, deviceType, templateName, out var profile, out var appInfo) ? profile : null;
    }

    /// <summary>
    /// A profile archive in the plugin's package directory takes precedence; the assembly's
    /// embedded resources are only searched when no such file exists.
    /// </summary>
    public static Boolean TryLoadFromNativePlugin(Plugin plugin, DeviceType deviceType, String templateName, out ApplicationProfile applicationProfile, out SupportedApplicationInfo applicationInfo)
    {
        applicationProfile = null;
        applicationInfo = null;

        try
        {
            // Get Profile archive from native plugin directory
            var nativePluginDirectoryProfilePath = plugin.PluginPackage.FindProfileFilePath(deviceType, templateName);
            if (!String.IsNullOrEmpty(nativePluginDirectoryProfilePath))
            {
                return TryLoadFromNativePluginPackage(plugin, deviceType, nativePluginDirectoryProfilePath, out applicationProfile, out applicationInfo);
            }

            // Get Profile archive from embedded resources
            var assemblyEmbeddedProfilePath = FindEmbeddedProfileFilePath(plugin, deviceType, templateName);
            if (String.IsNullOrEmpty(assemblyEmbeddedProfilePath))
            {
                Tracer.Warning($"TryLoadFromNativePlugin: Failed to load embedded profile '{templateName}' from native plugin '{plugin?.Name}' (null profile exe?).");
                return false;
            }

            return TryLoadFromNativePluginEmbeddedResource(plugin, deviceType, assemblyEmbeddedProfilePath, out applicationProfile, out applicationInfo);
        }
        catch (Exception ex)
        {
            Tracer.Error(ex, $"TryLoadFromNativePlugin: Failed to load embedded profile '{templateName}' for device type {deviceType} from native plugin '{plugin?.Name}'.");
            return false;
        }
    }

    private static Boolean TryLoadFromNativePluginEmbeddedResource(Plugin plugin, DeviceType deviceType, String assemblyEmbeddedProfilePath, out ApplicationProfile applicationProfile, out SupportedApplicationInfo applicationInfo)
    {
        applicationProfile = null;
        applicationInfo = null;

        Tracer.Trace($"TryLoadFromNativePluginEmbeddedResource: Loading embedded profile archive file {assemblyEmbeddedProfilePath} for device type {deviceType} from native plugin {plugin.Name}.");
             
        // The archive is extracted into a temporary folder that is removed when the using block
        // ends, so loading must finish inside it.
        using (var extractDirectory = new TemporaryDirectory())
        {
            var embeddedFilePath = plugin.Assembly.ExtractFileToDirectory(assemblyEmbeddedProfilePath, extractDirectory.DirectoryPath);
            return TryLoadFromArchive(embeddedFilePath, deviceType, out applicationProfile, out applicationInfo);
        }
    }

    /// <summary>
    /// Init is called on the extracted profile. Reading the application info is best effort: its
    /// result is ignored and applicationInfo may stay unset.
    /// </summary>
    private static Boolean TryLoadFromArchive(String filePath, DeviceType deviceType, out ApplicationProfile applicationProfile, out SupportedApplicationInfo applicationInfo)
    {
        var profileArchive = new ApplicationProfileArchive(filePath);
        if (profileArchive.TryExtractProfile(deviceType, out applicationProfile))
        {
            applicationProfile.Init();

            Tracer.Trace($"TryLoadFromArchive: Loaded profile '{applicationProfile.Name}' from archive '{filePath}'.");
            profileArchive.TryReadApplicationInfo(out applicationInfo);
            return true;
        }

        Tracer.Error($"TryLoadFromArchive: Unable to extract profile from '{filePath}'.");
        applicationProfile = null;
        applicationInfo = null;
        return false;
    }

    /// <summary>
    /// Maps a profile action string to the template action it was created from. Anything that is
    /// not a known profile action gives false and null.
    /// </summary>
    public Boolean TryExtractPluginActionFromProfileAction(ActionString actionString, out String actionName)
    {
        if (this.TryGetProfileAction(actionString, out var profileAction))
        {
            actionName = profileAction.TemplateActionName;
            return true;
        }
        else
        {
            actionName = null;
            return false;
        }
    }

    /// <summary>
    /// Must run after deserialization: it subscribes to the layout's changes and loads the colour
    /// file. Profiles built through the constructor are wired by SetLayout instead.
    /// </summary>
    private void Init()
    {
        this.Layout.Modified += this.OnLayoutModified;

        this.LoadActionColors();
    }

    #region IDisposable & friends

    private Boolean _disposed;

    /// <summary>
    /// Runs only once. Disposing detaches the layout through SetLayout(null) so the layout no
    /// longer holds this profile's handler.
    /// </summary>
    protected virtual void Dispose(Boolean disposing)
    {
        if (this._disposed)
        {
            return;
        }

        if (disposing)
        {
            this.SetLayout(null);
        }

        this._disposed = true;
    }

    public void Dispose()
    {
        this.Dispose(true);
        GC.SuppressFinalize(this);
    }

    #endregion
}
