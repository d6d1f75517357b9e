/*
 * Supplies AnimatedImageFrames for an image at a given size and format. It looks first in an
 * in-memory cache, then in serialized files in an AnimatedImages folder under the temporary
 * directory, and otherwise builds the frames on a background task. Whenever frames are found or
 * built, they are reported through FramesAdded along with the caller's tag, which
 * AnimatedImageList uses to match results to controls. Cache keys and file names start with the
 * frame version, and Start deletes files that lack the current prefix.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading.Tasks;

namespace EvteFen
{
    using EvteFen = global::Zalbevan.EvteFen;
    public class AnimatedImageManager : EvteFenManagerBase
    {
        private readonly String cachePath;
        private readonly String cacheFileNamePrefix;
        private readonly BinaryFormatter binaryFormatter = new BinaryFormatter();
        private readonly IndexedCacheNoCase<AnimatedImageFrames> frames = new IndexedCacheNoCase<AnimatedImageFrames>(100);

        public event EventHandler<AnimatedImageFramesAddedEventArgs> FramesAdded;

        public AnimatedImageManager(INativeApi nativeApi, EvteFen evteFen)
            : base(nativeApi, evteFen)
        {
            this.cachePath = Path.Combine(Helpers.GetZalbevanTempDirectory(), "AnimatedImages");
            // With CurrentVersion 13 this is F13_, so changing the version changes every key and
            // file name.
            this.cacheFileNamePrefix = $"F{AnimatedImageFrames.CurrentVersion}_";
        }

        /// <summary>
        /// Files whose names lack the current prefix, such as those written for another frame
        /// version, are deleted. Errors are logged, never thrown.
        /// </summary>
        public void Start()
        {
            try
            {
                if (IoHelpers.TryGetDirectoryInfo(this.cachePath, out var directoryInfo))
                {
                    foreach (var fileInfo in directoryInfo.EnumerateFiles())
                    {
                        if (fileInfo.Name.StartsWithNoCase(this.cacheFileNamePrefix) == false)
                        {
                            IoHelpers.DeleteFile(fileInfo.FullName);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Tracer.Error(e, $"Unable to enumerate files in '{this.cachePath}'.");
            }
        }

        public void Stop()
        {
        }

        public Boolean AddFrames(BitmapImage image, BitmapImageFormat imageFormat, Int32 width, Int32 height, Object tag)
        {
            var imageHash = image.GetKnuthHash();
            // For a 90x90 image at version 13, the key starts with F13_90x90_ and is followed by
            // the format and the content hash. The same key also names the cache file.
            var key = $"{this.cacheFileNamePrefix}{width}x{height}_{imageFormat}_{imageHash}";

            // On a hit, the event is raised on the caller's thread before true is returned. On a
            // miss, false is returned at once and the event comes later from the background task.
            if (this.frames.TryGetValue(key, out var animatedImageFrames) || this.TryLoadFrames(key, out animatedImageFrames))
            {
                var animatedImageFramesAdded = this.FramesAdded;
                if (animatedImageFramesAdded != null)
                {
                    animatedImageFramesAdded.Invoke(this, new AnimatedImageFramesAddedEventArgs(animatedImageFrames, tag));
                }
                return true;
            }

            Tracer.Trace("Processing frames for '" + key + "' in background thread.");

            Helpers.StartNewTask(() =>
            {
                var frames = new AnimatedImageFrames(image, imageFormat, width, height);

                // Stored in memory before saving, so later requests for this key skip both the
                // disk and the rebuild.
                this.frames.Add(key, frames);

                this.SaveFrames(key, frames);

                var animatedImageFramesAdded = this.FramesAdded;
                if (animatedImageFramesAdded != null)
                {
                    animatedImageFramesAdded.Invoke(this, new AnimatedImageFramesAddedEventArgs(frames, tag));
                }

            }, TaskCreationOptions.DenyChildAttach).ConfigureAwait(false);

            return false;
        }

        private Boolean TryLoadFrames(String key, out AnimatedImageFrames frames)
        {
            frames = null;
            if (!Directory.Exists(this.cachePath))
            {
                return false;
            }

            var filePath = this.GetCacheFilePath(key);
            if (!File.Exists(filePath))
            {
                return false;
            }

            try
            {
                using (FileStream fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                {
                    if (this.binaryFormatter.Deserialize(fileStream) is AnimatedImageFrames animatedFrames)
                    {
                        // A version mismatch returns false, so AddFrames rebuilds the frames and
                        // SaveFrames overwrites this file.
                        if (animatedFrames.Version == AnimatedImageFrames.CurrentVersion)
                        {
                            this.frames.Add(key, animatedFrames);
                        }
                        else
                        {
                            Tracer.Trace($"Frame version: {animatedFrames.Version} doesn't match Current version: {  AnimatedImageFrames.CurrentVersion}");
                            return false;
                        }
                        frames = animatedFrames;
                        Tracer.Trace("Loaded animation frames for '" + key + "'.");
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                Tracer.Error(e, $"Unable to deserialize '{filePath}'.");
            }
            // Also reached when the file holds another type or fails to deserialize.
            return false;
        }

        private void SaveFrames(String key, AnimatedImageFrames frames)
        {
            var filePath = this.GetCacheFilePath(key);
            IoHelpers.EnsureDirectoryExists(this.cachePath);

            try
            {
                // FileMode.Create truncates an existing file, so an outdated file is replaced
                // whole.
                using (FileStream fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write))
                {
                    this.binaryFormatter.Serialize(fileStream, frames);
                }
                Tracer.Trace("Saved animation frames for '" + key + "'.");
            }
            catch (Exception e)
            {
                Tracer.Error(e, "Unable to serialize frames for '" + filePath + "'.");
            }
        }

        private String GetCacheFilePath(String key)
        {
            return Path.Combine(this.cachePath, key + AnimatedImageFrames.FileExtension);
        }
    }

    /// <summary>
    /// Passes the user info to login-status handlers as given.
    /// </summary>
    public class CloudUserLoginStatusEventArgs : EventArgs
    {
        private readonly CloudUserInfo userInfo;

        public CloudUserInfo UserInfo => this.userInfo;

        public CloudUserLoginStatusEventArgs(CloudUserInfo userInfo)
        {
            this.userInfo = userInfo;
        }
    }
}
