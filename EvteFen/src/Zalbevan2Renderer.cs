/*
 * Drives a control-surface device's outputs from the current device and profile state: the
 * touch-button grid, the encoder displays, the wheel display and the RGB key LEDs. Callers push
 * state through UpdateProfileState or SetProfileState and ask for redraws with RequestDraw.
 * RequestDraw merges flags into a pending RenderState under _profileStateLock and wakes a
 * BackgroundTask after a delay. The background DoDraw snapshots and clears that pending state,
 * then calls the LED, touch page, encoder page and wheel drawers, which build images and push them
 * to the device through DrawDisplay. Animated images redraw touch buttons from their own event.
 * Per-encoder timers show an encoder's action on a touch button and later restore it, on profiles
 * of the Zalbevan50 kind.
 */
using System;
using System.IO;
using System.Timers;

using Zalbevan;
using EvteFen;
using EvteFen.Devices.Zalbevan2Devices;

internal class Zalbevan2Renderer
{
    /// <summary>
    /// Host object that supplies StateManager, PluginManager and AnimatedImageManager, and is
    /// passed into every action image creation.
    /// </summary>
    readonly Zalbevan.EvteFen _evteFen;
    /// <summary>
    /// Target of every display and LED write; its Type decides all capability flags computed in the
    /// constructor.
    /// </summary>
    readonly Zalbevan2Device _zalbevan2Device;

    /// <summary>
    /// Device-kind and capability flags, fixed at construction; the draw paths test these flags
    /// instead of querying the device type again.
    /// </summary>
    readonly Boolean _isZalbevan50;
    readonly Boolean _isZalbevan60;
    readonly Boolean _hasTouchButtons;
    readonly Boolean _hasEncoders;
    readonly Boolean _hasRoundButtons;
    readonly Boolean _hasSquareButtons;
    readonly Boolean _hasWheels;
    readonly Boolean _hasLeds;

    /// <summary>
    /// Current state, replaced only inside _profileStateLock by SetProfileState; DoDraw and the
    /// draw helpers read it after leaving the lock.
    /// </summary>
    DeviceState20 _deviceState;
    ApplicationProfile _applicationProfile;
    ProfileState20 _profileState;

    /// <summary>
    /// Runs DoDraw; RequestDraw wakes it with a delayed signal, and RequestDraw refuses work while
    /// it is not running.
    /// </summary>
    readonly BackgroundTask _backgroundTask;

    /// <summary>
    /// Layout source for the centre touch grid: ButtonWidth, ButtonHeight, ButtonCount, GetX and
    /// GetY all come from here, and DrawTouchPage composes the whole grid into it.
    /// </summary>
    readonly ImageBuilder _imageBuilder;
    /// <summary>
    /// Added to every per-button X from _imageBuilder so that single-button draws land where the
    /// full grid sits; SendImage also places the centre grid at embedded value 73.
    /// </summary>
    readonly Int32 _imageBuilderOffsetX;

    /// <summary>
    /// Built for the Left display type; only its ButtonWidth and ButtonHeight are used, as the size
    /// of single encoder button draws.
    /// </summary>
    readonly ImageBuilder _encoderImageBuilder;

    /// <summary>
    /// The haptics sender is always called with a null-conditional, but the RGB sender is
    /// dereferenced directly in the LED paths and doubles as the lock object that serializes LED
    /// updates.
    /// </summary>
    readonly Zalbevan2DeviceRgbSender _rgbSender;
    readonly Zalbevan2DeviceHapticsSender _hapticsSender;

    /// <summary>
    /// Guards the three state fields and _bitmapRendererState, so that a request never merges into
    /// a state that DoDraw is copying.
    /// </summary>
    readonly Object _profileStateLock = new Object();

    /// <summary>
    /// Pending draw request: RequestDraw ORs flags into it, DoDraw copies it into
    /// _lastBitmapRendererState and resets it, and a profile change also resets it.
    /// </summary>
    readonly RenderState _bitmapRendererState = new RenderState();

    /// <summary>
    /// While set, CanDrawTouchButton refuses every button and animations stay stopped.
    /// </summary>
    Boolean _isWizardMode;

    /// <summary>
    /// Touch button currently shown as pressed, or -1; animation frames for this index are drawn
    /// with the pressed look.
    /// </summary>
    Int32 _touchedTouchButtonIndex = -1;

    /// <summary>
    /// Snapshot that the current draw pass works from; rotation, draw flags, function-pressed and
    /// keyboard mode are read here, not from the pending state.
    /// </summary>
    readonly RenderState _lastBitmapRendererState = new RenderState();

    /// <summary>
    /// Holds animated action images, with frames in Rgb565, and raises RedrawImages with a frame
    /// and the controls that show it.
    /// </summary>
    readonly AnimatedImageList _animatedImageList;

    /// <summary>
    /// Static, so it is shared by every renderer; it is computed on the first screenshot and reused
    /// after that.
    /// </summary>
    static String _cachedBitmapImageFilePath;

    /// <summary>
    /// How long an encoder action stays on its touch button after the last encoder event: 2 s,
    /// which is 2000 ms once converted for the timer.
    /// </summary>
    const Int32 EncoderAdjustmentDisableDelaySeconds = 2;
    /// <summary>
    /// One timer and one info per encoder slot, sized by embedded value 9. Their entries are only
    /// created in Start, so encoder overlay calls need Start to have run first.
    /// </summary>
    readonly TaggedTimer[] _encoderAdjustmentTimers = new TaggedTimer[EmbeddedData.GetIntValue(9)];
    readonly LiveEncoderButtonInfo[] _encoderAdjustmentInfos = new LiveEncoderButtonInfo[EmbeddedData.GetIntValue(9)];

    public Zalbevan2Renderer(Zalbevan.EvteFen evteFen, Zalbevan2Device zalbevan2Device)
    {
        _evteFen = evteFen;
        _zalbevan2Device = zalbevan2Device;

        this._isZalbevan50 = this._zalbevan2Device.Type.IsZalbevan50();
        this._isZalbevan60 = this._zalbevan2Device.Type.IsZalbevan60();
        this._hasTouchButtons = SupportedDevices.HasTouchButtons(this._zalbevan2Device.Type);
        // Zalbevan50 devices are treated as having no encoder displays even if SupportedDevices
        // reports encoders; their encoder actions are shown on touch buttons instead.
        this._hasEncoders = SupportedDevices.HasEncoders(this._zalbevan2Device.Type) && !this._isZalbevan50;
        this._hasRoundButtons = SupportedDevices.HasRoundButtons(this._zalbevan2Device.Type);
        this._hasSquareButtons = SupportedDevices.HasSquareButtons(this._zalbevan2Device.Type);
        this._hasWheels = SupportedDevices.HasWheels(this._zalbevan2Device.Type);
        this._hasLeds = SupportedDevices.HasLeds(this._zalbevan2Device.Type);
        this._animatedImageList = new AnimatedImageList(evteFen.AnimatedImageManager, BitmapImageFormat.Rgb565);
        // DoDraw runs on this task's thread, so every draw except the event-driven touch and
        // encoder redraws happens there.
        this._backgroundTask = new BackgroundTask(this.DoDraw, "EvteFen.DrawTask");
        this._imageBuilder = new ImageBuilder(this._zalbevan2Device.Type.GetTouchDisplayType(), this._zalbevan2Device.Type);
        // Zalbevan50 and Zalbevan60 draw touch buttons from X 0; other kinds shift them by
        // embedded value 73.
        this._imageBuilderOffsetX = this._isZalbevan50 || this._isZalbevan60 ? 0 : EmbeddedData.GetIntValue(73);
        this._encoderImageBuilder = new ImageBuilder(Zalbevan2DeviceDisplayType.Left, this._zalbevan2Device.Type);
        // Device-created senders for LED colours and haptic feedback.
        this._rgbSender = this._zalbevan2Device?.CreateRgbSender();
        this._hapticsSender = this._zalbevan2Device?.CreateHapticsSender();
    }

    /// <summary>
    /// Encoder timers and infos are created first so that overlay handling works once drawing
    /// starts. Animations start paused; DrawTouchPage resumes them after it has sent a full touch
    /// page.
    /// </summary>
    public void Start()
    {
        this.StartTouchButtonAdjustmentTimers();
        this._animatedImageList.RedrawImages += this.OnRedrawAnimatedImages;
        this._animatedImageList.StartPaused();
        this._backgroundTask.Start();
    }

    /// <summary>
    /// Undoes Start: encoder timers are stopped and detached, the draw task stops, and then the
    /// animation list is stopped and unhooked.
    /// </summary>
    public void Stop()
    {
        this.StopTouchButtonAdjustmentTimers();
        this._backgroundTask.Stop();
        this._animatedImageList.Stop();
        this._animatedImageList.RedrawImages -= this.OnRedrawAnimatedImages;
    }

    /// <summary>
    /// Entering wizard mode stops the animation list; leaving it restarts the list paused, so
    /// frames only resume after the next DrawTouchPage.
    /// </summary>
    public void SetWizardMode(Boolean enabled)
    {
        this._isWizardMode = enabled;

        if (this._isWizardMode)
        {
            this._animatedImageList.Stop();
            return;
        }

        this._animatedImageList.StartPaused();
    }

    /// <summary>
    /// Replaces state only when the profile name, application name or mode name differs, compared
    /// case-insensitively. A touch page or workspace change under the same mode is therefore
    /// ignored here; for example, going from mode "Edit" to "edit" counts as unchanged. The lock is
    /// re-entered by SetProfileState, which C# Monitor locks allow.
    /// </summary>
    public void UpdateProfileState(DeviceState20 deviceState, ProfileState20 profileState)
    {
        lock (this._profileStateLock)
        {
            if (deviceState.ApplicationProfile.Name.EqualsNoCase(this._applicationProfile?.Name)
                && deviceState.ApplicationProfile.ApplicationName.EqualsNoCase(this._applicationProfile?.ApplicationName)
                && profileState.ModeName.EqualsNoCase(this._profileState?.ModeName))
            {
                return;
            }
            this.SetProfileState(deviceState, profileState);
        }
    }

    /// <summary>
    /// Unconditionally installs the new state and discards any pending draw request, so the caller
    /// must RequestDraw afterwards. The profile is taken from profileState.Profile, while
    /// UpdateProfileState compares against deviceState.ApplicationProfile.
    /// </summary>
    public void SetProfileState(DeviceState20 deviceState, ProfileState20 profileState)
    {
        lock (this._profileStateLock)
        {
            // reset bitmap renderer
            this._bitmapRendererState.Reset();

            this._deviceState = deviceState;
            this._applicationProfile = profileState.Profile;
            this._profileState = profileState;
        }
    }

    /// <summary>
    /// The upper bound of the index is not checked here; DrawTouchButton and AddAnimatedTouchButton
    /// check it against ButtonCount.
    /// </summary>
    Boolean CanDrawTouchButton(Int32 touchButtonIndex)
    {
        if (this._hasTouchButtons && this._profileState != null && touchButtonIndex >= 0 && !this._isWizardMode)
        {
            return this.CanDrawLiveSEncoderTouchButton(touchButtonIndex);
        }

        return false;
    }

    /// <summary>
    /// For each control showing the frame that may currently be drawn, a new BitmapImage is made
    /// from the frame and disposed after drawing, because DrawTouchButton resizes the image it is
    /// given in place. The control under a finger is drawn with the pressed look.
    /// </summary>
    void OnRedrawAnimatedImages(Object sender, AnimatedImageListRedrawImagesEventArgs e)
    {
        BitmapImage image = default;

        foreach (var control in e.Controls)
        {
            if (this.CanDrawTouchButton(control.ControlIndex) == false)
            {
                continue;
            }

            image = BitmapImage.FromArray(e.Frame.ToArray());

            try
            {
                this.DrawTouchButton(control.ControlIndex, image, (control.ControlIndex == this._touchedTouchButtonIndex));
            }
            finally
            {
                image?.Dispose();
            }
        }
    }

    /// <summary>
    /// Redraws every touch control whose press action matches the trigger name and press state. It
    /// re-registers or drops the control's animation and then draws a static image that ignores
    /// animation state. When there is no touch page, it only logs a warning.
    /// </summary>
    public void RequestTouchButtonDraw(BitmapRotation imageRotation, String triggerName, Boolean isPressed)
    {
        if (this._hasTouchButtons)
        {
            var page = this._profileState?.GetTouchPage();
            if (page != null)
            {
                for (var index = 0; index < page.Controls.Length; index += 1)
                {
                    var control = page.Controls[index];

                    String actionString = default;

                    if (control.HasAction(DeviceControlActionType.PressAction, triggerName, isPressed) == false)
                    {
                        continue;
                    }

                    if (this.CanDrawTouchButton(index))
                    {
                        actionString = control.PressAction;

                        // Refreshes the animation entry first, so an action that stopped being
                        // animated loses its old frames before the static image is drawn.
                        this.AddAnimatedTouchButton(index, actionString);

                        // re-render action that was clicked
                        using (var image = this.CreateActionImage(actionString, PluginImageSize.Width90, imageRotation, ActionImageBuilderFlags.IgnoreAnimatedImageState))
                        {
                            this.DrawTouchButton(index, image, index == this._touchedTouchButtonIndex);
                        }
                    }
                }
            }
            else
            {
                Tracer.Warning($"Unexpected trigger name \"{triggerName}\".");
            }
        }
    }

    /// <summary>
    /// Draws one touch button as pressed or released. A new press first redraws the previously
    /// pressed button as released; that nested call passes false, so it never recurses further. For
    /// example, if button 5 is held and button 2 is pressed, 5 is redrawn released and the touched
    /// index becomes 2. Any release sets the index back to -1.
    /// </summary>
    public void RequestTouchButtonDraw(BitmapRotation imageRotation, Int32 touchButtonIndex, Boolean isPressed)
    {
        if (this.CanDrawTouchButton(touchButtonIndex) == false)
        {
            return;
        }

        if (isPressed)
        {
            // redraw the previously pressed button as released
            if (this._touchedTouchButtonIndex >= 0 && this._touchedTouchButtonIndex != touchButtonIndex)
            {
                this.RequestTouchButtonDraw(imageRotation, this._touchedTouchButtonIndex, false);
            }
        }
        this._touchedTouchButtonIndex = isPressed ? touchButtonIndex : -1;

        String actionString;

        if (this._profileState.TryGetTouchButton(touchButtonIndex, out var triggerButton) == true
                && String.IsNullOrEmpty(actionString = triggerButton.PressAction) == false
            )
        {
            // An animated button is left to OnRedrawAnimatedImages, which picks up the pressed
            // look from _touchedTouchButtonIndex on its next frame.
            if (this._animatedImageList.TryGetImage(touchButtonIndex, out _) == true)
            {
                return;
            }

            using (var bmp = this.CreateActionImage(actionString, PluginImageSize.Width90, imageRotation, ActionImageBuilderFlags.IgnoreAnimatedImageState))
            {
                // A false result, from an invalid image or an index outside the grid, falls
                // through to drawing the empty image.
                if (this.DrawTouchButton(touchButtonIndex, bmp, isPressed) == true)
                {
                    return;
                }
            }
        }

        // button not active so render empty image
        var emptyBitmap = ApplicationProfileImages.GetEmptyBitmap(PluginImageSize.Width90, imageRotation);
        this.DrawTouchButton(touchButtonIndex, emptyBitmap, false);
    }

    /// <summary>
    /// Returns false, without drawing, for an invalid image or an index outside [0, ButtonCount).
    /// The pressed branch builds a shrunken copy on a black button-sized canvas and recurses once
    /// with isPressed false, so the real drawing always happens in the else branch.
    /// </summary>
    Boolean DrawTouchButton(Int32 touchButtonIndex, BitmapImage image, Boolean isPressed)
    {
        if (image.IsValid() == false || this.IsTouchButtonIndexValid(touchButtonIndex) == false)
        {
            return false;
        }

        // draw on *top* of button to indicate being pressed
        if (isPressed)
        {
            using (var builder = new BitmapBuilder(this._imageBuilder.ButtonWidth, this._imageBuilder.ButtonHeight))
            {
                // scale image
                image.Resize(image.Width * EmbeddedData.GetIntValue(20) / EmbeddedData.GetIntValue(21), image.Height * EmbeddedData.GetIntValue(20) / EmbeddedData.GetIntValue(21));

                builder.Clear(BitmapColor.Black); // fill black first
                builder.DrawImage(image, (builder.Width - image.Width) / EmbeddedData.GetIntValue(9), (builder.Height - image.Height) / EmbeddedData.GetIntValue(9), BitmapRotation.None); // align smaller image center

                return this.DrawTouchButton(touchButtonIndex, builder.ToImage(), false);
            }
        }
        else
        {
            // make sure image is the right size for button image
            if (image.Width != this._imageBuilder.ButtonWidth || image.Height != this._imageBuilder.ButtonHeight)
            {
                image.Resize(this._imageBuilder.ButtonWidth, this._imageBuilder.ButtonHeight);
            }

            // calculate the XY position and draw
            this.GetTouchXY(touchButtonIndex, out var x, out var y);
            this.DrawDisplay(Zalbevan2DeviceDisplayType.Center, image.ToArray(), x, y, this._imageBuilder.ButtonWidth, this._imageBuilder.ButtonHeight);

            return true;
        }
    }

    /// <summary>
    /// Redraws encoder displays for an action trigger on devices with encoder displays; Zalbevan50
    /// never reaches here. An encoder matches on its rotate action, or on its press action when it
    /// has no rotate action. Profile state must already be set, because it is dereferenced without
    /// a null check.
    /// </summary>
    public void RequestEncoderButtonDraw(BitmapRotation bitmapRotation, String triggerName, Boolean isPressed)
    {
        void RenderEncoderPageButton(Int32 encoderIndex, String actionString)
        {
            using (var image = this.CreateActionImage(actionString, PluginImageSize.Width60, bitmapRotation, ActionImageBuilderFlags.None))
            {
                this.DrawEncoderButton(encoderIndex, image);
            }
        }

        if (this._hasEncoders == false)
        {
            return;
        }

        var page = this._profileState.GetEncoderPage();

        if (page == null)
        {
            Tracer.Warning($"Unexpected trigger name \"{triggerName}\".");
            return;
        }

        // iterate all encoder buttons and build image to render
        for (var index = 0; index < page.Controls.Length; index += 1)
        {
            var control = page.Controls[index];

            if (control.HasAction(DeviceControlActionType.RotateAction, triggerName, isPressed) == true) // pressing the name of a rotation action
            {
                RenderEncoderPageButton(index, control.RotateAction);
                continue;
            }

            // no rotation action assigned, render the press action instead
            if (ActionString.IsNoAction(page.Controls[index].RotateAction) && control.HasAction(DeviceControlActionType.PressAction, triggerName, isPressed))
            {
                RenderEncoderPageButton(index, control.PressAction);
            }
        }
    }

    /// <summary>
    /// The device X depends on which side the index falls on. The row comes from the index modulo
    /// embedded value 13, so each side reuses the same rows. It returns false only for an invalid
    /// image.
    /// </summary>
    Boolean DrawEncoderButton(Int32 encoderIndex, BitmapImage image)
    {
        if (image.IsValid() == false)
        {
            return false;
        }

        // encoders on the right side are drawn at the right display offset
        var x = encoderIndex > EmbeddedData.GetIntValue(9) ? EmbeddedData.GetIntValue(254) : 0;
        var y = encoderIndex % EmbeddedData.GetIntValue(13) * EmbeddedData.GetIntValue(161);

        this.DrawDisplay(Zalbevan2DeviceDisplayType.Center, image, x, y, this._encoderImageBuilder.ButtonWidth, this._encoderImageBuilder.ButtonHeight);
        return true;
    }

    /// <summary>
    /// Rejects the request when the state is missing or the draw task is not running. Set takes
    /// rotation and the booleans from this call but ORs the draw flags with the pending ones, so
    /// several requests before the task wakes collapse into one pass covering every flagged area.
    /// The application-lock state is sampled here, at request time.
    /// </summary>
    public void RequestDraw(BitmapRotation bitmapRotation, Boolean requestAll, Boolean requestKnobs, Boolean requestKnobsOther, DrawFlags drawFlags, String invokerName)
    {
        lock (this._profileStateLock)
        {
            if (this._deviceState == null || this._profileState == null)
            {
                Tracer.Warning("unable to request draw, device state null or profile state null");
                return;
            }

            var isAppLocked = this._evteFen.StateManager.IsDefaultApplicationLocked(this._zalbevan2Device.Type);

            Tracer.Verbose(
                $"profile={this._applicationProfile.Name}/{this._applicationProfile.ApplicationName}/{this._profileState.ModeName}," +
                $" rotation={bitmapRotation}, {requestAll}, {requestKnobs}, {isAppLocked}, {requestKnobsOther}," +
                $" drawFlags={drawFlags}, invokerName={invokerName}.");

            if (this._backgroundTask.IsRunning == false)
            {
                Tracer.Warning("background task not running, cannot request bitmap draw");
                return;
            }

            Tracer.Verbose(this._bitmapRendererState.IsValid ? "merging bitmap drawing request" : "creating new bitmap drawing request");

            // bitmap data
            this._bitmapRendererState.Set(bitmapRotation, requestAll, requestKnobs, isAppLocked, requestKnobsOther, (drawFlags | this._bitmapRendererState.DrawFlags));

            var task = this._backgroundTask;
            if (task != null)
            {
                // The wake-up is delayed by embedded value 55, which gives further requests a
                // window to merge before DoDraw snapshots them.
                task.SignalDelayed(EmbeddedData.GetIntValue(55)); // bitmap data will ready just before bg thread wakes
            }
        }
    }

    /// <summary>
    /// Takes the pending request under the lock and resets it, so requests arriving mid-draw start
    /// a fresh pending state for the next wake. The drawing itself runs outside the lock. Each area
    /// test requires every bit of its flag mask: a full LED update for RenderAll, otherwise
    /// function LEDs only when both Knobs and KnobsOther are set. Touch page, encoder page and
    /// wheel follow in that order.
    /// </summary>
    void DoDraw()
    {
        lock (this._profileStateLock)
        {
            // check bitmap latest state valid
            if (this._deviceState == null || this._profileState == null)
            {
                // The pending request is kept in this case, so it still applies once state arrives
                // and another signal wakes the task.
                Tracer.Warning("skipping draw due to empty device state");
                return;
            }

            this._lastBitmapRendererState.CopyFrom(this._bitmapRendererState);
            this._bitmapRendererState.Reset();
        }

        Tracer.Verbose($"drawing {this._applicationProfile.Name}/{this._applicationProfile.ApplicationName}/{this._profileState.ModeName}: {this._lastBitmapRendererState}");

        if ((this._lastBitmapRendererState.DrawFlags & DrawFlags.RenderAll) == DrawFlags.RenderAll)
        {
            // render leds all
            this.DrawLeds();
        }
        else if ((this._lastBitmapRendererState.DrawFlags & (DrawFlags.Knobs | DrawFlags.KnobsOther)) == (DrawFlags.Knobs | DrawFlags.KnobsOther))
        {
            // render function leds only
            this.DrawLedsFn();
        }
        if ((this._lastBitmapRendererState.DrawFlags & DrawFlags.TouchKnobsMediaCenter) == DrawFlags.TouchKnobsMediaCenter)
        {
            // render touch button display
            this.DrawTouchPage();
        }
        if ((this._lastBitmapRendererState.DrawFlags & DrawFlags.EncoderPage) == DrawFlags.EncoderPage)
        {
            // render encoder button display
            this.DrawEncoderPage();
        }
        if ((this._lastBitmapRendererState.DrawFlags & DrawFlags.Wheel) == DrawFlags.Wheel)
        {
            // render wheel display
            this.DrawWheel();
        }

        // render done
        Tracer.Verbose($"drawing done {this._lastBitmapRendererState}");
    }

    /// <summary>
    /// Rebuilds the entire touch grid. Animations are paused and dropped, haptics are reset, and
    /// each button gets its action image composed into _imageBuilder. Haptics and the grid image
    /// are then sent, and animations resume with the new registrations. Buttons without an action
    /// stay transparent.
    /// </summary>
    void DrawTouchPage()
    {
        if (this._hasTouchButtons == false)
        {
            return;
        }

        this._animatedImageList.Pause();

        this._imageBuilder.Clear(BitmapColor.Transparent);

        this._hapticsSender?.Update(-1);

        this._animatedImageList.RemoveAllImages();

        for (var index = 0; index < this._imageBuilder.ButtonCount; index += 1)
        {
            String actionString = null;
            var builderFlags = ActionImageBuilderFlags.IgnoreAnimatedImageState;
            var ignoreHaptics = false;
            // Captured by the local function below, so it must be assigned before each
            // TryGetTriggerNameActionString call.
            var encoderIndex = 0;

            void TryGetTriggerNameActionString(Boolean isPressAction)
            {
                if (this._profileState.TryGetEncoder(encoderIndex, out var encoder))
                {
                    actionString = isPressAction ? encoder.PressAction : encoder.RotateAction;
                    // Encoder-sourced images are built honouring animation state, unlike touch
                    // button images.
                    builderFlags = ActionImageBuilderFlags.None;
                }
            }

            if (this._applicationProfile.IsZalbevan50Device())
            {
                // encoder buttons
                if (index == 0 || index == EmbeddedData.GetIntValue(19))
                {
                    encoderIndex = EmbeddedData.GetIntValue(19) == index ? 1 : 0;

                    if (this._deviceState.AlwaysShowLiveSEncoderPage == true)
                    {
                        // always render encoder actions
                        TryGetTriggerNameActionString(false);
                        // A missing encoder becomes NoAction rather than null, so the touch
                        // button's own action cannot fill a slot that always shows the encoder.
                        actionString = actionString ?? ActionString.NoAction;
                        ignoreHaptics = true;
                    }
                    else if (this.TryGetLiveSEncoderTouchButtonInfo(encoderIndex, out var liveSButtonRenderInfo) && liveSButtonRenderInfo.IsVisible)
                    {
                        // render while the encoder action is shown
                        TryGetTriggerNameActionString(liveSButtonRenderInfo.IsPressAction);
                    }
                }
            }

            // Still null when no encoder override applied, including when the overlay is visible
            // but the encoder lookup failed.
            if (actionString == null)
            {
                // normal touch page buttons
                if (this._profileState.TryGetTouchButton(index, out var triggerButton))
                {
                    actionString = triggerButton.PressAction;
                    builderFlags = ActionImageBuilderFlags.IgnoreAnimatedImageState;
                }
            }

            // for haptics and animation set up
            if (ActionString.IsNoAction(actionString) == false)
            {
                if (ignoreHaptics == false)
                {
                    this._hapticsSender?.AddButtonEvent(index);
                }

                // Runs even for encoder-sourced actions, so an animated encoder image animates in
                // its touch slot.
                this.AddAnimatedTouchButton(index, actionString);

                // draw frame 1 or static image
                using (var image = this.CreateActionImage(actionString, PluginImageSize.Width90, this._lastBitmapRendererState.ImageRotation, builderFlags))
                {
                    if (image.IsValid() == true)
                    {
                        this._imageBuilder.AddButtonImage(index, image);
                    }
                }
            }
            else
            {
                // remove animated image when button turns into a no action
                this._animatedImageList.RemoveImage(index);
            }
        }

        // clear and send pending haptics messages
        this._hapticsSender?.SendClear();
        // Haptics events queued during the loop go out before the grid image.
        this._hapticsSender?.Send();

        // Through SendImage, so a screenshot request saves the grid to a file instead of drawing
        // it.
        this.SendImage(this._imageBuilder);

        this._animatedImageList.Resume();
    }

    /// <summary>
    /// Registers an animation only when the action image has at least one frame, placed at the same
    /// position that DrawTouchButton uses. Otherwise any earlier animation for the button is
    /// removed and false is returned. An out-of-range index returns false without touching the
    /// list.
    /// </summary>
    Boolean AddAnimatedTouchButton(Int32 touchButtonIndex, String actionString)
    {
        if (this.IsTouchButtonIndexValid(touchButtonIndex) == false)
        {
            return false;
        }

        if (this.TryGetActionImage(actionString, PluginImageSize.Width90, out var bitmap) == true)
        {
            if (bitmap.FrameCount > 0)
            {
                this.GetTouchXY(touchButtonIndex, out var x, out var y);
                this._animatedImageList.AddImage(bitmap, this._imageBuilder.ButtonWidth, this._imageBuilder.ButtonHeight, touchButtonIndex, x, y);
                return true;
            }

            bitmap.Dispose();
        }
        this._animatedImageList.RemoveImage(touchButtonIndex);

        return false;
    }

    /// <summary>
    /// Draws encoder button pages only
    /// </summary>
    void DrawEncoderPage()
    {
        if (this._hasEncoders == false)
        {
            return;
        }

        // Left takes encoders 0 through embedded value 9 and right takes embedded value 13 through
        // embedded value 19, both inclusive; only the left call draws paging text.
        this.DrawEncoderPage(Zalbevan2DeviceDisplayType.Left, 0, EmbeddedData.GetIntValue(9));
        this.DrawEncoderPage(Zalbevan2DeviceDisplayType.Right, EmbeddedData.GetIntValue(13), EmbeddedData.GetIntValue(19));
    }

    /// <summary>
    /// Draws wheel image
    /// </summary>
    void DrawWheel()
    {
        if (this._hasWheels == false)
        {
            return;
        }

        using (var image = this._deviceState.WheelTool?.GetImage())
        {
            if (image == null)
            {
                return;
            }

            if (this._lastBitmapRendererState.ImageRotation.IsNone())
            {
                this.SendImage(image, Zalbevan2DeviceDisplayType.Wheel);
                return;
            }

            if (image.Rotate(this._lastBitmapRendererState.ImageRotation))
            {
                this.SendImage(image, Zalbevan2DeviceDisplayType.Wheel);
            }
        }
    }

    /// <summary>
    /// Every action image gets the pressed overlay flag, and Zalbevan60 images bypass the image
    /// cache. Caller flags are kept because both are OR'd in.
    /// </summary>
    BitmapImage CreateActionImage(String actionString, PluginImageSize imageSize, BitmapRotation rotation, ActionImageBuilderFlags flags)
    {
        if (this._isZalbevan60)
        {
            flags |= ActionImageBuilderFlags.DisableImageCache;
        }

        flags |= ActionImageBuilderFlags.AddPressedOverlay;

        return ApplicationProfileImages.CreateActionImage(this._evteFen, this._deviceState, actionString, imageSize, rotation, flags);
    }

    /// <summary>
    /// Looks up images through the profile state, where CreateActionImage goes through the device
    /// state. AddAnimatedTouchButton relies on this to get the frame count.
    /// </summary>
    Boolean TryGetActionImage(String actionString, PluginImageSize imageSize, out BitmapImage image)
    {
        image = ApplicationProfileImages.GetActionImage(this._evteFen, this._profileState, actionString, imageSize);
        return image.IsValid();
    }

    /// <summary>
    /// The composed image is disposed once it has been sent or saved.
    /// </summary>
    void SendImage(ImageBuilder builder)
    {
        using (var image = builder.ToImage())
        {
            this.SendImage(image, builder.DisplayType);
        }
    }

    /// <summary>
    /// A null image is ignored. When the draw pass carries CaptureScreenshot, every send in that
    /// pass goes to a PNG instead of the device. Centre, Left, Main and Right are all written to
    /// the device's Center display at different X offsets and widths; only Wheel uses its own
    /// display. Any other type throws ArgumentException.
    /// </summary>
    void SendImage(BitmapImage image, Zalbevan2DeviceDisplayType type)
    {
        if (image != null)
        {
            if (this._lastBitmapRendererState.DrawFlags.HasFlag(DrawFlags.CaptureScreenshot))
            {
                this.SaveScreenshot(image, type);
                return;
            }

            // draw with correct offset, changes depending on display type
            if (type == Zalbevan2DeviceDisplayType.Center)
            {
                this.DrawDisplay(Zalbevan2DeviceDisplayType.Center, image, EmbeddedData.GetIntValue(73), 0, EmbeddedData.GetIntValue(255), EmbeddedData.GetIntValue(78));
                return;
            }

            switch (type)
            {
                case Zalbevan2DeviceDisplayType.Left:
                    this.DrawDisplay(Zalbevan2DeviceDisplayType.Center, image, 0, 0, EmbeddedData.GetIntValue(73), EmbeddedData.GetIntValue(78));
                    return;

                case Zalbevan2DeviceDisplayType.Main:
                    this.DrawDisplay(Zalbevan2DeviceDisplayType.Center, image, 0, 0, EmbeddedData.GetIntValue(77), EmbeddedData.GetIntValue(78));
                    return;

                case Zalbevan2DeviceDisplayType.Wheel:
                    this.DrawDisplay(Zalbevan2DeviceDisplayType.Wheel, image, 0, 0, EmbeddedData.GetIntValue(86), EmbeddedData.GetIntValue(86));
                    return;

                case Zalbevan2DeviceDisplayType.Right:
                    this.DrawDisplay(Zalbevan2DeviceDisplayType.Center, image, EmbeddedData.GetIntValue(254), 0, EmbeddedData.GetIntValue(73), EmbeddedData.GetIntValue(78));
                    return;

                default:
                    throw new ArgumentException($"Type {type} not supported.", nameof(type));
            }
        }
    }

    /// <summary>
    /// Writes a PNG named from the tracer timestamp, the hash of the device id and the display type
    /// cast to a character. The cached path is combined as a folder with that name.
    /// </summary>
    void SaveScreenshot(BitmapImage image, Zalbevan2DeviceDisplayType type)
    {
        _cachedBitmapImageFilePath ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Temp", ImageBuilder.BitmapImageFileNamePattern);

        var file = _cachedBitmapImageFilePath;
        var fileName = $"{Tracer.GetDateTime()}_{this._zalbevan2Device.DeviceId.GetHashCode()}_{(Char)type}.png";

        image.SaveToFile(Path.Combine(file, fileName));
    }

    Boolean DrawDisplay(Zalbevan2DeviceDisplayType type, BitmapImage image, Int32 x, Int32 y, Int32 width, Int32 height)
    {
        return this.DrawDisplay(type, image.ToArray(), x, y, width, height);
    }

    /// <summary>
    /// All device output goes through here, always passing false as the last argument.
    /// </summary>
    Boolean DrawDisplay(Zalbevan2DeviceDisplayType type, Byte[] data, Int32 x, Int32 y, Int32 width, Int32 height)
    {
        return this._zalbevan2Device.DrawDisplay(type, data, x, y, width, height, false);
    }

    /// <summary>
    /// Zalbevan50 uses a different number of round buttons, and DrawLeds loops by this count, not
    /// by the page length.
    /// </summary>
    Int32 GetRoundButtonCount() => this._isZalbevan50 == true ? EmbeddedData.GetIntValue(18) : EmbeddedData.GetIntValue(17);

    /// <summary>
    /// Skipped when the device state draws its own LEDs or the device has none. Under the sender
    /// lock, which serializes it with DrawLedsFn, it clears the sender, queues a colour per slot
    /// and sends everything at once. Without a profile state every LED is sent black. Fixed colours
    /// such as home, keyboard, scrubber and function are queued after the page colours.
    /// </summary>
    void DrawLeds()
    {
        // draws led colour based on device state and profile page config
        void SetColor(Zalbevan2DeviceControlCode slot, String actionString)
        {
            var triggerAction = new ActionString(actionString);

            if (triggerAction.IsValid == false || triggerAction.IsNoAction() == true)
            {
                // render blank
                this._rgbSender.AddOne(slot, BitmapColor.Black);
                return;
            }

            this.TryGetTriggerNameColor(triggerAction.ActionName, triggerAction.ActionParameter, out var isActive, out var defaultActionColor);

            if (this.TryGetActionColor(actionString, triggerAction, out var actionColor) == false)
            {
                this._rgbSender.AddOne(slot, defaultActionColor);
                return;
            }

            // user has configured color for this action
            if (isActive && RgbColorPalette.Instance.TryGetActiveColor(actionColor, out var activeActionColor) == true)
            {
                actionColor = activeActionColor;
            }

            this._rgbSender.AddOne(slot, actionColor);
        }

        if (this._deviceState.OwnerDrawLeds || !this._hasLeds)
        {
            return;
        }

        lock (this._rgbSender)
        {
            this._rgbSender.Reset();

            if (this._profileState == null)
            {
                this._rgbSender.AddAll(BitmapColor.Black);
                this._rgbSender.SendAll(true);
                return;
            }

            var homeColor = this._bitmapRendererState.IsDefaultApplicationLocked == true //
                ? DeviceState20Colors.HomeLocked
                : DeviceState20Colors.HomeNormal;

            if (this._hasRoundButtons)
            {
                var roundPage = this._profileState.GetRoundPage();

                if (roundPage != null)
                {
                    // The page must hold at least GetRoundButtonCount controls, since it is
                    // indexed by that count.
                    for (var index = 0; index < this.GetRoundButtonCount(); index += 1)
                    {
                        var pageButton = roundPage.Controls[index];

                        // get action associated with button press or button press + fn modifier
                        var actionString = this._lastBitmapRendererState.IsFunctionPressed ? pageButton.FnPressAction : pageButton.PressAction;

                        // Slots are reached by adding the index to KeyLeft1, which relies on the
                        // control codes being consecutive.
                        SetColor(Zalbevan2DeviceControlCode.KeyLeft1 + index, actionString);
                    }
                }

                if (this._lastBitmapRendererState.IsKeyboardMode == true)
                {
                    // Keyboard mode paints a fixed range: from KeyLeft1 on Zalbevan20 and from
                    // KeyLeft0 on Zalbevan30.
                    if (this._deviceState.DeviceInfo.Type.IsZalbevan20() == true)
                    {
                        this._rgbSender.AddRange(Zalbevan2DeviceControlCode.KeyLeft1, Zalbevan2DeviceControlCode.KeyLeft7, DeviceState20Colors.Keyboard);
                    }
                    else if (this._deviceState.DeviceInfo.Type.IsZalbevan30() == true)
                    {
                        this._rgbSender.AddRange(Zalbevan2DeviceControlCode.KeyLeft0, Zalbevan2DeviceControlCode.KeyLeft7, DeviceState20Colors.Keyboard);
                    }
                }

                if (this._hasWheels == false)
                {
                    // Reads the pending state rather than the snapshot. The home colour goes on
                    // KeyLeft1 for every kind except Zalbevan50, and on Zalbevan50 only while the
                    // default application is locked.
                    if (this._bitmapRendererState.IsDefaultApplicationLocked == true || this._isZalbevan50 == false)
                    {
                        this._rgbSender.AddOne(Zalbevan2DeviceControlCode.KeyLeft1, homeColor);
                    }
                }
            }

            // key presented as square
            if (this._hasSquareButtons == true)
            {
                var squarePage = this._profileState.GetSquarePage();

                if (squarePage != null)
                {
                    for (var index = 0; index < squarePage.Controls.Length; index += 1)
                    {
                        var pageButton = squarePage.Controls[index];

                        // get action associated with button press or button press + fn modifier
                        var actionString = this._lastBitmapRendererState.IsFunctionPressed ? pageButton.FnPressAction : pageButton.PressAction;

                        SetColor(Zalbevan2DeviceControlCode.KeyRight1 + index, actionString);
                    }
                }

                // Queued after the square page colours, so KeyRight1 carries the home colour.
                this._rgbSender.AddOne(Zalbevan2DeviceControlCode.KeyRight1, homeColor);

                // add active color for Scrubber and Keyboard
                this._rgbSender.AddOne(Zalbevan2DeviceControlCode.Scrubber, this._lastBitmapRendererState.IsKeyboardMode == true //
                    ? DeviceState20Colors.WheelLock
                    : DeviceState20Colors.Keyboard);

                this._rgbSender.AddOne(Zalbevan2DeviceControlCode.OptionBack, DeviceState20Colors.Keyboard);

                this.AddLedsFn(this._rgbSender);
            }

            this._rgbSender.SendAll(true);
        }
    }

    /// <summary>
    /// Tries three lookups in order, and the first hit wins: the action string alone, then the
    /// action with the current macro multi-command state name, then the action with the plugin's
    /// current state name. The plugin lookup's result is returned directly. actionColor stays 0
    /// whenever false is returned.
    /// </summary>
    Boolean TryGetActionColor(String actionString, ActionString triggerAction, out UInt32 actionColor)
    {
        actionColor = 0;

        var applicationProfile = this._profileState?.Profile;
        if (applicationProfile == null)
        {
            // exit
            return false;
        }

        // direct action name match
        if (applicationProfile.TryGetActionColor(actionString, null, out actionColor))
        {
            return true;
        }

        // macro action name match
        if (this._profileState.TryGetMacroMultiCommandState(actionString, out var state)
            && applicationProfile.TryGetActionColor(actionString, state.Name, out actionColor)
        )
        {
            return true;
        }

        // plugin action state name match
        if (this._evteFen.PluginManager.TryGetPluginActionCurrentStateName(triggerAction, applicationProfile, out var stateName))
        {
            return applicationProfile.TryGetActionColor(actionString, stateName, out actionColor);
        }

        return false;
    }

    /// <summary>
    /// Refreshes only the function and knob LEDs, under the same sender lock as DrawLeds, with the
    /// same owner-draw and no-LED exits.
    /// </summary>
    void DrawLedsFn()
    {
        if (this._hasLeds == false)
        {
            return;
        }

        if (this._deviceState.OwnerDrawLeds)
        {
            return;
        }

        lock (this._rgbSender)
        {
            this._rgbSender.Reset();
            this.AddLedsFn(this._rgbSender);
            this._rgbSender.SendAll(true);
        }
    }

    void AddLedsFn(Zalbevan2DeviceRgbSender sender)
    {
        // Both LEDs share one colour: the wheel-lock colour while the wheel tool is locked, else
        // the function colour.
        sender.AddOne(Zalbevan2DeviceControlCode.Function, this._deviceState.WheelToolLocked ? DeviceState20Colors.WheelLock : DeviceState20Colors.Function);
        sender.AddOne(Zalbevan2DeviceControlCode.Knob, this._deviceState.WheelToolLocked ? DeviceState20Colors.WheelLock : DeviceState20Colors.Function);
    }

    /// <summary>
    /// Brightness goes straight to the RGB sender without taking its lock.
    /// </summary>
    public Int32 GetLedBrightness()
    {
        return this._rgbSender.GetBrightness();
    }

    public void SetLedBrightness(Int32 value)
    {
        this._rgbSender.SetBrightness(value);
    }

    /// <summary>
    /// X includes _imageBuilderOffsetX, so animation positions and single-button draws line up with
    /// the centre grid.
    /// </summary>
    void GetTouchXY(Int32 touchButtonIndex, out Int32 x, out Int32 y)
    {
        x = this._imageBuilderOffsetX + this._imageBuilder.GetX(touchButtonIndex);
        y = this._imageBuilder.GetY(touchButtonIndex);
    }

    Boolean IsTouchButtonIndexValid(Int32 touchButtonIndex)
    {
        return touchButtonIndex >= 0 && touchButtonIndex < this._imageBuilder.ButtonCount;
    }

    /// <summary>
    /// Each timer is one-shot at 2 × 1000 = 2000 ms, and its Tag carries the encoder index that the
    /// elapsed handler reads back. The infos are recreated here too, so a restart clears any
    /// visible overlay state.
    /// </summary>
    void StartTouchButtonAdjustmentTimers()
    {
        for (var buttonIndex = 0; buttonIndex < this._encoderAdjustmentTimers.Length; buttonIndex += 1)
        {
            this._encoderAdjustmentTimers[buttonIndex] = new TaggedTimer(Zalbevan2Renderer.EncoderAdjustmentDisableDelaySeconds * 1000);
            this._encoderAdjustmentTimers[buttonIndex].AutoReset = false;   // stop repeating
            this._encoderAdjustmentTimers[buttonIndex].Tag = buttonIndex;
            this._encoderAdjustmentTimers[buttonIndex].Elapsed += this.OnTouchButtonAdjustmentTimerElapsed;
        }

        for (var buttonIndex = 0; buttonIndex < this._encoderAdjustmentInfos.Length; buttonIndex += 1)
        {
            this._encoderAdjustmentInfos[buttonIndex] = new LiveEncoderButtonInfo();
        }
    }

    /// <summary>
    /// Timers are stopped and detached but kept; Start replaces them with new ones.
    /// </summary>
    void StopTouchButtonAdjustmentTimers()
    {
        for (var buttonIndex = 0; buttonIndex < this._encoderAdjustmentTimers.Length; buttonIndex += 1)
        {
            this._encoderAdjustmentTimers[buttonIndex].Stop();
            this._encoderAdjustmentTimers[buttonIndex].Elapsed -= this.OnTouchButtonAdjustmentTimerElapsed;
        }
    }

    /// <summary>
    /// Shows every encoder's rotate action on its touch button and starts each encoder's timer.
    /// </summary>
    public void DrawTouchButtonAdjustmentPage(BitmapRotation bitmapRotation)
    {
        for (var encoderIndex = 0; encoderIndex < EmbeddedData.GetIntValue(9); encoderIndex += 1)
        {
            this.DrawEncoderTouchButton(bitmapRotation, encoderIndex, false);
        }
    }

    /// <summary>
    /// Puts encoder 0's action on touch button 0, or encoder 1's on touch button embedded value 19.
    /// It stops the encoder's timer first and restarts it last, so each event extends the overlay.
    /// For example, turning an encoder twice 1 s apart keeps it up until 2 s after the second turn.
    /// The press action shows on a press and the rotate action otherwise; an empty or no-action
    /// string draws the empty bitmap.
    /// </summary>
    public void DrawEncoderTouchButton(BitmapRotation bitmapRotation, Int32 encoderIndex, Boolean isPressed)
    {
        if (this._applicationProfile.IsZalbevan50Device() == false)
        {
            return;
        }

        // Upper bound is exclusive, so the embedded value itself fails this check.
        if (encoderIndex < 0 || encoderIndex >= EmbeddedData.GetIntValue(9))
        {
            return;
        }

        var page = this._profileState?.GetEncoderPage();
        if (page == null)
        {
            return;
        }

        // stop existing disable timer if in use
        var encoderAdjustmentTimer = this._encoderAdjustmentTimers[encoderIndex];
        var encoderAdjustmentInfo = this._encoderAdjustmentInfos[encoderIndex];

        encoderAdjustmentTimer.Stop();

        var encoder = page.Controls[encoderIndex];
        var actionString = isPressed ? encoder.PressAction : encoder.RotateAction;

        BitmapImage image;
        var actionStringC = new ActionString(actionString);
        if (ActionStringExtensions.IsValid(actionStringC) && actionStringC.IsNoAction() == false)
        {
            image = this.CreateActionImage(actionString, PluginImageSize.Width90, bitmapRotation, ActionImageBuilderFlags.None);
        }
        else
        {
            image = ApplicationProfileImages.GetEmptyBitmap(PluginImageSize.Width90, bitmapRotation);
        }

        // Drawn unpressed, so the overlay is shown at full size without the pressed shrink.
        this.DrawTouchButton(encoderIndex == 0 ? 0 : EmbeddedData.GetIntValue(19), image, false);
        image.Dispose();

        // display encoder action
        encoderAdjustmentInfo.Show(bitmapRotation, encoderIndex, isPressed);

        // restart the disable timer.
        encoderAdjustmentTimer.Start();
    }

    /// <summary>
    /// Runs on a System.Timers thread when an overlay times out. The overlay is hidden first, so
    /// the following redraw passes CanDrawTouchButton. Without always-show, the touch button's own
    /// action is restored. With always-show, a shown press action reverts to the rotate action;
    /// that call restarts the timer, and the next expiry only hides the overlay again.
    /// </summary>
    void OnTouchButtonAdjustmentTimerElapsed(Object sender, ElapsedEventArgs e)
    {
        var timer = sender as TaggedTimer;
        if (timer == null)
        {
            return;
        }

        if (!(timer.Tag is Int32 encoderIndex))
        {
            return;
        }

        if (this.TryGetLiveSEncoderTouchButtonInfo(encoderIndex, out var encoderAdjustmentInfo) == false)
        {
            return;
        }

        timer.Stop();

        encoderAdjustmentInfo.Hide();

        if (this._deviceState.AlwaysShowLiveSEncoderPage == false)
        {
            // render back touch page overridden
            var buttonIndex = encoderAdjustmentInfo.EncoderIndex == 0 ? 0 : EmbeddedData.GetIntValue(19);
            this.RequestTouchButtonDraw(encoderAdjustmentInfo.BitmapRotation, buttonIndex, false);
            return;
        }

        if (encoderAdjustmentInfo.IsPressAction)
        {
            // render back the rotation action
            this.DrawEncoderTouchButton(encoderAdjustmentInfo.BitmapRotation, encoderAdjustmentInfo.EncoderIndex, false);
        }
    }

    /// <summary>
    /// Fails on non-Zalbevan50 devices or for an index outside the slot arrays; this checks the
    /// device kind, where callers check the profile kind.
    /// </summary>
    Boolean TryGetLiveSEncoderTouchButtonInfo(Int32 encoderIndex, out LiveEncoderButtonInfo encoderAdjustmentInfo)
    {
        if (this._isZalbevan50 == false || encoderIndex < 0 || encoderIndex >= this._encoderAdjustmentTimers.Length)
        {
            encoderAdjustmentInfo = null;
            return false;
        }

        encoderAdjustmentInfo = this._encoderAdjustmentInfos[encoderIndex];
        return encoderAdjustmentInfo != null;
    }

    /// <summary>
    /// Only on Zalbevan50 profiles, and only for touch button 0 and touch button embedded value 19,
    /// it refuses while the encoder page is always shown or while that encoder's overlay is
    /// visible. For example, button embedded value 19 maps to encoder 1 and is blocked while info 1
    /// is visible. Every other button is allowed.
    /// </summary>
    Boolean CanDrawLiveSEncoderTouchButton(Int32 buttonIndex)
    {
        if (this._applicationProfile.IsZalbevan50Device() == false)
        {
            return true;
        }

        if (buttonIndex == 0 || buttonIndex == EmbeddedData.GetIntValue(19))
        {
            if (this._deviceState.AlwaysShowLiveSEncoderPage)
            {
                return false;
            }

            var encoderIndex = EmbeddedData.GetIntValue(19) == buttonIndex ? 1 : 0;

            if (this.TryGetLiveSEncoderTouchButtonInfo(encoderIndex, out var encoderAdjustmentInfo))
            {
                return encoderAdjustmentInfo.IsVisible == false;
            }
            return true;
        }

        return true;
    }

    /// <summary>
    /// Composes one encoder display on a fresh black builder. Each encoder shows its rotate action,
    /// or its press action when there is no rotate action or no image was made for it; the press
    /// action is skipped only when null or empty. Slots use the index modulo embedded value 13.
    /// Only the left side (start 0) shows paging text, and only with more than one page: current
    /// page 0 of 3 reads "1 / 3".
    /// </summary>
    void DrawEncoderPage(Zalbevan2DeviceDisplayType side, Int32 encoderIndexStart, Int32 encoderIndexEndInclusive)
    {
        using (var builder = new ImageBuilder(side, this._zalbevan2Device.Type))
        {
            builder.Clear(BitmapColor.Black);

            var page = this._profileState?.GetEncoderPage();
            if (page != null)
            {
                for (var encoderIndex = encoderIndexStart; encoderIndex <= encoderIndexEndInclusive; encoderIndex += 1)
                {
                    var actionStringMaybe = page.Controls[encoderIndex].RotateAction;

                    if (ActionString.IsNoAction(actionStringMaybe) == false)
                    {
                        using (var image = this.CreateActionImage(actionStringMaybe, PluginImageSize.Width60, this._lastBitmapRendererState.ImageRotation, ActionImageBuilderFlags.None))
                        {
                            if (image != null)
                            {
                                builder.AddButtonImage(encoderIndex % EmbeddedData.GetIntValue(13), image);
                                continue;
                            }
                        }
                    }

                    // no rotate action, add press action instead
                    actionStringMaybe = page.Controls[encoderIndex].PressAction;
                    if (!String.IsNullOrEmpty(actionStringMaybe))
                    {
                        using (var image = this.CreateActionImage(actionStringMaybe, PluginImageSize.Width60, this._lastBitmapRendererState.ImageRotation, ActionImageBuilderFlags.None))
                        {
                            if (image != null)
                            {
                                builder.AddButtonImage(encoderIndex % EmbeddedData.GetIntValue(13), image);
                            }
                        }
                    }
                }

                // draw encoder paging info when there are several pages
                if (encoderIndexStart == 0 && this._profileState.TryGetEncoderPageIndexes(out var currentPage, out var pageCount) && pageCount > 1)
                {
                    var indexTextColor = new BitmapColor(EmbeddedData.GetIntValue(89), EmbeddedData.GetIntValue(96), 0);

                    builder.DrawText($"{currentPage + 1} / {pageCount}", EmbeddedData.GetIntValue(19), EmbeddedData.GetIntValue(19), EmbeddedData.GetIntValue(73), EmbeddedData.GetIntValue(91), indexTextColor, EmbeddedData.GetIntValue(91)); // at top
                }
            }

            this.SendImage(builder);
        }
    }

    /// <summary>
    /// Same colour rule as SetColor inside DrawLeds, writing to the given LED.
    /// </summary>
    void DrawTriggerNameLedsState(Zalbevan2DeviceControlCode led, String actionString)
    {
        var triggerAction = new ActionString(actionString);

        if (triggerAction.IsValid == false || triggerAction.IsNoAction() == true)
        {
            // render blank
            this._rgbSender.AddOne(led, BitmapColor.Black);
            return;
        }

        // fetch default color for state
        this.TryGetTriggerNameColor(triggerAction.ActionName, triggerAction.ActionParameter, out var isActive, out var defaultActionColor);

        if (this.TryGetActionColor(actionString, triggerAction, out var actionColor) == false)
        {
            this._rgbSender.AddOne(led, defaultActionColor);
            return;
        }

        // user has configured color for this action
        if (isActive && RgbColorPalette.Instance.TryGetActiveColor(actionColor, out var activeActionColor) == true)
        {
            actionColor = activeActionColor;
        }

        this._rgbSender.AddOne(led, actionColor);
    }

    /// <summary>
    /// Picks the default LED colour from the action name, shaded by whether the function key is
    /// pressed. Only mode, workspace and page cycling actions can be active; dynamic folders and
    /// every other action always report inactive.
    /// </summary>
    void TryGetTriggerNameColor(String actionName, String actionParameter, out Boolean isActive, out BitmapColor actionColor)
    {
        isActive = false;

        if (actionName.EqualsNoCase(ProfileState20.ActionCycleModes))
        {
            isActive = this._profileState.ModeName.EqualsNoCase(actionParameter);
            actionColor = DeviceState20Colors.GetModeColor(this._lastBitmapRendererState.IsFunctionPressed, isActive);
            return;
        }

        if (actionName.EqualsNoCase(ProfileState20.ActionCycleModesWorkspaces))
        {
            isActive = CheckForMultiMode();
            actionColor = DeviceState20Colors.GetWorkspaceColor(this._lastBitmapRendererState.IsFunctionPressed, isActive);
            return;
        }

        if (actionName.EqualsNoCase(ProfileState20.ActionCycleTouchPages))
        {
            isActive = CheckForTriggerNameActionOptionValue(this._profileState.TouchPageName);
            actionColor = DeviceState20Colors.GetPageColor(this._lastBitmapRendererState.IsFunctionPressed, isActive);
            return;
        }

        if (actionName.EqualsNoCase(ProfileState20.ActionCycleEncderPages))
        {
            isActive = CheckForTriggerNameActionOptionValue(this._profileState.EncoderPageName);
            actionColor = DeviceState20Colors.GetPageColor(this._lastBitmapRendererState.IsFunctionPressed, isActive);
            return;
        }

        if (actionName.EqualsNoCase(ProfileState20.ActionCycleWheelPages))
        {
            isActive = CheckForTriggerNameActionOptionValue(this._profileState.WheelPageName);
            actionColor = DeviceState20Colors.GetPageColor(this._lastBitmapRendererState.IsFunctionPressed, isActive);
            return;
        }

        if (actionName.EqualsNoCase(ProfileState20.ActionCycleDynaFolders))
        {
            actionColor = DeviceState20Colors.GetDynamicFolderColor(this._lastBitmapRendererState.IsFunctionPressed);
            return;
        }

        actionColor = DeviceState20Colors.GetActionColor(this._lastBitmapRendererState.IsFunctionPressed);

        // The parameter is split on an embedded separator character; it must yield exactly
        // embedded value 9 parts, and parts 0 and 1 must match the current mode and workspace. A
        // null parameter gives false.
        Boolean CheckForMultiMode()
        {
            // parameter holds the mode and the workspace
            var splitList = actionParameter?.SplitCsv(new[] { (Char)EmbeddedData.GetIntValue(232) });

            // check if current matches given array
            if (splitList?.Length == EmbeddedData.GetIntValue(9))
            {
                return this._profileState.ModeName.EqualsNoCase(splitList[0]) && this._profileState.WorkspaceName.EqualsNoCase(splitList[1]);
            }

            return false;
        }

        // It must yield embedded value 13 parts; parts 0 and 1 must match mode and workspace, and
        // the part at embedded value 9 must match the given current page name.
        Boolean CheckForTriggerNameActionOptionValue(String currentValue)
        {
            // parameter holds the mode, the workspace and the page name
            var splitList = actionParameter?.SplitCsv(new[] { (Char)EmbeddedData.GetIntValue(232) });

            if (splitList?.Length == EmbeddedData.GetIntValue(13))
            {
                // check if current matches given array
                return this._profileState.ModeName.EqualsNoCase(splitList[0]) && this._profileState.WorkspaceName.EqualsNoCase(splitList[1]) && currentValue.EqualsNoCase(splitList[EmbeddedData.GetIntValue(9)]);
            }
            return false;
        }
    }

    /// <summary>
    /// Remembers what an encoder overlay shows. Hide only clears IsVisible and keeps the rotation,
    /// index and press flag, which the timer handler needs to redraw afterwards.
    /// </summary>
    class LiveEncoderButtonInfo
    {
        public Boolean IsVisible { get; private set; }

        public BitmapRotation BitmapRotation { get; private set; }

        public Int32 EncoderIndex { get; private set; }

        public Boolean IsPressAction { get; private set; }

        public void Show(BitmapRotation bitmapRotation, Int32 encoderIndex, Boolean isPressAction)
        {
            this.IsVisible = true;
            this.BitmapRotation = bitmapRotation;
            this.EncoderIndex = encoderIndex;
            this.IsPressAction = isPressAction;
        }

        public void Hide()
        {
            this.IsVisible = false;
        }
    }
}
