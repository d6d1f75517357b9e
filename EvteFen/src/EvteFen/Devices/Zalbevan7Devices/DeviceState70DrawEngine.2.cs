/*
 * Drives a 480 × 116 display split into button areas. Redraw requests mark buttons in a
 * lock-guarded bit set and signal a control-drawing task. That task takes a snapshot of the state,
 * builds static button images from a cache or the creation delegate, hands animated ones to the
 * animation list, and passes the results to the canvas renderer. A renderer callback and a
 * one-shot frame-rate timer both signal a second task that drains rendered images to the device.
 * StartPaused must run first and Resume begins sending, while Stop detaches the handlers that
 * StartPaused attaches.
 */
namespace EvteFen.Devices.Zalbevan7Devices
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using System.Timers;

    using EvteFen.CanvasDrawing;
    using EvteFen.Devices;

    public sealed class DeviceState70DrawEngine : IDisposable
    {
        private const Int32 DisplayWidth = 480;

        private const Int32 DisplayHeight = 116;

        private readonly Zalbevan70Device device;

        private readonly BitmapImageFormat imageFormat;

        private readonly TryCreateActionImageDelegate createActionImage;

        private readonly Byte[] noMappingImageBytes;

        /// <summary>
        /// Runs DoDrawControls after each page or button redraw request.
        /// </summary>
        private readonly BackgroundTask drawControlsTask;

        /// <summary>
        /// Runs DoDrawImages, the only path that sends bytes to the device.
        /// </summary>
        private readonly BackgroundTask drawImagesTask;

        /// <summary>
        /// Restarted at the end of each DoDrawImages pass, so sends to the device are spaced at
        /// least one interval apart.
        /// </summary>
        private readonly Timer fpsTimer;

        /// <summary>
        /// Guards pendingRedraws, pressedButtons, pageActions and currentApplicationName, which
        /// callers write and the drawing code reads.
        /// </summary>
        private readonly Object syncLock;

        private readonly AnimatedImageList animatedImages;

        private readonly CanvasRenderer canvasRenderer;

        private readonly List<CanvasImage> drawAreaImages;

        private String[] pageActions;

        /// <summary>
        /// One bit per button index, set when that button must be redrawn on the next pass. When
        /// all bits are set, the pass is treated as a full page redraw.
        /// </summary>
        private readonly BitArray pendingRedraws;

        /// <summary>
        /// Selects the shrunk, pressed rendering per button, for both static images and animation
        /// frames.
        /// </summary>
        private BitArray pressedButtons;

        private String currentApplicationName;

        private Boolean isWizardMode;

        /// <summary>
        /// Set by StartPaused and Pause and cleared only by Resume.
        /// </summary>
        private Boolean isPaused;

        public const Int32 ButtonCount = 9;

        private readonly BitmapImageCache imageCache;

        public BitmapImageCache ImageCache => this.imageCache;

        public DeviceState70DrawEngine(Zalbevan70Device device, BitmapImageFormat imageFormat, TryCreateActionImageDelegate createActionImageDelegate, AnimatedImageManager animatedImageManager)
        {
            this.syncLock = new Object();
            this.drawAreaImages = new List<CanvasImage>();
            this.pendingRedraws = new BitArray(139, false);
            this.pressedButtons = new BitArray(139, false);
            this.imageCache = new BitmapImageCache();
            this.device = device.CheckNullArgument(nameof(device));
            this.imageFormat = imageFormat;
            this.createActionImage = createActionImageDelegate.CheckNullArgument(nameof(createActionImageDelegate));
            this.drawControlsTask = new BackgroundTask(this.DoDrawControls, "DoDrawControls");
            this.drawImagesTask = new BackgroundTask(this.DoDrawImages, "DoDrawImages", 2);
            // The interval is in integer milliseconds: 60 frames per second gives 1000 / 60 = 16
            // ms. A null DeviceInfo or frame rate falls back to 60.
            this.fpsTimer = new Timer(1000 / (this.device.DeviceInfo?.MaxImageFps ?? 60));
            Tracer.Trace($"{nameof(this.device.DeviceInfo.MaxImageFps)} {this.device.DeviceInfo?.MaxImageFps} {nameof(this.fpsTimer.Interval)} {this.fpsTimer.Interval}");
            // The callback signals the sending task so rendered output does not wait for the
            // timer.
            this.canvasRenderer = new CanvasRenderer(480, 116, BitmapColor.Black, BitmapImageFormat.Dense, (Int32)this.device.DeviceInfo.MaxImageSize, () => this.drawImagesTask.Signal(1));
            this.animatedImages = new AnimatedImageList(animatedImageManager, BitmapImageFormat.Dense);
            this.noMappingImageBytes = EmbeddedResources.ReadBinaryFile("Images/WizardMode/NoMappingNeededDense.bin");
        }

        public void Dispose()
        {
            this.drawControlsTask.Dispose();
            this.drawImagesTask.Dispose();
            this.fpsTimer.Dispose();
            this.animatedImages.Dispose();
            this.canvasRenderer.Dispose();
        }

        public void StartPaused()
        {
            // The engine starts paused: queued images are held and the timer is not started until
            // Resume.
            this.isPaused = true;
            this.drawControlsTask.Start();
            this.drawImagesTask.Start();
            this.ImageCache.Start();
            this.canvasRenderer.Start();
            this.animatedImages.RedrawImages += this.OnRedrawAnimatedImages;
            this.animatedImages.StartPaused();
            this.fpsTimer.Elapsed += this.OnFpsTimerElapsed;
            // With AutoReset off, Elapsed fires once per Start, and DoDrawImages rearms the timer.
            this.fpsTimer.AutoReset = false;
        }

        /// <summary>
        /// Pausing first stops the timer and makes later DoDrawImages runs return early, before the
        /// handler is detached and the tasks stop.
        /// </summary>
        public void Stop()
        {
            this.Pause();
            this.fpsTimer.Stop();
            this.fpsTimer.Elapsed -= this.OnFpsTimerElapsed;
            this.drawImagesTask.Stop();
            this.drawControlsTask.Stop();
            this.canvasRenderer.Stop();
            this.ImageCache.Stop();
            this.animatedImages.Stop();
            this.animatedImages.RedrawImages -= this.OnRedrawAnimatedImages;
        }

        /// <summary>
        /// DoDrawControls still renders while paused, and its output waits in the renderer until
        /// Resume.
        /// </summary>
        public void Pause()
        {
            this.isPaused = true;
            this.animatedImages.Pause();
            this.fpsTimer.Stop();
        }

        /// <summary>
        /// The next timer tick signals DoDrawImages, which sends what queued during the pause.
        /// </summary>
        public void Resume()
        {
            this.isPaused = false;
            this.animatedImages.Resume();
            this.fpsTimer.Start();
        }

        /// <summary>
        /// DoDrawControls also checks this flag, so a redraw does not resume animations in wizard
        /// mode.
        /// </summary>
        public void SetWizardMode(Boolean setWizardMode)
        {
            this.isWizardMode = setWizardMode;
            if (this.isWizardMode)
            {
                this.animatedImages.Pause();
            }
            else
            {
                this.animatedImages.Resume();
            }
        }

        /// <summary>
        /// Marks every button and stores the page's action names, indexed by button, for the
        /// drawing task.
        /// </summary>
        public void RequestPageRedraw(String[] pageActionNames, BitArray buttonsPressed, String requestReason, String applicationName)
        {
            Tracer.Trace($"{this.device.Type} {nameof(this.RequestPageRedraw)} {buttonsPressed.ToBitString()} reason {requestReason} {applicationName}");
            lock (this.syncLock)
            {
                this.pendingRedraws.SetAll(true);
                if (buttonsPressed == null)
                {
                    this.pressedButtons.SetAll(true);
                }
                else
                {
                    this.pressedButtons.CopyFrom(buttonsPressed);
                }

                this.pageActions = pageActionNames;
                this.currentApplicationName = applicationName;
            }

            this.drawControlsTask.Signal();
        }

        /// <summary>
        /// Reuses the action names of the last page request. Earlier undrawn bits stay set, so
        /// several requests can merge into one pass.
        /// </summary>
        public void RequestButtonRedraw(Int32 buttonToRedraw, BitArray buttonsPressed, String requestReason, String applicationName)
        {
            Tracer.Trace($"{nameof(this.RequestButtonRedraw)} buttonToRedraw {buttonToRedraw} {nameof(buttonsPressed)} {buttonsPressed.ToBitString()} {this.device.Type} {requestReason} {applicationName}");
            // Out-of-range indexes are logged and dropped without touching any state.
            if (buttonToRedraw < 0 || buttonToRedraw >= 139)
            {
                Tracer.Warning("Invalid button index.");
                return;
            }

            lock (this.syncLock)
            {
                this.pendingRedraws.Set(buttonToRedraw, true);
                // As in the page path, the array is copied into the existing one, and a null state
                // is treated as every button pressed.
                if (buttonsPressed == null)
                {
                    this.pressedButtons.SetAll(true);
                }
                else
                {
                    this.pressedButtons.CopyFrom(buttonsPressed);
                }
                this.currentApplicationName = applicationName;
            }

            this.drawControlsTask.Signal();
        }

        /// <summary>
        /// Draws each marked button that has an area, an action name and a static image, then
        /// submits them all in one Draw call.
        /// </summary>
        private void DoDrawControls()
        {
            String[] pageActionNames;
            BitArray buttonsToRedraw;
            BitArray buttonsPressed;
            String applicationPrefix;
            lock (this.syncLock)
            {
                applicationPrefix = this.currentApplicationName;
                // Clearing inside the same lock as the copy means a request that arrives during
                // drawing sets fresh bits for a later pass.
                buttonsToRedraw = this.pendingRedraws.Clone() as BitArray;
                this.pendingRedraws.SetAll(false);
                pageActionNames = this.pageActions;
                buttonsPressed = this.pressedButtons.Clone() as BitArray;
            }

            Tracer.Trace($"{nameof(DeviceState70DrawEngine)} {nameof(this.DoDrawControls)} {buttonsToRedraw.ToBitString()} {buttonsPressed.ToBitString()} {this.device.Type} {applicationPrefix}");
            // Paused so animation frames are not drawn into areas being replaced.
            this.animatedImages.Pause();
            this.drawAreaImages.Clear();

            var flags = ActionImageBuilderFlags.ResizeActionGraphicCentered;
            // A full redraw drops all animations and requests dimmed images. Only that flag lets
            // TryCreateActionImage read the cache.
            if (buttonsToRedraw.HasAllSet())
            {
                this.animatedImages.RemoveAllImages();
                flags |= ActionImageBuilderFlags.DimmedActions;
            }

            for (var i = 0; i <= PluginDevice.ActionKeyCount; i++)
            {
                if (!buttonsToRedraw.Get(i))
                {
                    continue;
                }

                if (!this.device.TryGetButtonArea(i, out var actionArea))
                {
                    continue;
                }

                if (!pageActionNames.TryGetItem(i, out var actionString))
                {
                    continue;
                }

                if (!this.TryDrawActionImage(i, buttonsPressed.Get(i), actionArea, actionString, flags, out var imageBytes))
                {
                    continue;
                }

                // A static image replaces any animation in this area. Animated actions never get
                // here, because TryDrawActionImage returns false for them.
                this.animatedImages.RemoveImage(i);
                this.drawAreaImages.Add(new CanvasImage(actionArea, imageBytes));
            }

            if (this.drawAreaImages.Count > 0)
            {
                this.canvasRenderer.Draw(this.drawAreaImages);
            }

            // Resumes only when neither Pause nor wizard mode holds animations.
            if (!this.isPaused && !this.isWizardMode)
            {
                this.animatedImages.Resume();
            }
        }

        /// <summary>
        /// Returns true with bytes for a static 116 × 116 image. It returns false when no image
        /// exists, and also for animated actions, which the animation list draws instead.
        /// </summary>
        private Boolean TryDrawActionImage(Int32 buttonIndex, Boolean isPressed, CanvasArea area, String actionString, ActionImageBuilderFlags flags, out Byte[] imageBytes)
        {
            imageBytes = null;
            if (ActionString.IsNoAction(actionString))
            {
                imageBytes = this.noMappingImageBytes;
                return imageBytes != null;
            }

            if (!this.TryCreateActionImage(actionString, PluginImageSize.Width116, BitmapRotation.Horizontal, flags, out var image))
            {
                return false;
            }

            if (image.FrameCount > 0)
            {
                this.animatedImages.AddImage(image, 162, 162, buttonIndex, area.Location.X, area.Location.Y);
                return false;
            }

            using (var builder = new BitmapBuilder(PluginImageSize.Width116))
            {
                builder.Clear(BitmapColor.Black);
                if (isPressed)
                {
                    // A pressed key is shrunk to 20/21 of its size and centred. For example, 116 ×
                    // 116 becomes 110 × 110 at offset (3, 3), leaving a black border.
                    // A copy is shrunk, so the image that is being added to the cache keeps its size.
                    image = BitmapImage.FromArray(image.ToArray());
                    image.Resize(image.Width * 20 / 21, image.Height * 20 / 21);
                    builder.DrawImage(image, (builder.Width - image.Width) / 2, (builder.Height - image.Height) / 2);
                }
                else
                {
                    builder.DrawImage(image, 0, 0);
                }

                imageBytes = builder.ToArray();
            }

            return imageBytes != null;
        }

        private Boolean TryCreateActionImage(String actionName, PluginImageSize imageSize, BitmapRotation rotation, ActionImageBuilderFlags flags, out BitmapImage image)
        {
            // Partial redraws skip the cache and always call the creation delegate.
            if (flags.HasFlag(ActionImageBuilderFlags.DimmedActions) && this.ImageCache.TryGetImage(actionName, imageSize, rotation, flags, out image))
            {
                return true;
            }

            image = null;
            if (!this.createActionImage(actionName, imageSize, rotation, flags, out var bitmapImage))
            {
                return false;
            }

            // Only static images are cached, stored with their name, size, rotation and flags. The
            // add runs on a separate task so drawing does not wait for it.
            if (bitmapImage.FrameCount == 0)
            {
                Helpers.StartNewTask(() => this.ImageCache.AddImage(actionName, imageSize, rotation, flags, bitmapImage));
            }

            image = bitmapImage;
            return true;
        }

        /// <summary>
        /// Draws the event's frame into every listed control area, using a clone of the pressed
        /// state taken under the lock.
        /// </summary>
        private void OnRedrawAnimatedImages(Object sender, AnimatedImageListRedrawImagesEventArgs e)
        {
            BitArray buttonsPressedClone;
            lock (this.syncLock)
            {
                buttonsPressedClone = this.pressedButtons.Clone() as BitArray;
            }

            this.canvasRenderer.Draw(e.Controls.Select(x => new CanvasImage(x.ControlArea, RenderFrameBytes(e.Frame, buttonsPressedClone.Get(x.ControlIndex)))).ToList());
        }

        private void OnFpsTimerElapsed(Object sender, ElapsedEventArgs e) => this.drawImagesTask.Signal(2);

        /// <summary>
        /// Sends each queued rendered image to the device at its area's location and size, then
        /// rearms the one-shot timer.
        /// </summary>
        private void DoDrawImages()
        {
            // Returning here skips the timer restart, leaving it stopped until Resume.
            if (this.isPaused)
            {
                return;
            }

            while (this.canvasRenderer.TryGetImage(out var image))
            {
                var location = image.Area.Location;
                this.device.SetDisplayImage(location.X, location.Y, location.Width, location.Height, this.imageFormat, image.ImageBytes);
            }

            this.fpsTimer.Start();
        }

        /// <summary>
        /// Pressed frames get the same 20/21 shrink, centred on a black 116 × 116 bitmap, as static
        /// images in TryDrawActionImage.
        /// </summary>
        internal static Byte[] RenderFrameBytes(BitmapImageFrame frame, Boolean isPressed)
        {
            if (!isPressed)
            {
                return frame.ToArray();
            }

            using (var bitmapBuilder = new BitmapBuilder(PluginImageSize.Width116))
            {
                bitmapBuilder.Clear(BitmapColor.Black);
                var bitmapImage = BitmapImage.FromArray(frame.ToArray());
                bitmapImage.Resize(bitmapImage.Width * 20 / 21, bitmapImage.Height * 20 / 21);
                bitmapBuilder.DrawImage(bitmapImage, (bitmapBuilder.Width - bitmapImage.Width) / 2, (bitmapBuilder.Height - bitmapImage.Height) / 2);
                return bitmapBuilder.ToArray();
            }
        }
    }
}
