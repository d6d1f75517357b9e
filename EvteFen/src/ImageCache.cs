using System;
using System.Collections.Generic;
using System.Linq;
using Zalbevan;

// cache that stores the last generated image for all plugin actions. the key is simply the action's full unique name, ex: 'Con.FM.PluginName.Action';
// the images are stored as bytes, but can be obtained as an already-loaded BitmapImage.
// IMPORTANT: the assumption here is that icons are not dynamically generated - if that is the case, the cache logic will have to be redesigned.
internal class ImageCache
{
    // -- PRIVATE FIELDS -----------------------------------------------------------------

    private readonly DictionaryNoCase<Byte[]> _cache = new DictionaryNoCase<Byte[]>();

    // -- PUBLIC METHODS -----------------------------------------------------------------

    public void AddImage(String fullActionName, PluginImageSize size, BitmapImage image)
    {
        // Dynamic actions are never cached, because their images may change. Add, get and remove
        // all ignore them.
        if (IsDynamicAction(fullActionName))
        {
            return;
        }

        // Each size gets its own entry, e.g. "Con.FM.PluginName.Action.<size>".
        var key = this.GetKey(fullActionName, size);
        lock (this._cache)
        {
            // A null image is stored as a null entry rather than removing the key.
            this._cache[key] = image?.ToArray();
        }
    }

    public Boolean TryGetImage(String fullActionName, PluginImageSize size, out BitmapImage image)
    {
        if (IsDynamicAction(fullActionName))
        {
            image = null;
            return false;
        }

        var key = this.GetKey(fullActionName, size);
        lock (this._cache)
        {
            if (this._cache.TryGetValueSafe(key, out var imageBytes))
            {
                // Every hit builds a new BitmapImage from the stored bytes.
                image = BitmapImage.FromArray(imageBytes);
                return true;
            }
        }

        image = null;
        return false;
    }

    public void RemoveImage(String pluginName, String groupName, String actionName)
    {
        var partialKey = this.GetPartialKey(pluginName, groupName, actionName);

        if (IsDynamicAction(partialKey))
        {
            return;
        }

        lock (this._cache)
        {
            // A prefix match drops every size of the action, and also any other key that begins
            // with the same text. The keys are copied to a list first because the dictionary
            // cannot change while it is being enumerated.
            var keysToRemove = this._cache.Keys.Where(key => key.StartsWithNoCase(partialKey)).ToList();
            foreach (var key in keysToRemove)
            {
                this._cache.Remove(key);
            }
        }
    }

    // -- PRIVATE METHODS ----------------------------------------------------------------

    private String GetKey(String fullActionName, PluginImageSize size) => $"{fullActionName}.{size}";

    private String GetPartialKey(String pluginName, String groupName, String actionName) => ActionString.ToString(pluginName, groupName, actionName);

    private Boolean IsDynamicAction(String fullActionName) => fullActionName.StartsWithNoCase("__dynamicaction");
}
