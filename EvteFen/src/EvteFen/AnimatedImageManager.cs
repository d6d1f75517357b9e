/*
 * Produces frame sets for animated images and caches them both in memory and as binary-serialized
 * files under a Frames temp directory. AddFrames builds a key from the version prefix, size,
 * format and image hash, then looks in memory and next on disk. A hit raises FramesAdded at once;
 * a miss builds the frames on a background task that saves them, raises FramesAdded and then fills
 * the memory cache. Start removes files written under another version prefix.
 */
namespace EvteFen
{
    using System;
    using System.IO;
    using System.Runtime.Serialization.Formatters.Binary;
    using System.Threading.Tasks;

    public class AnimatedImageManager : EvteFenManagerBase
    {
        private readonly BinaryFormatter _binaryFormatter = new BinaryFormatter();

        private readonly IndexedCacheNoCase<AnimatedImageFrames> _cache = new IndexedCacheNoCase<AnimatedImageFrames>(NumericConstants.azw(101));

        private readonly String _cacheDirectoryPath;

        /// <summary>
        /// Begins every cache key and file name, so files from other AnimatedImageFrames versions
        /// can be told apart by name alone.
        /// </summary>
        private readonly String _cacheHeaderPrefix;

        public AnimatedImageManager(INativeApi nativeApi, EvteFen evteFen)
            : base(nativeApi, evteFen)
        {
            this._cacheDirectoryPath = Path.Combine(Helpers.GetZalbevanTempDirectory(), "Frames");
            this._cacheHeaderPrefix = $"V{AnimatedImageFrames.CurrentVersion}_";
        }

        /// <summary>
        /// Deletes each file in the cache directory whose name lacks the current prefix; any
        /// failure is traced and the rest of that cleanup is abandoned.
        /// </summary>
        public void Start()
        {
            try
            {
                if (IoHelpers.TryGetDirectoryInfo(this._cacheDirectoryPath, out var info))
                {
                    foreach (var file in info.EnumerateFiles())
                    {
                        if (file.Name.StartsWithNoCase(this._cacheHeaderPrefix) == false)
                        {
                            IoHelpers.DeleteFile(file.FullName);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Tracer.Error(e, $"Clearing cache in \"{this._cacheDirectoryPath}\" failed");
            }
        }

        public void Stop()
        {
        }

        /// <summary>
        /// Add image frames to current collection. Returns false if image were not available at the moment. In that case
        /// <see cref="FramesAdded"/> event will be triggered in since the image is cached.
        /// </summary>
        public Boolean AddFrames(BitmapImage image, BitmapImageFormat imageFormat, Int32 width, Int32 height, Object tag)
        {
            var hash = image.GetKnuthHash();
            // Example: width 32 and height 16 give the prefix, then 32_16_, then the format and
            // the hash, so one image at two sizes or formats yields two separate entries.
            var hashString = $"{this._cacheHeaderPrefix}{width}_{height}_{imageFormat}_{hash}";
            if (this._cache.TryGetValue(hashString, out var frames) || this.TryLoadFrames(hashString, out frames))
            {
                this.FramesAdded?.Invoke(this, new AnimatedImageFramesAddedEventArgs(frames, tag));
                return true;
            }
            else
            {
                Tracer.Trace($@"Starting new task to prepare frames for hash ""{hashString}""");
                // On a miss the caller gets false, and FramesAdded fires later from the background
                // task with the same tag, after the frames are written to disk; the memory cache
                // is filled only after the handlers return.
                Helpers.StartNewTask(() =>
                {
                    var tmpFrames = new AnimatedImageFrames(image, imageFormat, width, height);
                    this.SaveFrames(hashString, tmpFrames);
                    this.FramesAdded?.Invoke(this, new AnimatedImageFramesAddedEventArgs(tmpFrames, tag));
                    this._cache.Add(hashString, tmpFrames);
                }).ConfigureAwait(false);
                return false;
            }
        }

        /// <summary>
        /// Returns false for a missing directory or file, a wrong type, a different version or any
        /// read failure; the caller then rebuilds the frames and SaveFrames overwrites the file.
        /// </summary>
        private Boolean TryLoadFrames(String hash, out AnimatedImageFrames frames)
        {
            frames = null;

            if (!Directory.Exists(this._cacheDirectoryPath))
            {
                return false;
            }

            var filePathName = this.GetCacheFilePath(hash);
            if (!File.Exists(filePathName))
            {
                return false;
            }

            var result = false;

            try
            {
                using (var stream = new FileStream(filePathName, FileMode.Open, FileAccess.Read))
                {
                    if (this._binaryFormatter.Deserialize(stream) is AnimatedImageFrames fromCache)
                    {
                        if (fromCache.Version == AnimatedImageFrames.CurrentVersion)
                        {
                            // Loaded frames go into the memory cache, so the next request for this
                            // key skips the disk.
                            this._cache.Add(hash, fromCache);
                            frames = fromCache;
                            result = true;
                        }
                        else
                        {
                            Tracer.Trace($"Deleting cache entry for {hash} because it is for version {fromCache.Version} and this instance uses {AnimatedImageFrames.CurrentVersion}. Cache entry will be recreated.");
                            result = false;
                        }
                    }
                    else
                    {
                        Tracer.Trace($@"Removing unusable frame cache file for hash ""{hash}"". Cache will be recreated.");
                        result = false;
                    }
                }
            }
            catch (Exception e)
            {
                Tracer.Error(e, $@"Loading and deserializing cache file ""{filePathName}"" failed");
            }

            return result;
        }

        /// <summary>
        /// Creates the directory if needed and writes with FileMode.Create, truncating any existing
        /// file; failures are only traced, and AddFrames still delivers the frames.
        /// </summary>
        private void SaveFrames(String hash, AnimatedImageFrames frames)
        {
            var filePathName = this.GetCacheFilePath(hash);
            IoHelpers.EnsureDirectoryExists(this._cacheDirectoryPath);

            try
            {
                using (var stream = new FileStream(filePathName, FileMode.Create, FileAccess.Write))
                {
                    this._binaryFormatter.Serialize(stream, frames);
                }

                Tracer.Trace($"Cached \"{hash}\"");
            }
            catch (Exception e)
            {
                Tracer.Error(e, $"Saving and serializing cache file \"{filePathName}\" failed");
            }
        }

        private String GetCacheFilePath(String hash) => Path.Combine(this._cacheDirectoryPath, $"{hash}.dat");

        public event EventHandler<AnimatedImageFramesAddedEventArgs> FramesAdded;
    }
}
