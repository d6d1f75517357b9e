/*
 * Draws one device's touch display, encoder strips, wheel screen and button LEDs from the current
 * profile state. Callers first pass state in through UpdateProfileState or SetProfileState, then
 * call RequestDraw. RequestDraw merges draw flags into a requested state under syncRoot and
 * signals a background task. That task runs DoDraw, which snapshots the requested state and
 * renders only the areas its flags name. Single touch or encoder buttons can also be redrawn
 * directly, and animated images repaint their buttons through an event. On Zalbevan50 types, touch
 * buttons 0 and 5 show the two encoders, and one-shot timers restore them after use.
 */
using System;
using System.IO;
using System.Timers;
using Zalbevan;
using EvteFen;
using EvteFen.Devices.Zalbevan2Devices;

/// <summary>
/// Drawing and LED.
/// </summary>
class TouchDeviceController
{
    private readonly Zalbevan.EvteFen service;
    private readonly Zalbevan2Device device;
    /// <summary>
    /// These capability flags are set once in the constructor from device.Type and choose which
    /// drawing paths run. hasEncoders is forced to false on Zalbevan50 types.
    /// </summary>
    private readonly Boolean isZalbevan50;
    private readonly Boolean isZalbevan60;
    private readonly Boolean hasTouchButtons;
    private readonly Boolean hasEncoders;
    private readonly Boolean hasRoundButtons;
    private readonly Boolean hasSquareButtons;
    private readonly Boolean hasWheel;
    private readonly Boolean hasLeds;

    /// <summary>
    /// The three profile fields are replaced together by SetProfileState and read by DoDraw under
    /// syncRoot. They stay null until SetProfileState first runs, which is why many methods check
    /// them for null before use.
    /// </summary>
    private DeviceState20 deviceState = null;                // Sync on 'syncRoot'
    private ApplicationProfile applicationProfile = null;    // Sync on 'syncRoot'
    private ProfileState20 profileState = null;              // Sync on 'syncRoot'

    /// <summary>
    /// Calls DoDraw whenever RequestDraw signals it, so rendering runs off the caller's thread.
    /// </summary>
    private readonly BackgroundTask drawTask;
    /// <summary>
    /// Builds the full touch page from per-button images and supplies button size, count and
    /// positions for single-button draws.
    /// </summary>
    private readonly ImageBuilder touchImageBuilder;     // Touch buttons
    /// <summary>
    /// Added to every touch button x in GetTouchXY: 60 on most types, 0 on Zalbevan50 and
    /// Zalbevan60.
    /// </summary>
    private readonly Int32 touchOffsetX;
    private readonly ImageBuilder encoderImageBuilder;   // Encoders

    private readonly Zalbevan2DeviceRgbSender rgbSender;
    private readonly Zalbevan2DeviceHapticsSender hapticsSender;

    private readonly Object syncRoot = new Object();        // For synchronization
    /// <summary>
    /// Collects the flags and settings of every RequestDraw since the last draw. DoDraw copies it
    /// into currentDrawState and resets it.
    /// </summary>
    private readonly DrawState requestedDrawState = new DrawState();
    private Boolean isWizardMode = false;
    /// <summary>
    /// Holds the touch button currently drawn with the pressed highlight, or -1 when none is
    /// highlighted.
    /// </summary>
    private Int32 pressedTouchButtonIndex = -1;              // Touch button index
    private readonly DrawState currentDrawState = new DrawState();
    /// <summary>
    /// Plays animated action images on touch buttons and raises RedrawImages with each new frame.
    /// </summary>
    private readonly AnimatedImageList animatedImages;

    /// <summary>
    /// Static, so it is shared by all controllers. It is filled on first use by SaveScreenshot.
    /// </summary>
    private static String screenshotsDirectory = null;       // Screenshots directory
    private const Int32 EncoderCount = 2;                     // Number of supported rotating encoders

    /// <summary>
    /// Touch buttons that show encoder 0 and encoder 1 on Zalbevan50 devices.
    /// </summary>
    private const Int32 FirstEncoderTouchButtonIndex = 0;
    /// <summary>
    /// Encoder 0 is shown on touch button 0 and encoder 1 on touch button 5.
    /// </summary>
    private const Int32 SecondEncoderTouchButtonIndex = 5;

    /// <summary>
    /// One timer and one EncoderTouchState per encoder, indexed by encoder number. Both arrays stay
    /// empty until Start fills them.
    /// </summary>
    private readonly TaggedTimer[] touchButtonAdjustmentTimers = new TaggedTimer[EncoderCount];
    private readonly EncoderTouchState[] encoderTouchStates = new EncoderTouchState[EncoderCount];

    /// <summary>
    /// Constructor.
    /// </summary>
    public TouchDeviceController(Zalbevan.EvteFen service, Zalbevan2Device device)
    {
        this.service = service;
        this.device = device;

        // The type checks are made once here; the cached results are used by the later drawing
        // code.
        this.isZalbevan50 = this.device.Type.IsZalbevan50();
        this.isZalbevan60 = this.device.Type.IsZalbevan60();
        this.hasTouchButtons = SupportedDevices.HasTouchButtons(this.device.Type);
        // On Zalbevan50 devices encoder actions are shown on touch buttons 0 and 5 instead of
        // encoder strips.
        this.hasEncoders = SupportedDevices.HasEncoders(this.device.Type) && !this.isZalbevan50;
        this.hasRoundButtons = SupportedDevices.HasRoundButtons(this.device.Type);
        this.hasSquareButtons = SupportedDevices.HasSquareButtons(this.device.Type);
        this.hasWheel = SupportedDevices.HasWheels(this.device.Type);
        this.hasLeds = SupportedDevices.HasLeds(this.device.Type);

        // The task name is used only as a label; DoDraw is the work run on each signal.
        this.drawTask = new BackgroundTask(this.DoDraw, nameof(TouchDeviceController));

        this.touchImageBuilder = new ImageBuilder(this.device.Type.GetTouchDisplayType(), this.device.Type);

        // Larger Zalbevan devices (Live) have larger touch space on left and right
        this.touchOffsetX = this.isZalbevan50 || this.isZalbevan60 ? 0 : 60;

        // A second builder is used only for the encoder button size in DrawEncoderButton.
        // DrawEncoderPage creates its own builders.
        this.encoderImageBuilder = new ImageBuilder(Zalbevan2DeviceDisplayType.Encoder, this.device.Type);

        // The senders are created once and reused for every LED and haptics update.
        this.rgbSender = this.device?.CreateRgbSender();
        this.hapticsSender = this.device?.CreateHapticsSender();

        // Animated frames are kept in Rgb565, which is the byte layout OnRedrawAnimatedImages
        // copies into touch buttons.
        this.animatedImages = new AnimatedImageList(service.AnimatedImageManager, BitmapImageFormat.Rgb565);
    }

    /// <summary>
    /// Start the background task.
    /// </summary>
    public void Start()
    {
        // The timers and encoder states must exist before any draw, because DrawEncoderTouchButton
        // and the Live S checks index into those arrays.
        this.StartTouchButtonAdjustmentTimers();

        // The handler is attached before StartPaused, so the list starts with its handler
        // attached. Frames flow only after DrawTouchPage calls Resume.
        this.animatedImages.RedrawImages += this.OnRedrawAnimatedImages;
        this.animatedImages.StartPaused();

        this.drawTask.Start();
    }

    /// <summary>
    /// Stop the background task.
    /// </summary>
    public void Stop()
    {
        // Timers are stopped first so no Elapsed callback starts a redraw while the task is
        // shutting down.
        this.StopTouchButtonAdjustmentTimers();

        this.drawTask.Stop();

        this.animatedImages.Stop();
        // Detaching last keeps frames from reaching DrawTouchButton after the list has stopped.
        this.animatedImages.RedrawImages -= this.OnRedrawAnimatedImages;
    }

    /// <summary>
    /// Set the wizard mode.
    /// </summary>
    public void SetWizardMode(Boolean enabled)
    {
        this.isWizardMode = enabled;

        // In wizard mode animations are stopped outright. CanDrawTouchButton also refuses every
        // button while the flag is set.
        if (this.isWizardMode)
        {
            this.animatedImages.Stop();
        }
        else
        {
            this.animatedImages.StartPaused();
        }
    }

    /// <summary>
    /// Update the profile state.
    /// </summary>
    public void UpdateProfileState(DeviceState20 deviceState, ProfileState20 profileState)
    {
        lock (this.syncRoot)
        {
            // State is replaced only when the profile name, application name or mode name differs,
            // compared without case. A second call with the same three names keeps the old objects
            // and any pending draw flags.
            if (!deviceState.ApplicationProfile.Name.EqualsNoCase(this.applicationProfile?.Name) ||
                !deviceState.ApplicationProfile.ApplicationName.EqualsNoCase(this.applicationProfile?.ApplicationName) ||
                !profileState.ModeName.EqualsNoCase(this.profileState?.ModeName))
            {
                // Re-entering syncRoot here is allowed because C# monitors are reentrant on the
                // same thread.
                this.SetProfileState(deviceState, profileState);
            }
        }
    }

    /// <summary>
    /// Set the profile state.
    /// </summary>
    public void SetProfileState(DeviceState20 deviceState, ProfileState20 profileState)
    {
        lock (this.syncRoot)
        {
            this.deviceState = deviceState;
            this.applicationProfile = profileState.Profile;
            this.profileState = profileState;

            // Pending flags from the old profile are dropped, so the next draw renders only what
            // is requested after the switch.
            this.requestedDrawState.Reset();
        }
    }

    /// <summary>
    /// Whether the touch button can be drawn.
    /// </summary>
    private Boolean CanDrawTouchButton(Int32 index)
    {
        // Refuses every button on types without touch buttons, in wizard mode, before any profile
        // state exists, and for negative indexes. An upper bound is checked later by
        // DrawTouchButton.
        if (this.hasTouchButtons)
        {
            if (this.isWizardMode)
            {
                return false;
            }

            // The profile state can be null when called from RequestTouchButtonDraw
            if (this.profileState == null)
            {
                return false;
            }

            if (index < 0)
            {
                return false;
            }

            // The last check keeps Live S encoder buttons from being overwritten while they show
            // an encoder.
            return this.CanDrawLiveSEncoderTouchButton(index);
        }

        return false;
    }

    /// <summary>
    /// AnimatedImageList RedrawImages event handler.
    /// </summary>
    private void OnRedrawAnimatedImages(Object sender, AnimatedImageListRedrawImagesEventArgs e)
    {
        // Create a new BitmapImage for DrawTouchButton() to take ownership of, and not the
        // AnimatedImage's Frame that we are being called with

        foreach (var control in e.Controls)
        {
            // A frame can be listed for several controls; each one is checked separately.
            if (!this.CanDrawTouchButton(control.ControlIndex))
            {
                continue;
            }

            // Each control gets its own copy of the frame bytes, so resizing during drawing never
            // changes the shared frame.
            var image = BitmapImage.FromArray(e.Frame.ToArray());
            try
            {
                // Passing whether this is the pressed button keeps the highlight frame in place on
                // each frame repaint.
                this.DrawTouchButton(control.ControlIndex, image, control.ControlIndex == this.pressedTouchButtonIndex);
            }
            finally
            {
                // The copy is disposed here after drawing, whether or not the draw succeeded.
                image?.Dispose();
            }
        }
    }

    /// <summary>
    /// Redraws every touch button on the current touch page whose press action refers to the given
    /// file or folder entry. It also refreshes that button's animation entry.
    /// </summary>
    public void RequestTouchButtonDraw(BitmapRotation imageRotation, String directoryEntry, Boolean isPathEntry)
    {
        if (!this.hasTouchButtons)
        {
            return;
        }

        // The profile state can be null during plugin initialization, or when ZalbevanConfig
        // restarted us before we received the device state
        var layout = this.profileState?.GetTouchPage();
        if (layout == null)
        {
            Tracer.Warning(nameof(TouchDeviceController) + ": Ignored touch button redraw for directory entry \"" + directoryEntry +
                           "\" without a valid profile layout");
            return;
        }

        for (var i = 0; i < layout.Controls.Length; i++)
        {
            var control = layout.Controls[i];
            // HasAction matches the entry either as a path or by name, depending on isPathEntry.
            if (!control.HasAction(DeviceControlActionType.TouchButtonPressAction, directoryEntry, isPathEntry))
            {
                // No action in control for file/folder
                continue;
            }

            if (!this.CanDrawTouchButton(i))
            {
                continue;
            }

            var action = control.PressAction;
            // The animation entry is refreshed before the static draw, so an animated image
            // replaces or removes the old one for this slot.
            this.AddAnimatedTouchButton(i, action);

            // The image is created at 90 width; DrawTouchButton resizes it to the builder's button
            // size if they differ.
            using (var image = this.CreateActionImage(action, PluginImageSize.Width90, imageRotation))
            {
                this.DrawTouchButton(i, image, i == this.pressedTouchButtonIndex);
            }
        }
    }

    /// <summary>
    /// Redraws one touch button from its press action and moves the pressed highlight. When the
    /// action has no image, it draws an empty bitmap instead.
    /// </summary>
    public void RequestTouchButtonDraw(BitmapRotation imageRotation, Int32 index, Boolean functionPressed)
    {
        if (!this.CanDrawTouchButton(index))
        {
            return;
        }

        // Always draw the button with highlight off
        if (functionPressed && this.pressedTouchButtonIndex >= 0 && this.pressedTouchButtonIndex != index)
        {
            // Clears the old highlight first. The nested call runs with pressedTouchButtonIndex
            // still holding the old button and sets it to -1; the next line then stores the new
            // one.
            this.RequestTouchButtonDraw(imageRotation, this.pressedTouchButtonIndex, false);
        }

        this.pressedTouchButtonIndex = functionPressed ? index : -1;

        var action = (String)null;
        if (this.profileState.TryGetTouchButton(index, out var control))
        {
            action = control.PressAction;
        }

        if (!String.IsNullOrEmpty(action))
        {
            // Animated buttons are left to AnimatedImageList, which repaints them on the next
            // frame with the highlight state from pressedTouchButtonIndex.
            if (this.animatedImages.TryGetImage(index, out _))
            {
                return;
            }

            using (var image = this.CreateActionImage(action, PluginImageSize.Width90, imageRotation))
            {
                // Returns only when the action image was valid and drawn; otherwise control falls
                // through to the empty bitmap.
                if (this.DrawTouchButton(index, image, functionPressed))
                {
                    return;
                }
            }
        }

        // The empty bitmap is drawn without highlight even when functionPressed is true.
        var emptyImage = ApplicationProfileImages.GetEmptyBitmap(PluginImageSize.Width90, imageRotation);
        this.DrawTouchButton(index, emptyImage, false);
    }

    /// <summary>
    /// Returns false for an invalid image or an index outside 0 to ButtonCount - 1, and true once
    /// bytes are sent to the device.
    /// </summary>
    private Boolean DrawTouchButton(Int32 index, BitmapImage image, Boolean functionPressed)
    {
        if (!image.IsValid() ||
            !this.IsTouchButtonIndexValid(index))
        {
            return false;
        }

        if (functionPressed)
        {
            // Leave some space around the image so that we can highlight the control
            using (var builder = new BitmapBuilder(this.touchImageBuilder.ButtonWidth, this.touchImageBuilder.ButtonHeight))
            {
                // The image is shrunk to six sevenths of its size. For example, 90x90 becomes
                // 77x77 because 540 / 7 truncates to 77. Centered in a 90x90 button, it sits at
                // (90 - 77) / 2 = 6, leaving a 6 to 7 pixel black border.
                image.Resize(image.Width * 6 / 7, image.Height * 6 / 7);
                builder.Clear(BitmapColor.Black);
                builder.DrawImage(image, (builder.Width - image.Width) / 2, (builder.Height - image.Height) / 2, BitmapRotation.None);

                // The framed image is drawn again with no highlight flag, so the size check and
                // placement below run on the composed bitmap.
                return this.DrawTouchButton(index, builder.ToImage(), false);
            }
        }

        // The image is resized in place only when its size differs from the button size.
        if (image.Width != this.touchImageBuilder.ButtonWidth ||
            image.Height != this.touchImageBuilder.ButtonHeight)
        {
            image.Resize(this.touchImageBuilder.ButtonWidth, this.touchImageBuilder.ButtonHeight);
        }

        // Position is the builder's slot position plus touchOffsetX, matching where
        // AddAnimatedTouchButton places animations.
        this.GetTouchXY(index, out var x, out var y);
        this.DrawDisplay(Zalbevan2DeviceDisplayType.Touch, image.ToArray(), x, y, this.touchImageBuilder.ButtonWidth, this.touchImageBuilder.ButtonHeight);

        return true;
    }

    /// <summary>
    /// Redraws every encoder whose rotate or press action refers to the given entry. A rotate
    /// action is used first; the press action is used only when the rotate slot holds no action.
    /// </summary>
    public void RequestEncoderButtonDraw(BitmapRotation imageRotation, String entryFullName, Boolean isPathEntry)
    {
        if (!this.hasEncoders)
        {
            return;
        }

        var page = this.profileState.GetEncoderPage();
        if (page == null)
        {
            Tracer.Warning(nameof(TouchDeviceController) + ": Ignored request to draw encoder button for directory entry \"" + entryFullName +
                           "\" without a valid profile layout");
            return;
        }

        // The local function captures imageRotation. It draws encoder images at 60 width with no
        // background color taken from the action item.
        void _DrawEncoderAction(Int32 index, String action)
        {
            using (var image = this.CreateActionImage(action, PluginImageSize.Width60, imageRotation, ActionImageBuilderFlags.None))
            {
                this.DrawEncoderButton(index, image);
            }
        }

        for (var i = 0; i < page.Controls.Length; i++)
        {
            var control = page.Controls[i];
            // The rotate action wins when both actions refer to the entry.
            if (control.HasAction(DeviceControlActionType.EncoderRotateAction, entryFullName, isPathEntry))
            {
                // Rotate action
                _DrawEncoderAction(i, control.RotateAction);
            }
            else if (ActionString.IsNoAction(page.Controls[i].RotateAction) &&
                     control.HasAction(DeviceControlActionType.EncoderPressAction, entryFullName, isPathEntry))
            {
                // Press action
                _DrawEncoderAction(i, control.PressAction);
            }
        }
    }

    private Boolean DrawEncoderButton(Int32 index, BitmapImage image)
    {
        if (!image.IsValid())
        {
            return false;
        }

        // Encoders 0 to 2 sit on the left strip at x 0 and encoders 3 to 5 on the right strip at x
        // 420, each 90 high. For example, index 4 gives x 420 and y = 1 * 90 = 90.
        var x = index > 2 ? 420 : 0;
        var y = index % 3 * 90;
        this.DrawDisplay(Zalbevan2DeviceDisplayType.Touch, image, x, y, this.encoderImageBuilder.ButtonWidth, this.encoderImageBuilder.ButtonHeight);

        return true;
    }

    /// <summary>
    /// Records a draw request and wakes the background task; no drawing is done on the caller's
    /// thread.
    /// </summary>
    public void RequestDraw(BitmapRotation imageRotation, Boolean lockTwoWayMode, Boolean isDialModeChange, Boolean isDialMenuMode, DrawFlagSet requestFlags, String networkInfo)
    {
        lock (this.syncRoot)
        {
            // The profile state is null during plugin initialization, or when ZalbevanConfig
            // restarted us before we received the device state
            if (this.deviceState == null || this.profileState == null)
            {
                Tracer.Warning(nameof(TouchDeviceController) + ": Ignored request to draw while device or profile state is invalid");
                return;
            }

            // The lock state is read at request time and stored in the requested state, so DoDraw
            // uses the value from the latest request.
            var isLocked = this.service.StateManager.IsDefaultApplicationLocked(this.device.Type);

            Tracer.Verbose($"Request page={this.applicationProfile.Name}, app={this.applicationProfile.ApplicationName}, mode={this.profileState.ModeName}, dial={imageRotation}, two={lockTwoWayMode}, iso={isDialModeChange}, lock={isLocked}, dial={isDialMenuMode}, flags={requestFlags}, network={networkInfo}");

            // A request made before Start, or after Stop, is dropped rather than queued.
            if (!this.drawTask.IsRunning)
            {
                Tracer.Warning(nameof(TouchDeviceController) + ": Background task is not running yet during draw request");
                return;
            }

            Tracer.Verbose(this.requestedDrawState.IsValid ? "State: Set" : "State: Set Draw()");
            // Flags are OR-ed with those already pending, so several requests before one draw are
            // all honoured. Rotation and the other settings come from the latest call.
            this.requestedDrawState.Set(imageRotation, lockTwoWayMode, isDialModeChange, isLocked, isDialMenuMode, requestFlags | this.requestedDrawState.DrawFlags);

            // Delay to draw everything in one pass
            this.drawTask?.SignalDelayed(5);
        }
    }

    /// <summary>
    /// Runs on the background task. It takes a snapshot of the request under syncRoot and then
    /// renders outside the lock, so new requests can arrive meanwhile.
    /// </summary>
    private void DoDraw()
    {
        lock (this.syncRoot)
        {
            // Pending flags are kept here, so a draw signalled before state arrives is not lost.
            if (this.deviceState == null || this.profileState == null)
            {
                Tracer.Warning(nameof(TouchDeviceController) + ":DoDraw: Device or profile state is null at draw, blank screen");
                return;
            }

            // We expect that the draw only happens after state is first initialized
            this.currentDrawState.CopyFrom(this.requestedDrawState);
            // Resetting under the same lock means any request arriving after this point belongs to
            // the next pass.
            this.requestedDrawState.Reset();
        }

        Tracer.Verbose($"Draw page={this.applicationProfile.Name}, app={this.applicationProfile.ApplicationName}, mode={this.profileState.ModeName}, {this.currentDrawState}");

        // When both LED flags are set, only DrawLeds runs.
        if (DrawFlagSet.LedUpdate == (this.currentDrawState.DrawFlags & DrawFlagSet.LedUpdate))
        {
            this.DrawLeds();
        }
        else if (DrawFlagSet.LedFunctionUpdate == (this.currentDrawState.DrawFlags & DrawFlagSet.LedFunctionUpdate))
        {
            this.DrawLedsFn();
        }

        // Each area is drawn only when its own flag is fully present in the snapshot's flags.
        if (DrawFlagSet.TouchButtons == (this.currentDrawState.DrawFlags & DrawFlagSet.TouchButtons))
        {
            this.DrawTouchPage();
        }

        if (DrawFlagSet.Encoders == (this.currentDrawState.DrawFlags & DrawFlagSet.Encoders))
        {
            this.DrawEncoderPage();
        }

        if (DrawFlagSet.Wheel == (this.currentDrawState.DrawFlags & DrawFlagSet.Wheel))
        {
            this.DrawWheel();
        }

        Tracer.Verbose($"OnDraw, state={this.currentDrawState}");
    }

    /// <summary>
    /// Create image of each touch button and send the whole touch page to the device.
    /// </summary>
    private void DrawTouchPage()
    {
        if (!this.hasTouchButtons)
        {
            return;
        }

        // Animation is paused while the page is rebuilt so frames don't draw over half-built
        // content.
        this.animatedImages.Pause();

        // Clear current touch page state
        this.touchImageBuilder.Clear(BitmapColor.Transparent);
        // The haptics state and all animation entries are cleared, then rebuilt button by button
        // below.
        this.hapticsSender?.Update(-1);
        this.animatedImages.RemoveAllImages();

        // For each slot the loop picks an action, updates haptics and animation, and adds a static
        // image to the page builder.
        for (var i = 0; i < this.touchImageBuilder.ButtonCount; i++)
        {
            var action = (String)null;
            var flags = ActionImageBuilderFlags.UseBackgroundColorFromActionItem;
            var isEncoderButton = false;
            var encoderIndex = 0;

            void _SetEncoderAction(Boolean isPressAction)
            {
                if (this.profileState.TryGetEncoder(encoderIndex, out var encoder))
                {
                    action = isPressAction ? encoder.PressAction : encoder.RotateAction;
                    flags = ActionImageBuilderFlags.None;
                }
            }

            // Live S Encoders are shown on their touch buttons
            if (this.applicationProfile.IsZalbevan50Device() &&
                (i == FirstEncoderTouchButtonIndex || i == SecondEncoderTouchButtonIndex))
            {
                // Touch button 5 maps to encoder 1, and touch button 0 to encoder 0.
                encoderIndex = i == SecondEncoderTouchButtonIndex ? 1 : 0;

                // With the encoder page always shown, the rotate action is used. A missing encoder
                // becomes NoAction, so the slot is cleared instead of falling back to the touch
                // button's own action.
                if (this.deviceState.AlwaysShowLiveSEncoderPage)
                {
                    _SetEncoderAction(false);
                    action = action ?? ActionString.NoAction;
                    isEncoderButton = true;
                }
                else if (this.TryGetLiveSEncoderTouchButtonInfo(encoderIndex, out var info) && info.IsVisible)
                {
                    // Otherwise the encoder action is shown only while its overlay is visible,
                    // using the press or rotate action it was last shown with.
                    _SetEncoderAction(info.IsPressAction);
                }
            }

            // When no encoder action was chosen, the slot falls back to the touch page's press
            // action with background color enabled.
            if (action == null && this.profileState.TryGetTouchButton(i, out var control))
            {
                action = control.PressAction;
                flags = ActionImageBuilderFlags.UseBackgroundColorFromActionItem;
            }

            // Empty slots lose any animation and add no image, so they stay transparent after the
            // Clear above.
            if (ActionString.IsNoAction(action))
            {
                this.animatedImages.RemoveImage(i);
                continue;
            }

            // Encoder buttons get no haptic button event.
            if (!isEncoderButton)
            {
                this.hapticsSender?.AddButtonEvent(i);
            }

            // Animated actions are registered here. Their static first image is still added to the
            // page below.
            this.AddAnimatedTouchButton(i, action);

            using (var image = this.CreateActionImage(action, PluginImageSize.Width90, this.currentDrawState.ImageRotation, flags))
            {
                if (image.IsValid())
                {
                    this.touchImageBuilder.AddButtonImage(i, image);
                }
            }
        }

        // SendClear is followed by Send, so the device gets the button events collected in this
        // pass.
        this.hapticsSender?.SendClear();
        this.hapticsSender?.Send();

        // The whole page is sent as one image, and Resume then lets animations draw over their
        // slots.
        this.SendImage(this.touchImageBuilder);

        this.animatedImages.Resume();
    }

    /// <summary>
    /// Registers an animation for a touch slot when the action image has frames. It returns false
    /// and removes any old entry for the slot otherwise.
    /// </summary>
    private Boolean AddAnimatedTouchButton(Int32 index, String action)
    {
        if (!this.IsTouchButtonIndexValid(index))
        {
            return false;
        }

        if (!this.TryGetActionImage(action, PluginImageSize.Width90, out var backgroundImage))
        {
            this.animatedImages.RemoveImage(index);
            return false;
        }

        // A valid image without frames is static. It is disposed here because no one else takes
        // it.
        if (backgroundImage.FrameCount == 0)
        {
            backgroundImage.Dispose();
            this.animatedImages.RemoveImage(index);
            return false;
        }

        this.GetTouchXY(index, out var areaXpos, out var areaYpos);
        // The list is given the button size and screen position so it can place each frame itself.
        this.animatedImages.AddImage(backgroundImage, this.touchImageBuilder.ButtonWidth, this.touchImageBuilder.ButtonHeight, index, areaXpos, areaYpos);

        // Don't dispose the image, AnimatedImageList takes ownership of it
        return true;
    }

    /// <summary>
    /// Create image of each encoder on both encoder displays.
    /// </summary>
    private void DrawEncoderPage()
    {
        if (!this.hasEncoders)
        {
            return;
        }

        // Encoders 0 to 2 go to the Encoder display and 3 to 5 to the ExtendedWheel display, three
        // slots each.
        this.DrawEncoderPage(Zalbevan2DeviceDisplayType.Encoder, 0, 2);
        this.DrawEncoderPage(Zalbevan2DeviceDisplayType.ExtendedWheel, 3, 5);
    }

    /// <summary>
    /// Builds one strip with a black background and the images of encoders firstIndex to lastIndex.
    /// The strip is still sent when no page exists, so it is cleared.
    /// </summary>
    private void DrawEncoderPage(Zalbevan2DeviceDisplayType displayType, Int32 firstIndex, Int32 lastIndex)
    {
        using (var builder = new ImageBuilder(displayType, this.device.Type))
        {
            builder.Clear(BitmapColor.Black);

            var page = this.profileState?.GetEncoderPage();
            if (page != null)
            {
                for (var i = firstIndex; i <= lastIndex; i++)
                {
                    // The rotate action image is preferred. The press action is used only when
                    // there is no rotate action or its image is null.
                    var action = page.Controls[i].RotateAction;
                    if (!ActionString.IsNoAction(action))
                    {
                        using (var image = this.CreateActionImage(action, PluginImageSize.Width60, this.currentDrawState.ImageRotation, ActionImageBuilderFlags.None))
                        {
                            if (image != null)
                            {
                                // Slots are numbered per strip, so encoder 4 lands in slot 1 of
                                // the ExtendedWheel strip.
                                builder.AddButtonImage(i % 3, image);
                                // Skips the press-action fallback once a rotate image is placed.
                                continue;
                            }
                        }
                    }

                    action = page.Controls[i].PressAction;
                    if (!String.IsNullOrEmpty(action))
                    {
                        using (var image = this.CreateActionImage(action, PluginImageSize.Width60, this.currentDrawState.ImageRotation, ActionImageBuilderFlags.None))
                        {
                            if (image != null)
                            {
                                builder.AddButtonImage(i % 3, image);
                            }
                        }
                    }
                }

                // Page indicator on the first encoder display
                if (firstIndex == 0 && this.profileState.TryGetEncoderPageIndexes(out var pageIndex, out var pageCount) && pageCount > 1)
                {
                    // Text shows a one-based page number. For example, pageIndex 1 of 3 draws "2 /
                    // 3" in yellow at 5,5 on the left strip.
                    var textColor = new BitmapColor(255, 255, 0);
                    builder.DrawText($"{pageIndex + 1} / {pageCount}", 5, 5, 60, 10, textColor, 10, -1, -1, null);
                }
            }

            this.SendImage(builder);
        }
    }

    private void DrawWheel()
    {
        if (!this.hasWheel)
        {
            return;
        }

        // The wheel image comes from the device state's wheel tool; a missing tool or image leaves
        // the wheel screen unchanged.
        using (var image = this.deviceState.WheelTool?.GetImage())
        {
            if (image == null)
            {
                return;
            }

            // With rotation, the image is sent only when Rotate reports success.
            if (this.currentDrawState.ImageRotation.IsNone())
            {
                this.SendImage(image, Zalbevan2DeviceDisplayType.WheelFull);
            }
            else
            {
                if (image.Rotate(this.currentDrawState.ImageRotation))
                {
                    this.SendImage(image, Zalbevan2DeviceDisplayType.WheelFull);
                }
            }
        }
    }

    /// <summary>
    /// Wraps the shared image factory. It always adds AddMissingBorders and, on Zalbevan60 types,
    /// RotateImageToFit to whatever flags the caller gives.
    /// </summary>
    private BitmapImage CreateActionImage(String action, PluginImageSize imageSize, BitmapRotation rotation, ActionImageBuilderFlags flags = ActionImageBuilderFlags.UseBackgroundColorFromActionItem)
    {
        // AddMissingBorders is always added, and on Zalbevan60 the image is also rotated to fit.
        if (this.isZalbevan60)
        {
            flags |= ActionImageBuilderFlags.RotateImageToFit;
        }

        flags |= ActionImageBuilderFlags.AddMissingBorders;

        // This uses deviceState, while TryGetActionImage uses profileState.
        return ApplicationProfileImages.CreateActionImage(this.service, this.deviceState, action, imageSize, rotation, flags);
    }

    /// <summary>
    /// Looks up the raw action image used for animation; validity decides whether an animation
    /// entry is made.
    /// </summary>
    private Boolean TryGetActionImage(String action, PluginImageSize imageSize, out BitmapImage image)
    {
        image = ApplicationProfileImages.GetActionImage(this.service, this.profileState, action, imageSize);

        return image.IsValid();
    }

    /// <summary>
    /// The composed image is disposed after sending, since it belongs to this call.
    /// </summary>
    private void SendImage(ImageBuilder builder)
    {
        using (var image = builder.ToImage())
        {
            this.SendImage(image, builder.DisplayType);
        }
    }

    private void SendImage(BitmapImage image, Zalbevan2DeviceDisplayType displayType)
    {
        if (image == null)
        {
            return;
        }

        // In screenshot passes, images are written to disk and not sent to the device.
        if (this.currentDrawState.DrawFlags.HasFlag(DrawFlagSet.Screenshot))
        {
            this.SaveScreenshot(image, displayType);
            return;
        }

        // Logical displays map to regions of the 480x270 touch screen: Center is x 60 to 420,
        // Encoder the left 60 columns, ExtendedWheel the right 60, Main the whole screen.
        // WheelFull has its own 240x240 display.
        switch (displayType)
        {
            case Zalbevan2DeviceDisplayType.Center:
                this.DrawDisplay(Zalbevan2DeviceDisplayType.Touch, image, 60, 0, 360, 270);
                break;

            case Zalbevan2DeviceDisplayType.Encoder:
                this.DrawDisplay(Zalbevan2DeviceDisplayType.Touch, image, 0, 0, 60, 270);
                break;

            case Zalbevan2DeviceDisplayType.Main:
                this.DrawDisplay(Zalbevan2DeviceDisplayType.Touch, image, 0, 0, 480, 270);
                break;

            case Zalbevan2DeviceDisplayType.WheelFull:
                this.DrawDisplay(Zalbevan2DeviceDisplayType.WheelFull, image, 0, 0, 240, 240);
                break;

            case Zalbevan2DeviceDisplayType.ExtendedWheel:
                this.DrawDisplay(Zalbevan2DeviceDisplayType.Touch, image, 420, 0, 60, 270);
                break;

            default:
                // Any other display type stops the draw pass with an exception.
                throw new ArgumentException("Invalid LCD: " + displayType, nameof(displayType));
        }
    }

    private void SaveScreenshot(BitmapImage image, Zalbevan2DeviceDisplayType displayType)
    {
        if (screenshotsDirectory == null)
        {
            // The folder is MyDocuments/Zalbevan/Screenshots, worked out once per process and
            // reused.
            screenshotsDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Zalbevan", "Screenshots");
        }

        var directory = screenshotsDirectory;
        // The file name joins the tracer time stamp, the device id hash and one character made
        // from the display type's byte value. This keeps files from different displays and devices
        // apart.
        var path = Path.Combine(directory, Tracer.GetDateTime() + "-" + this.device.DeviceId.GetHashCode() + "-" + (Char)(Byte)displayType + ".png");
        image.SaveToFile(path);
    }

    private Boolean DrawDisplay(Zalbevan2DeviceDisplayType type, BitmapImage image, Int32 x, Int32 y, Int32 width, Int32 height)
    {
        return this.DrawDisplay(type, image.ToArray(), x, y, width, height);
    }

    private Boolean DrawDisplay(Zalbevan2DeviceDisplayType type, Byte[] image, Int32 x, Int32 y, Int32 width, Int32 height)
    {
        // Every device write goes through here, with the same final argument of false.
        return this.device.DrawDisplay(type, image, x, y, width, height, false);
    }

    private Int32 GetRoundButtonCount()
    {
        // Zalbevan50 types light four round buttons; all others light eight.
        return this.isZalbevan50 ? 4 : 8;
    }

    private void DrawLeds()
    {
        // Does nothing when the device state draws its own LEDs or the type has no LEDs.
        if (this.deviceState.OwnerDrawLeds || !this.hasLeds)
        {
            return;
        }

        // Maps one button action to an LED color. An invalid or empty action gives black. Without
        // a configured color, the state-based default is used. A configured color swaps to the
        // palette's active variant when the action is active.
        void _SetColor(Zalbevan2DeviceControlCode led, String buttonAction)
        {
            var action = new ActionString(buttonAction);
            if (!action.IsValid || action.IsNoAction())
            {
                this.rgbSender.AddOne(led, BitmapColor.Black);
                return;
            }

            // isActive and the default color come from the action name, for example a mode button
            // whose parameter matches the current mode.
            this.GetLedActionColor(action.ActionName, action.ActionParameter, out var isActive, out var actionColor);

            if (!this.TryGetActionColor(buttonAction, action, out var rgb))
            {
                this.rgbSender.AddOne(led, actionColor);
                return;
            }

            if (isActive && RgbColorPalette.Instance.TryGetActiveColor(rgb, out var ledColor))
            {
                rgb = ledColor;
            }

            this.rgbSender.AddOne(led, rgb);
        }

        // Locking the sender keeps DrawLeds and DrawLedsFn from interleaving their Reset, Add and
        // Send calls.
        lock (this.rgbSender)
        {
            this.rgbSender.Reset();

            // Without a profile, every LED is set to black and sent at once.
            if (this.profileState == null)
            {
                this.rgbSender.AddAll(BitmapColor.Black);
                this.rgbSender.SendAll(true);
                return;
            }

            // Home color depends on whether the default application is locked.
            var home = this.requestedDrawState.IsDefaultApplicationLocked
                ? DeviceState20Colors.HomeLocked
                : DeviceState20Colors.HomeNormal;

            if (this.hasRoundButtons)
            {
                var page = this.profileState.GetRoundPage();

                if (page != null)
                {
                    // The loop reads GetRoundButtonCount controls from the round page, so a page
                    // with fewer controls would throw.
                    for (var i = 0; i < this.GetRoundButtonCount(); i++)
                    {
                        var control = page.Controls[i];

                        var description = this.currentDrawState.IsFunctionPressed ? control.FnPressAction : control.PressAction;
                        // Round button LEDs are Button1 + i, and function-pressed state switches
                        // to the Fn actions.
                        _SetColor((Zalbevan2DeviceControlCode)((Int32)Zalbevan2DeviceControlCode.Button1 + i), description);
                    }
                }

                // Keyboard colours are added after the per-button colours. On Zalbevan30 the range
                // starts at Button2, so Button1 keeps its colour.
                if (this.currentDrawState.IsKeyboardMode)
                {
                    // Only Zalbevan20 and Zalbevan30 types change colors for keyboard mode.
                    if (this.deviceState.DeviceInfo.Type.IsZalbevan20())
                    {
                        this.rgbSender.AddRange(Zalbevan2DeviceControlCode.Button1, Zalbevan2DeviceControlCode.ButtonC, DeviceState20Colors.Keyboard);
                    }
                    else if (this.deviceState.DeviceInfo.Type.IsZalbevan30())
                    {
                        this.rgbSender.AddRange(Zalbevan2DeviceControlCode.Button2, Zalbevan2DeviceControlCode.ButtonC, DeviceState20Colors.Keyboard);
                    }

                    // Others don't change since keyboard is a UI mode for existing buttons
                }

                // Without a wheel, Button1 shows the home color when locked, and always on types
                // other than Zalbevan50.
                if (!this.hasWheel)
                {
                    // Lock home state in default profile, without wheel
                    if (this.requestedDrawState.IsDefaultApplicationLocked || !this.isZalbevan50)
                    {
                        this.rgbSender.AddOne(Zalbevan2DeviceControlCode.Button1, home);
                    }
                }
            }

            if (this.hasSquareButtons)
            {
                // Square buttons light Encoder1LED onward. Encoder1LED is then set to the home
                // color after the loop, so its action color is replaced.
                var page = this.profileState.GetSquarePage();

                if (page != null)
                {
                    for (var i = 0; i < page.Controls.Length; i++)
                    {
                        var control = page.Controls[i];

                        var description = this.currentDrawState.IsFunctionPressed ? control.FnPressAction : control.PressAction;
                        _SetColor((Zalbevan2DeviceControlCode)((Int32)Zalbevan2DeviceControlCode.Encoder1LED + i), description);
                    }
                }

                // Lock home state in default profile, function
                this.rgbSender.AddOne(Zalbevan2DeviceControlCode.Encoder1LED, home);

                // Keyboard
                this.rgbSender.AddOne(Zalbevan2DeviceControlCode.ButtonF, this.currentDrawState.IsKeyboardMode ? DeviceState20Colors.WheelLock : DeviceState20Colors.Keyboard);

                // The mode LEDs A and B are added by AddLedsFn, so one send carries every LED.
                this.rgbSender.AddOne(Zalbevan2DeviceControlCode.ModeLedF, DeviceState20Colors.Keyboard);

                // Plugin functions
                this.AddLedsFn(this.rgbSender);
            }

            // One SendAll pushes every color collected in this pass.
            this.rgbSender.SendAll(true);
        }
    }

    /// <summary>
    /// Looks up a configured color in stages: the plain action, then the active state of a macro
    /// multi-command, then the current state named by a plugin. The first match wins, and false
    /// leaves color at 0.
    /// </summary>
    private Boolean TryGetActionColor(String buttonAction, ActionString command, out UInt32 color)
    {
        color = 0;

        var profile = this.profileState?.Profile;
        if (profile == null)
        {
            return false;
        }

        if (profile.TryGetActionColor(buttonAction, null, out color))
        {
            return true;
        }

        // The state's Name is passed so a per-state color overrides nothing else found earlier.
        if (this.profileState.TryGetMacroMultiCommandState(buttonAction, out var state) &&
            profile.TryGetActionColor(buttonAction, state.Name, out color))
        {
            return true;
        }

        if (!this.service.PluginManager.TryGetPluginActionCurrentStateName(command, profile, out var currentState))
        {
            return false;
        }

        return profile.TryGetActionColor(buttonAction, currentState, out color);
    }

    /// <summary>
    /// Updates only the function LEDs, with the same checks as DrawLeds.
    /// </summary>
    private void DrawLedsFn()
    {
        if (!this.hasLeds)
        {
            return;
        }

        if (this.deviceState.OwnerDrawLeds)
        {
            return;
        }

        lock (this.rgbSender)
        {
            this.rgbSender.Reset();
            this.AddLedsFn(this.rgbSender);
            this.rgbSender.SendAll(true);
        }
    }

    private void AddLedsFn(Zalbevan2DeviceRgbSender sender)
    {
        // Both mode LEDs show the wheel-lock color while the wheel tool is locked, and the
        // function color otherwise.
        sender.AddOne(Zalbevan2DeviceControlCode.ModeLedA, this.deviceState.WheelToolLocked ? DeviceState20Colors.WheelLock : DeviceState20Colors.Function);
        sender.AddOne(Zalbevan2DeviceControlCode.ModeLedB, this.deviceState.WheelToolLocked ? DeviceState20Colors.WheelLock : DeviceState20Colors.Function);
    }

    /// <summary>
    /// Brightness is held by the RGB sender.
    /// </summary>
    public Int32 GetLedBrightness()
    {
        return this.rgbSender.GetBrightness();
    }

    public void SetLedBrightness(Int32 brightness)
    {
        this.rgbSender.SetBrightness(brightness);
    }

    /// <summary>
    /// For example, a slot at builder x 0 lands at x 60 on types with the 60 pixel offset.
    /// </summary>
    private void GetTouchXY(Int32 index, out Int32 x, out Int32 y)
    {
        x = this.touchOffsetX + this.touchImageBuilder.GetX(index);
        y = this.touchImageBuilder.GetY(index);
    }

    /// <summary>
    /// Valid indexes run from 0 to ButtonCount - 1.
    /// </summary>
    private Boolean IsTouchButtonIndexValid(Int32 index)
    {
        return index >= 0 && index < this.touchImageBuilder.ButtonCount;
    }

    #region 60 Plus Live S Encoders Support

    /// <summary>
    /// Each timer is one-shot with AutoReset off. Its Tag holds the encoder index so the shared
    /// Elapsed handler knows which one fired.
    /// </summary>
    private void StartTouchButtonAdjustmentTimers()
    {
        for (var i = 0; i < this.touchButtonAdjustmentTimers.Length; i++)
        {
            this.touchButtonAdjustmentTimers[i] = new TaggedTimer(1000)
            {
                AutoReset = false,
                Tag = i
            };
            this.touchButtonAdjustmentTimers[i].Elapsed += this.OnTouchButtonAdjustmentTimerElapsed;
        }

        for (var i = 0; i < this.encoderTouchStates.Length; i++)
        {
            this.encoderTouchStates[i] = new EncoderTouchState();
        }
    }

    /// <summary>
    /// Handlers are detached so a stopped controller gets no further callbacks.
    /// </summary>
    private void StopTouchButtonAdjustmentTimers()
    {
        for (var i = 0; i < this.touchButtonAdjustmentTimers.Length; i++)
        {
            this.touchButtonAdjustmentTimers[i].Stop();
            this.touchButtonAdjustmentTimers[i].Elapsed -= this.OnTouchButtonAdjustmentTimerElapsed;
        }
    }

    /// <summary>
    /// Shows both encoders' rotate actions on their touch buttons and starts both timeouts.
    /// </summary>
    public void DrawTouchButtonAdjustmentPage(BitmapRotation rotation)
    {
        for (var i = 0; i < EncoderCount; i++)
        {
            this.DrawEncoderTouchButton(rotation, i, false);
        }
    }

    /// <summary>
    /// Draws an encoder's press or rotate action on its Live S touch button and marks it visible.
    /// It then restarts that encoder's timeout, so repeated calls keep the overlay up.
    /// </summary>
    public void DrawEncoderTouchButton(BitmapRotation rotation, Int32 encoder, Boolean pressed)
    {
        // Only profiles for Zalbevan50 devices use this, and only encoders 0 and 1 exist.
        if (!this.applicationProfile.IsZalbevan50Device())
        {
            return;
        }

        if (encoder < 0 || encoder >= EncoderCount)
        {
            return;
        }

        var page = this.profileState?.GetEncoderPage();
        if (page == null)
        {
            return;
        }

        var timer = this.touchButtonAdjustmentTimers[encoder];
        var info = this.encoderTouchStates[encoder];

        // Stopping before Start restarts the countdown from zero on each call.
        timer.Stop();

        var control = page.Controls[encoder];
        var action = pressed ? control.PressAction : control.RotateAction;
        var visibleAction = new ActionString(action);
        // An invalid or empty action draws an empty bitmap, so a stale image never stays on the
        // button.
        var image = ActionStringExtensions.IsValid(visibleAction) && !visibleAction.IsNoAction()
            ? this.CreateActionImage(action, PluginImageSize.Width90, rotation, ActionImageBuilderFlags.None)
            : ApplicationProfileImages.GetEmptyBitmap(PluginImageSize.Width90, rotation);

        // The draw is direct, so it bypasses CanDrawTouchButton and the animation list.
        this.DrawTouchButton(encoder == 0 ? FirstEncoderTouchButtonIndex : SecondEncoderTouchButtonIndex, image, false);
        image.Dispose();

        // Show records rotation and action kind so the timer handler can redraw with the same
        // settings.
        info.Show(rotation, encoder, pressed);

        timer.Start();
    }

    /// <summary>
    /// Runs when an encoder's overlay times out. It hides the overlay and restores the button.
    /// </summary>
    private void OnTouchButtonAdjustmentTimerElapsed(Object sender, ElapsedEventArgs eventArgs)
    {
        var timer = sender as TaggedTimer;
        if (timer == null)
        {
            return;
        }

        // The Tag must be the boxed encoder index set in StartTouchButtonAdjustmentTimers.
        if (timer.Tag is not Int32 index)
        {
            return;
        }

        if (this.TryGetLiveSEncoderTouchButtonInfo(index, out var info))
        {
            // Timed out
            timer.Stop();
            info.Hide();

            // With the page always shown, a press image reverts to the rotate image, which also
            // restarts the timer. A rotate image is left as is.
            if (this.deviceState.AlwaysShowLiveSEncoderPage)
            {
                if (info.IsPressAction)
                {
                    this.DrawEncoderTouchButton(info.BitmapRotation, info.EncoderIndex, false);
                }
            }
            else
            {
                // Otherwise the touch button's own action is drawn back now that the overlay is
                // hidden.
                this.RequestTouchButtonDraw(info.BitmapRotation, info.EncoderIndex == 0 ?
                    FirstEncoderTouchButtonIndex :
                    SecondEncoderTouchButtonIndex, false);
            }
        }
    }

    /// <summary>
    /// Succeeds only on Zalbevan50 device types and for encoder indexes 0 and 1.
    /// </summary>
    private Boolean TryGetLiveSEncoderTouchButtonInfo(Int32 index, out EncoderTouchState info)
    {
        if (!this.isZalbevan50 || index < 0 || index >= this.touchButtonAdjustmentTimers.Length)
        {
            info = null;
            return false;
        }

        info = this.encoderTouchStates[index];
        return info != null;
    }

    private Boolean CanDrawLiveSEncoderTouchButton(Int32 index)
    {
        // All touch buttons are drawable on non-Zalbevan50 profiles. On Zalbevan50, buttons 0 and 5
        // belong to the encoders when the encoder page is always shown. Otherwise they are blocked
        // only while an encoder image is visible.
        if (!this.applicationProfile.IsZalbevan50Device())
        {
            return true;
        }

        switch (index)
        {
            case FirstEncoderTouchButtonIndex:
            case SecondEncoderTouchButtonIndex:
            {
                if (this.deviceState.AlwaysShowLiveSEncoderPage)
                {
                    return false;
                }

                // Touch button 5 belongs to encoder 1, and button 0 to encoder 0.
                var encoderIndex = SecondEncoderTouchButtonIndex == index ? 1 : 0;
                if (this.TryGetLiveSEncoderTouchButtonInfo(encoderIndex, out var info))
                {
                    return !info.IsVisible;
                }

                return true;
            }

            default:
            {
                return true;
            }
        }
    }

    #endregion

    #region Color
    /// <summary>
    /// Determines the drawing color for the requested button action with awareness of the state of rendering.
    /// </summary>
    private void GetLedActionColor(String actionName, String actionParameter, out Boolean isActive, out BitmapColor color)
    {
        // isActive stays false for dynamic folder and plain actions.
        isActive = false;

        // Workspace parameters are two CSV fields, mode then workspace, compared without case
        // against the current state.
        Boolean _IsActiveWorkspace()
        {
            var csv = actionParameter?.SplitCsv();
            return csv?.Length == 2 &&
                   this.profileState.ModeName.EqualsNoCase(csv[0]) &&
                   this.profileState.WorkspaceName.EqualsNoCase(csv[1]);
        }

        // Page parameters add a third field, the page name, compared with the current page of the
        // matching kind.
        Boolean _IsActivePage(String pageName)
        {
            var csv = actionParameter?.SplitCsv();
            return csv?.Length == 3 &&
                   this.profileState.ModeName.EqualsNoCase(csv[0]) &&
                   this.profileState.WorkspaceName.EqualsNoCase(csv[1]) &&
                   pageName.EqualsNoCase(csv[2]);
        }

        // Mode buttons are active when their parameter equals the current mode name.
        if (actionName.EqualsNoCase("LEDSEQUENCE.Mode.Button"))
        {
            isActive = this.profileState.ModeName.EqualsNoCase(actionParameter);
            color = DeviceState20Colors.GetModeColor(this.currentDrawState.IsFunctionPressed, isActive);
        }
        else if (actionName.EqualsNoCase("LEDSEQUENCE.Workspace.Button"))
        {
            isActive = _IsActiveWorkspace();
            color = DeviceState20Colors.GetWorkspaceColor(this.currentDrawState.IsFunctionPressed, isActive);
        }
        else if (actionName.EqualsNoCase("LEDSEQUENCE.TouchPage.Button"))
        {
            isActive = _IsActivePage(this.profileState.TouchPageName);
            color = DeviceState20Colors.GetPageColor(this.currentDrawState.IsFunctionPressed, isActive);
        }
        else if (actionName.EqualsNoCase("LEDSEQUENCE.EncoderPage.Button"))
        {
            isActive = _IsActivePage(this.profileState.EncoderPageName);
            color = DeviceState20Colors.GetPageColor(this.currentDrawState.IsFunctionPressed, isActive);
        }
        else if (actionName.EqualsNoCase("LEDSEQUENCE.WheelPage.Button"))
        {
            isActive = _IsActivePage(this.profileState.WheelPageName);
            color = DeviceState20Colors.GetPageColor(this.currentDrawState.IsFunctionPressed, isActive);
        }
        else if (actionName.EqualsNoCase("LEDSEQUENCE.DynamicFolder.Button"))
        {
            // Dynamic folders have their own color but never an active state.
            color = DeviceState20Colors.GetDynamicFolderColor(this.currentDrawState.IsFunctionPressed);
        }
        else
        {
            // Any other action gets the generic action color, varied only by the function-pressed
            // state.
            color = DeviceState20Colors.GetActionColor(this.currentDrawState.IsFunctionPressed);
        }
    }
    #endregion

    /// <summary>
    /// Per-encoder overlay state read by the timer handler, CanDrawLiveSEncoderTouchButton and
    /// DrawTouchPage.
    /// </summary>
    private class EncoderTouchState
    {
        public Boolean IsVisible { get; private set; }

        public BitmapRotation BitmapRotation { get; private set; }

        public Int32 EncoderIndex { get; private set; }

        public Boolean IsPressAction { get; private set; }

        public void Show(BitmapRotation rotation, Int32 encoderIndex, Boolean isPressAction)
        {
            this.IsVisible = true;
            this.BitmapRotation = rotation;
            this.EncoderIndex = encoderIndex;
            this.IsPressAction = isPressAction;
        }

        /// <summary>
        /// Hide clears only the visibility, so the last rotation, index and action kind stay
        /// readable.
        /// </summary>
        public void Hide()
        {
            this.IsVisible = false;
        }
    }
}
