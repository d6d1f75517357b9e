/*
 * Caches encoded action images in memory, keyed by action name, image size, rotation and builder
 * flags. The cache stores the bytes from BitmapImage.ToArray and rebuilds an image with
 * BitmapImage.FromArray on every hit. Action names containing "dynamicaction" are never stored or
 * returned. Removal works by key prefix: by action, by parameterless base action, or by plugin,
 * where the action part is the text before the first colon of a key. Start and Stop both only
 * empty the cache.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Concurrent;
    using System.Linq;

    public class BitmapImageCache
    {
        private const String TempParameterValue = "###";

        /// <summary>
        /// Holds the encoded image bytes under keys built by GetKey, with keys matched
        /// case-insensitively.
        /// </summary>
        private readonly ConcurrentDictionaryNoCase<Byte[]> _imageByActionName = new ConcurrentDictionaryNoCase<Byte[]>();

        public BitmapImageCache()
        { }

        public void Start() => this.Clear();

        public void Stop() => this.Clear();

        public void Clear() => this._imageByActionName.Clear();

        public void AddImage(String actionName, PluginImageSize imageSize, BitmapRotation bitmapRotation, ActionImageBuilderFlags flags, BitmapImage bitmapImage)
        {
            if (IsDynamicAction(actionName))
            {
                return;
            }

            // An invalid image does not store anything and drops any image already cached under
            // the same key.
            var key = GetKey(actionName, imageSize, bitmapRotation, flags);
            if (bitmapImage.IsValid())
            {
                // Randomly evicts entries until fewer than 73 remain, so the cache holds at most
                // 73 entries after the add; an existing entry for this key can be evicted too.
                while (this._imageByActionName.Count >= 73)
                {
                    var imageEntry = this._imageByActionName.ElementAtOrDefault(Helpers.Random.Next(0, this._imageByActionName.Count));
                    // A null key means the random index was past the end, for example after a
                    // concurrent removal, so the loop just tries again.
                    if (imageEntry.Key != null) this._imageByActionName.TryRemove(imageEntry.Key, out _);
                }
                this._imageByActionName[key] = bitmapImage.ToArray();
            }
            else
            {
                this._imageByActionName.TryRemove(key, out _);
            }
        }

        public Boolean TryGetImage(String actionName, PluginImageSize imageSize, BitmapRotation bitmapRotation, ActionImageBuilderFlags flags, out BitmapImage bitmapImage)
        {
            if (IsDynamicAction(actionName))
            {
                bitmapImage = null;
                return false;
            }

            var key = GetKey(actionName, imageSize, bitmapRotation, flags);
            if (this._imageByActionName.TryGetValue(key, out var data))
            {
                // Each hit decodes a new BitmapImage from the stored bytes.
                bitmapImage = BitmapImage.FromArray(data);
                return true;
            }

            bitmapImage = null;
            return false;
        }

        public void RemoveImage(String actionName, Boolean affectsAllParameters)
        {
            if (IsDynamicAction(actionName))
            {
                return;
            }

            // Removes every size, rotation and flag variant of this exact action first.
            this.RemoveImage(actionName);

            if (affectsAllParameters)
            {
                // The keys of the action without its parameter are cleared as well, so images
                // cached for any of its parameter values are removed.
                var baseActionName = ActionString.WithNoParameter(actionName);
                foreach (var key in this._imageByActionName.Keys.Where(x => x.StartsWithNoCase(baseActionName + ":")).ToList())
                {
                    this._imageByActionName.TryRemove(key, out _);
                }
            }
        }

        public void RemoveImage(String actionName)
        {
            if (IsDynamicAction(actionName))
            {
                return;
            }

            // The key list is collected with ToList before anything is removed, so the filter runs
            // over a fixed snapshot.
            foreach (var key in this._imageByActionName
                                     .Keys
                                     .Where(x => x.StartsWithNoCase(actionName + ":"))
                                     .ToList())
            {
                this._imageByActionName.TryRemove(key, out _);
            }
        }

        public void RemoveImagesForPlugin(String pluginName)
        {
            foreach (var key in this._imageByActionName
                                     .Keys
                                     .Where(
                                         x =>
                                         {
                                            var delimiterIndex = x.IndexOf(':');
                                            // Keys without a colon, or with a colon at index 0,
                                            // are never matched to a plugin.
                                            if (delimiterIndex > 0)
                                            {
                                                var actionName = new ActionString(x.Substring(0, delimiterIndex));
                                                if (actionName.HasPluginName(pluginName))
                                                {
                                                    return true;
                                                }
                                            }
                                            return false;
                                         })
                                     .ToList())
            {
                this._imageByActionName.TryRemove(key, out _);
            }
        }

        private String GetKey(String actionName, PluginImageSize imageSize, BitmapRotation bitmapRotation, ActionImageBuilderFlags flags)
        {
            // For example, action "A" with size 2, rotation 0 and flags 26 gives "A:2:0:0000001A",
            // since the flags are written as eight uppercase hex digits.
            return $"{actionName}:{(Int32)imageSize}:{(Int32)bitmapRotation}:{(Int32)flags:X8}";
        }

        private Boolean IsDynamicAction(String actionName) => actionName.ContainsNoCase("dynamicaction");
    }
}
