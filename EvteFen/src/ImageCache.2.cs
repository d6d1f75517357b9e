using System.Linq;
using Zalbevan;

/// <summary>
/// Caches the images of plugin actions.
/// </summary>
internal class ImageCache
{
    /// <summary>
    /// Keys are action identifier plus size and compare case-insensitively, so removal by prefix
    /// also ignores case.
    /// </summary>
    private readonly DictionaryNoCase<byte[]> imageInfoMap = new DictionaryNoCase<byte[]>();

    /// <summary>
    /// Adds an image for a plugin action
    /// </summary>
    /// <param name="actionIdentifier">The action identifier</param>
    /// <param name="size">The image size</param>
    /// <param name="image">The image</param>
    public void AddImage(string actionIdentifier, PluginImageSize size, BitmapImage image)
    {
        // Skip adding images for dynamic (sub) actions!
        if (this.IsDynamicAction(actionIdentifier))
        {
            return;
        }

        var key = this.GetKey(actionIdentifier, size);
        // All access to the map is under this lock because the cache is shared between threads.
        lock (this.imageInfoMap)
        {
            // A null image is stored as a null entry and still counts as found by TryGetImage.
            this.imageInfoMap[key] = image?.ToArray();
        }
    }

    /// <summary>
    /// Gets the image for an action identifier
    /// </summary>
    /// <param name="actionIdentifier">The action identifier</param>
    /// <param name="size">The image size</param>
    /// <param name="image">The image</param>
    /// <returns>True if the image was found</returns>
    public bool TryGetImage(string actionIdentifier, PluginImageSize size, out BitmapImage image)
    {
        if (this.IsDynamicAction(actionIdentifier))
        {
            image = null;
            return false;
        }

        var key = this.GetKey(actionIdentifier, size);
        lock (this.imageInfoMap)
        {
            if (this.imageInfoMap.TryGetValueSafe(key, out var imageBytes))
            {
                // A fresh bitmap is built from the stored bytes on each lookup.
                image = BitmapImage.FromArray(imageBytes);
                return true;
            }

            image = null;
            return false;
        }
    }

    /// <summary>
    /// Removes all the images associated with the specified device type/plugin identifier/action id.
    /// </summary>
    /// <param name="deviceType">The device type to remove (or null for all)</param>
    /// <param name="pluginIdentifier">The plugin identifier to remove (or null for all)</param>
    /// <param name="actionId">The action id to remove (or null for all)</param>
    public void RemoveImage(string deviceType, string pluginIdentifier, string actionId)
    {
        // Every key beginning with this prefix is removed, covering all sizes, and all actions
        // when only a leading part is given.
        var partialKey = this.GetPartialKey(deviceType, pluginIdentifier, actionId);
        // Ignore undefined (dynamic) actions!
        if (this.IsDynamicAction(partialKey))
        {
            return;
        }

        lock (this.imageInfoMap)
        {
            // Keys are copied to a list first because the dictionary cannot be modified while it
            // is being enumerated.
            var keysToRemove = this.imageInfoMap.Keys.Where(k => k.StartsWithNoCase(partialKey)).ToList();
            foreach (var key in keysToRemove)
            {
                this.imageInfoMap.Remove(key);
            }
        }
    }

    /// <summary>
    /// Gets the key to use for the image map.
    /// </summary>
    private string GetKey(string actionIdentifier, PluginImageSize size)
    {
        // For example "dev/plugin/action" and size Large give "dev/plugin/action-Large", so a
        // removal prefix matches every size of one action.
        return $"{actionIdentifier}-{size}";
    }

    /// <summary>
    /// Gets a partial key to use for the image map.
    /// </summary>
    /// <remarks>Used when removing images from the action image map.</remarks>
    private string GetPartialKey(string deviceType, string pluginIdentifier, string actionId)
    {
        return ActionString.ToString(deviceType, pluginIdentifier, actionId);
    }

    /// <summary>
    /// Check if the identifier or actionId props contains dynamic (adjustment, etc.)
    /// </summary>
    /// <param name="actionIdentifier">unique identifier, optionally extended with command part</param>
    /// <returns>True, if this is a dynamic action identier</returns>
    private bool IsDynamicAction(string actionIdentifier)
    {
        return actionIdentifier.StartsWithNoCase("local/undefined/");
    }
}
