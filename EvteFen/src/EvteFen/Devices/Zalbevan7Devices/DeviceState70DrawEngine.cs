/*
 * Draws the device's button images and sends them to the device using two background tasks. Redraw
 * requests record, under a lock, the page's action names, which buttons need drawing and which are
 * pressed, then signal the controls task. That task takes a snapshot of this state and builds a
 * static image for each requested button, or hands animated images to the animated image list;
 * finished static images go into a render queue. The render queue's callback and a one-shot frame
 * timer both signal the images task, which sends queued images to the device unless paused and
 * then restarts the timer. StartPaused must run before Resume, and Stop undoes what StartPaused
 * attached.
 */
namespace EvteFen.Devices.Zalbevan7Devices
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Timers;

    using EvteFen.CanvasDrawing;

    /// <summary>
    /// Owns the tasks, timer, queue and animated list it creates, and releases them in Dispose.
    /// </summary>
    public sealed class DeviceState70DrawEngine : IDisposable
    {
        public const Int32 ButtonCount = 9;

        /// <summary>
        /// Ratio used to shrink pressed images: each side is multiplied by the nominator, then
        /// integer-divided by the denominator, in both TryDrawActionImage and RenderFrame.
        /// </summary>
        private static readonly Int32 _pressedScaleNominator = NumericConstants.azw(20);
        private static readonly Int32 _pressedScaleDenominator = NumericConstants.azw(21);

        /// <summary>
        /// Holds static action images. TryCreateActionImage adds to it in the background and reads
        /// from it only when the preview flag is set.
        /// </summary>
        private readonly BitmapImageCache _imageCache = new BitmapImageCache();

        private readonly Zalbevan70Device _device;                             // Current device connection
        private readonly BitmapImageFormat _bitmapFormat;                       // The device buttons image format
        private readonly TryCreateActionImageDelegate _createActionImageDelegate;
        private readonly Byte[] _noActionFrameImageData;                        // Raw image for buttons without action
        private readonly BackgroundTask _drawControlsTask;                      // Background task for drawing button images
        private readonly BackgroundTask _drawImagesTask;                        // Background task for drawing images on device
        private readonly Timer _drawImagesTimer;                                // Timer to limit fps
        /// <summary>
        /// Guards the page names, draw bits, pressed bits and application name, which request
        /// callers, the controls task and the animation handler all share.
        /// </summary>
        private readonly Object _drawControlsLock = new Object();
        private readonly AnimatedImageList _animatedImageCtrlList;              // List of animated images
        private readonly CanvasRenderQueue _imageToDeviceQueue;                 // Action image queue to be sent to device
        /// <summary>
        /// Cleared at the start of each DoDrawControls pass and filled with that pass's static
        /// images before they are queued.
        /// </summary>
        private readonly List<DrawnImage> _newImagesInQueue = new List<DrawnImage>();

        private readonly Int32 _fullFrameAreaWidth = NumericConstants.azw(76);
        private readonly Int32 _fullFrameAreaHeight = NumericConstants.azw(76);
        private readonly Int32 _pressedImageOffset = NumericConstants.azw(175);

        private String[] _pageActionNames;                  // Last draw request
        /// <summary>
        /// Set by redraw requests and cleared when DoDrawControls takes its snapshot, so a request
        /// that arrives during a pass is kept for the next pass.
        /// </summary>
        private readonly BitArray _buttonsToDraw = new BitArray(17);
        private BitArray _buttonsPressed = new BitArray(17);
        private String _applicationName;                    // Last draw request
        private Boolean _wizardMode;
        private Boolean _paused;                            // when paused, no drawing is done

        public BitmapImageCache ImageCache => this._imageCache;

        public DeviceState70DrawEngine(Zalbevan70Device device, BitmapImageFormat imageFormat, TryCreateActionImageDelegate createActionImageDelegate, AnimatedImageManager animatedImageManager)
        {
            this._device = device.CheckNullArgument(nameof(device));
            this._bitmapFormat = imageFormat;
            this._createActionImageDelegate = createActionImageDelegate.CheckNullArgument(nameof(createActionImageDelegate));
            this._drawControlsTask = new BackgroundTask(this.DoDrawControls, "Draw Controls");
            this._drawImagesTask = new BackgroundTask(this.DoDrawImages, "Draw Images", 2);
            // If DeviceInfo is null the rate falls back to 40, which gives a 1000 / 40 = 25 ms
            // interval. Integer division rounds down, so 60 fps gives 16 ms.
            var maxImagesPerSecond = this._device.DeviceInfo?.MaxImageFps ?? 40;
            this._drawImagesTimer = new Timer(1000 / maxImagesPerSecond);
            Tracer.Trace($"DeviceState70DrawEngine - MaxImageFPS = {this._device.DeviceInfo?.MaxImageFps}, Timer intervals = {this._drawImagesTimer.Interval}ms");
            this._animatedImageCtrlList = new AnimatedImageList(animatedImageManager, BitmapImageFormat.Rgb565);
            this._noActionFrameImageData = EmbeddedResources.ReadBinaryFile("Zalbevan.ActionNoAction.raw");
            // The queue renders into a full-frame area of the width and height above, in Rgb565 on
            // black, and is capped at the device's maximum image size. Its callback signals the
            // images task with 1, while the timer signals it with 2.
            this._imageToDeviceQueue = new CanvasRenderQueue(this._fullFrameAreaWidth, this._fullFrameAreaHeight, BitmapColor.Black, BitmapImageFormat.Rgb565, (Int32)this._device.DeviceInfo.MaxImageSize, () =>
            {
                this._drawImagesTask.Signal(1);
            });
        }

        public void Dispose()
        {
            this._drawControlsTask.Dispose();
            this._drawImagesTask.Dispose();
            this._drawImagesTimer.Dispose();
            this._animatedImageCtrlList.Dispose();
            this._imageToDeviceQueue.Dispose();
        }

        /// <summary>
        /// Starts everything with _paused set, so nothing reaches the device until Resume. The
        /// timer is only wired up here, with AutoReset off, and Resume is what starts it.
        /// </summary>
        public void StartPaused()
        {
            this._paused = true;
            this._drawControlsTask.Start();
            this._drawImagesTask.Start();
            this._animatedImageCtrlList.StartPaused();

            this._animatedImageCtrlList.RedrawImages += this.OnRedrawAnimatedImages;
            this._imageToDeviceQueue.Start();
            this.ImageCache.Start();

            this._drawImagesTimer.Elapsed += this.OnFpsTimerElapsed;
            this._drawImagesTimer.AutoReset = false;
        }

        /// <summary>
        /// Pauses first so DoDrawImages returns early, then stops the timer and the tasks and
        /// detaches the handlers that StartPaused attached.
        /// </summary>
        public void Stop()
        {
            this.Pause();
            this._drawImagesTimer.Stop();
            this._drawImagesTimer.Elapsed -= this.OnFpsTimerElapsed;
            this._drawImagesTask.Stop();
            this._drawControlsTask.Stop();
            this._imageToDeviceQueue.Stop();
            this.ImageCache.Stop();
            this._animatedImageCtrlList.Stop();
            this._animatedImageCtrlList.RedrawImages -= this.OnRedrawAnimatedImages;
        }

        /// <summary>
        /// Stops the timer and the animations. A draw pass can still queue images, but they are
        /// held until Resume.
        /// </summary>
        public void Pause()
        {
            this._paused = true;
            this._drawImagesTimer.Stop();
            this._animatedImageCtrlList.Pause();
        }

        public void Resume()
        {
            this._paused = false;
            this._drawImagesTimer.Start();
            this._animatedImageCtrlList.Resume();
        }

        /// <summary>
        /// While wizard mode is on, animations stay paused, and DoDrawControls does not resume them
        /// at the end of a pass.
        /// </summary>
        public void SetWizardMode(Boolean setWizardMode)
        {
            this._wizardMode = setWizardMode;

            if (this._wizardMode)
            {
                this._animatedImageCtrlList.Pause();
            }
            else
            {
                this._animatedImageCtrlList.Resume();
            }
        }

        /// <summary>
        /// Replaces the whole page state and marks all bits for drawing, so DoDrawControls treats
        /// the request as a full-page redraw. A null pressed set marks every button as pressed.
        /// </summary>
        public void RequestPageRedraw(String[] pageActionNames, BitArray buttonsPressed, String requestReason, String applicationName)
        {
            Tracer.Trace($"DeviceState70DrawEngine - RequestPageRedraw: Device = {this._device.Type}, buttonsPressed = {buttonsPressed.ToBitString()}, requestReason = {requestReason}, app = {applicationName}");

            lock (this._drawControlsLock)
            {
                if (buttonsPressed is null)
                {
                    this._buttonsPressed.SetAll(true);
                }
                else
                {
                    this._buttonsPressed.CopyFrom(buttonsPressed);
                }

                this._pageActionNames = pageActionNames;
                // Setting every bit is what makes HasAllSet true in DoDrawControls, which clears
                // the animations and enables the preview flag.
                this._buttonsToDraw.SetAll(true);
                this._applicationName = applicationName;
            }

            this._drawControlsTask.Signal();
        }

        /// <summary>
        /// Marks one button for drawing. The index must be 0 to 16; any other index only logs a
        /// warning, leaving the state unchanged and the task unsignalled.
        /// </summary>
        public void RequestButtonRedraw(Int32 buttonToRedraw, BitArray buttonsPressed, String requestReason, String applicationName)
        {
            Tracer.Trace($"DeviceState70DrawEngine - RequestButtonRedraw: buttonToRedraw = {buttonToRedraw}, buttonsPressed = {buttonsPressed.ToBitString()}, Device = {this._device.Type}, requestReason = {requestReason}, app = {applicationName}");

            if ((buttonToRedraw < 0) || (buttonToRedraw >= 17))
            {
                Tracer.Warning("Button ID out of range");

                return;
            }

            lock (this._drawControlsLock)
            {
                this._buttonsToDraw.Set(buttonToRedraw, true);
                if (buttonsPressed is null)
                {
                    this._buttonsPressed.SetAll(true);
                }
                else
                {
                    this._buttonsPressed.CopyFrom(buttonsPressed);
                }
                // Unlike a page request, this keeps the stored page action names and updates only
                // the application name.
                this._applicationName = applicationName;
            }

            this._drawControlsTask.Signal();
        }

        private void DoDrawControls()
        {
            String[] pageActionNames;
            BitArray buttonsToDraw, buttonsPressed;
            String applicationName;

            // Copies the state and clears the draw bits under the lock, so drawing happens outside
            // the lock while new requests keep arriving.
            lock (this._drawControlsLock)
            {
                pageActionNames = this._pageActionNames;
                buttonsToDraw = this._buttonsToDraw.Clone() as BitArray;
                buttonsPressed = this._buttonsPressed.Clone() as BitArray;
                applicationName = this._applicationName;

                this._buttonsToDraw.SetAll(false);
            }

            Tracer.Trace($"DeviceState70DrawEngine - DoDrawControls: buttonsToDraw = {buttonsToDraw.ToBitString()}, buttonsPressed = {buttonsPressed.ToBitString()}, Device = {this._device.Type}, app = {applicationName}");

            // Animations are held during the pass and resumed at the end only when the engine is
            // neither paused nor in wizard mode.
            this._animatedImageCtrlList.Pause();

            this._newImagesInQueue.Clear();
            ActionImageBuilderFlags imageBuilderFlags = 0;

            // A full-page request drops every running animation and sets the preview flag, which
            // also lets TryCreateActionImage read from the cache.
            if (buttonsToDraw.HasAllSet())
            {
                this._animatedImageCtrlList.RemoveAllImages();
                imageBuilderFlags |= ActionImageBuilderFlags.WithAnimationPreview;
            }

            for (var buttonId = 0; buttonId <= ButtonCount - 1; buttonId++)
            {
                // A button is skipped if it was not requested, has no area, or has no action name
                // at its index. It is also skipped when its image went to the animated list
                // instead.
                if (!buttonsToDraw.Get(buttonId) || !this._device.TryGetButtonArea(buttonId, out var buttonArea))
                {
                    continue;
                }

                if (!pageActionNames.TryGetItem(buttonId, out var actionName))
                {
                    continue;
                }

                if (!TryDrawActionImage(buttonId, buttonsPressed.Get(buttonId), buttonArea, actionName, imageBuilderFlags, out var actionImage))
                {
                    continue;
                }

                // A new static image replaces any animation that was running on the same button.
                this._animatedImageCtrlList.RemoveImage(buttonId);
                this._newImagesInQueue.Add(new DrawnImage(buttonArea, actionImage));
            }

            if (this._newImagesInQueue.Count > 0)
            {
                this._imageToDeviceQueue.Draw(this._newImagesInQueue);
            }

            if (!this._paused && !this._wizardMode)
            {
                this._animatedImageCtrlList.Resume();
            }
        }

        /// <summary>
        /// Uses the embedded raw image for a no-action button. An animated image (FrameCount above
        /// zero) is registered with the animated list at the button's location, and false is
        /// returned so the caller does not queue a static image. A static image is drawn on black,
        /// shrunk and centred when pressed, and its bytes are returned. Failure to create the image
        /// also returns false.
        /// </summary>
        private Boolean TryDrawActionImage(Int32 buttonId, Boolean isButtonPressed, CanvasArea buttonArea, String actionName, ActionImageBuilderFlags imageBuiilderFlags, out Byte[] imageData)
        {
            imageData = null;

            if (ActionString.IsNoAction(actionName))
            {
                imageData = this._noActionFrameImageData;
            }
            else if (this.TryCreateActionImage(actionName, 0, BitmapRotation.Angle0, imageBuiilderFlags, out var actionImage))
            {
                if (actionImage.FrameCount > 0)
                {
                    // The pressed offset is passed for both axes, together with the button index
                    // and the button's top-left corner.
                    this._animatedImageCtrlList.AddImage(actionImage, this._pressedImageOffset, this._pressedImageOffset, buttonId, buttonArea.Location.X, buttonArea.Location.Y);
                    return false;
                }

                using (var bitmap = new BitmapBuilder(0))
                {
                    _ = bitmap.Clear(BitmapColor.Black);
                    if (isButtonPressed)
                    {
                        // Multiplying before dividing keeps precision; when the margin is odd, the
                        // extra pixel goes to the right and bottom.
                        // A copy is shrunk, so an image shared with the cache keeps its size.
                        var pressedImage = BitmapImage.FromArray(actionImage.ToArray());
                        pressedImage.Resize(pressedImage.Width * _pressedScaleNominator / _pressedScaleDenominator, pressedImage.Height * _pressedScaleNominator / _pressedScaleDenominator);
                        _ = bitmap.DrawImage(pressedImage, (bitmap.Width - pressedImage.Width) / 2, (bitmap.Height - pressedImage.Height) / 2);
                    }
                    else
                    {
                        _ = bitmap.DrawImage(actionImage, 0, 0);
                    }
                    imageData = bitmap.ToArray();
                }
            }

            return imageData is not null;
        }

        /// <summary>
        /// Without the preview flag the cache is skipped and the delegate is always called. Static
        /// results (no frames) are added to the cache on a separate task so drawing is not delayed.
        /// Animated results are never cached here.
        /// </summary>
        private Boolean TryCreateActionImage(String actionName, PluginImageSize buttonSize, BitmapRotation rotation, ActionImageBuilderFlags imageBuiilderFlags, out BitmapImage actionImage)
        {
            if (imageBuiilderFlags.HasFlag(ActionImageBuilderFlags.WithAnimationPreview) && this.ImageCache.TryGetImage(actionName, buttonSize, rotation, imageBuiilderFlags, out actionImage))
            {
                return true;
            }

            actionImage = null;
            if (!this._createActionImageDelegate(actionName, buttonSize, rotation, imageBuiilderFlags, out var bitmap))
            {
                return false;
            }

            if (bitmap.FrameCount == 0)
            {
                Helpers.StartNewTask(action: () =>
                {
                    this.ImageCache.AddImage(actionName, buttonSize, rotation, imageBuiilderFlags, bitmap);
                }, TaskCreationOptions.DenyChildAttach);
            }
            actionImage = bitmap;
            return true;
        }

        /// <summary>
        /// Takes a snapshot of the pressed bits under the lock. It then renders the event's single
        /// frame once per control, using that control's pressed state, and queues the whole batch
        /// at once.
        /// </summary>
        private void OnRedrawAnimatedImages(Object sender, AnimatedImageListRedrawImagesEventArgs e)
        {
            BitArray buttonsPressed;

            lock (this._drawControlsLock)
            {
                buttonsPressed = this._buttonsPressed.Clone() as BitArray;
            }

            var newAnimationImagesInQueue = e.Controls.Select(a => new DrawnImage(a.ControlArea, RenderFrame(e.Frame, buttonsPressed.Get(a.ControlIndex)))).ToList();

            this._imageToDeviceQueue.Draw(newAnimationImagesInQueue);
        }

        /// <summary>
        /// Because AutoReset is off, the timer fires once per Start, and DoDrawImages restarts it
        /// after each run.
        /// </summary>
        private void OnFpsTimerElapsed(Object sender, ElapsedEventArgs e) => this._drawImagesTask.Signal(2);

        /// <summary>
        /// When paused, returns without restarting the timer, so the timer stays stopped until
        /// Resume starts it. Otherwise it sends every queued image to its area on the device, then
        /// restarts the timer.
        /// </summary>
        private void DoDrawImages()
        {
            if (this._paused)
            {
                return;
            }

            while (this._imageToDeviceQueue.TryGetImage(out var itemFromQueue))
            {
                var location = itemFromQueue.Area.Location;
                this._device.SetDisplayImage(location.X, location.Y, location.Width, location.Height, this._bitmapFormat, itemFromQueue.ImageBytes);
            };
            this._drawImagesTimer.Start();
        }

        /// <summary>
        /// An unpressed frame's bytes are returned as they are. A pressed frame is copied, shrunk
        /// by the pressed ratio and centred on black, the same way as the pressed branch in
        /// TryDrawActionImage.
        /// </summary>
        internal static Byte[] RenderFrame(BitmapImageFrame source, Boolean isButtonPressed)
        {
            if (isButtonPressed)
            {
                using (var bitmap = new BitmapBuilder(0))
                {
                    _ = bitmap.Clear(BitmapColor.Black);
                    var actionImage = BitmapImage.FromArray(source.ToArray());
                    actionImage.Resize(actionImage.Width * DeviceState70DrawEngine._pressedScaleNominator / DeviceState70DrawEngine._pressedScaleDenominator, actionImage.Height * DeviceState70DrawEngine._pressedScaleNominator / DeviceState70DrawEngine._pressedScaleDenominator);
                    _ = bitmap.DrawImage(actionImage, (bitmap.Width - actionImage.Width) / 2, (bitmap.Height - actionImage.Height) / 2);
                    return bitmap.ToArray();
                }
            }

            return source.ToArray();
        }
    }
}
