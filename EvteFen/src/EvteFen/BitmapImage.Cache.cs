/*
 * Caches image bytes under a key built from the action name, image size, rotation and builder
 * flags, joined by a separator. AddImage stores a valid image as a byte array and drops the entry
 * for an invalid one, and TryGetImage rebuilds a BitmapImage from the stored bytes. AddImage,
 * TryGetImage and both RemoveImage overloads ignore actions whose name contains the dynamic folder
 * id, so such actions are never cached. The removal methods match keys by prefix, so they rely on
 * GetKey putting the action name first. Start, Stop and Clear all empty the cache.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Concurrent;
    using System.Linq;
    using System.Runtime.InteropServices;

    public class BitmapImageCache
    {
        private const String PARAMETER_SEPARATOR = "###";

        private readonly ConcurrentDictionaryNoCase<Byte[]> imageCache = new ConcurrentDictionaryNoCase<Byte[]>();

        public BitmapImageCache()
        {
        }

        public void Start() => this.Clear();

        public void Stop() => this.Clear();

        public void Clear() => this.imageCache.Clear();

        public void AddImage(String actionName, PluginImageSize imageSize, BitmapRotation bitmapRotation, ActionImageBuilderFlags flags, BitmapImage bitmapImage)
        {
            if (this.IsDynamicAction(actionName))
            {
                return;
            }

            var key = this.GetKey(actionName, imageSize, bitmapRotation, flags);
            if (bitmapImage.IsValid())
            {
                // Evicts randomly chosen entries until the count drops below 74 before inserting.
                // This runs even when the key already exists, so replacing an entry can still
                // evict an unrelated one.
                while (this.imageCache.Count >= 74)
                {
                    var kvp = this.imageCache.ElementAtOrDefault(Helpers.Random.Next(0, this.imageCache.Count));
                    // If another thread shrank the dictionary after Count was read,
                    // ElementAtOrDefault yields a default pair with a null key, so nothing is
                    // removed on that pass.
                    if (kvp.Key != null)
                    {
                        this.imageCache.TryRemove(kvp.Key, out _);
                    }
                }

                this.imageCache[key] = bitmapImage.ToArray();
            }
            else
            {
                // Removing the entry for an invalid image makes a later TryGetImage miss instead
                // of returning stale bytes.
                this.imageCache.TryRemove(key, out _);
            }
        }

        public Boolean TryGetImage(String actionName, PluginImageSize imageSize, BitmapRotation bitmapRotation, ActionImageBuilderFlags flags, out BitmapImage bitmapImage)
        {
            if (this.IsDynamicAction(actionName))
            {
                bitmapImage = null;
                return false;
            }

            var key = this.GetKey(actionName, imageSize, bitmapRotation, flags);
            if (this.imageCache.TryGetValue(key, out var bitmap))
            {
                // Each hit builds a new BitmapImage from the stored bytes.
                bitmapImage = BitmapImage.FromArray(bitmap);
                return true;
            }

            bitmapImage = null;
            return false;
        }

        public void RemoveImage(String actionName, Boolean affectsAllParameters)
        {
            if (this.IsDynamicAction(actionName))
            {
                return;
            }

            // Drops every size, rotation and flags variant for this exact action name.
            this.RemoveImage(actionName);

            if (affectsAllParameters)
            {
                // The prefix uses the form returned by ActionString.WithNoParameter plus the
                // separator, so it also removes keys for that action under other parameter values.
                var key = $"{ActionString.WithNoParameter(actionName)}{PARAMETER_SEPARATOR}";

                // ToList takes a snapshot of the keys before any entries are removed.
                foreach (var innerKey in this.imageCache.Keys.Where(a => a.StartsWithNoCase(key)).ToList())
                {
                    this.imageCache.TryRemove(innerKey, out _);
                }
            }
        }

        public void RemoveImage(String actionName)
        {
            if (this.IsDynamicAction(actionName))
            {
                return;
            }

            // Including the separator in the prefix stops "Foo" from matching keys for "FooBar".
            foreach (var key in this.imageCache.Keys.Where(a => a.StartsWithNoCase($"{actionName}{PARAMETER_SEPARATOR}")).ToList())
            {
                this.imageCache.TryRemove(key, out _);
            }
        }

        public void RemoveImagesForPlugin(String pluginName)
        {
            foreach (var key in this.imageCache.Keys.Where(a => {
                // The text before the first separator is the action name. Keys where the separator
                // is missing or at position 0 are skipped.
                var keyParts = a.IndexOf(PARAMETER_SEPARATOR);

                if (keyParts > 0)
                {
                    if (ServiceStrings.HasPluginName(new ActionString(a.Substring(0, keyParts)), pluginName))
                    {
                        return true;
                    }
                }

                return false;
            }).ToList())
            {
                this.imageCache.TryRemove(key, out _);
            }
        }

        private String GetKey(String actionName, PluginImageSize imageSize, BitmapRotation bitmapRotation, ActionImageBuilderFlags flags)
            => $"{actionName}{PARAMETER_SEPARATOR}{(Int32)imageSize}{PARAMETER_SEPARATOR}{(Int32)bitmapRotation}{PARAMETER_SEPARATOR}{(Int32)flags}";

        private Boolean IsDynamicAction(String actionName) => actionName.ContainsNoCase(ServiceStrings.DynamicFolderId);
    }
}
