/*
 * Runs one Zalbevan2 device. It turns button, encoder and touch input into actions, and it keeps
 * the device's buttons, encoder images, LEDs and wheel tool drawn for the current ProfileState20.
 * The device event handlers attached in OnStart only enqueue events. Each of the three
 * BackgroundQueue instances is built with the matching Process method as its callback, and that
 * method checks the profile state, the device mode and the held modifier flags before passing an
 * action to plugins or to SendAction. All redraws go through RequestDraw, which forwards
 * DrawFlagSet values to the TouchDeviceController. Base-class notifications about profiles,
 * plugins and layout rebuild dynamic pages, drop cached images and request redraws. In sync mode,
 * navigation is not applied locally; it is sent out as sync request events instead.
 */
namespace EvteFen.Devices.Zalbevan2Devices
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Threading.Tasks;
    using EvteFen = global::Zalbevan.EvteFen;

    using Zalbevan.Devices.Zalbevan2Devices;

    /// <summary>
    /// Holds the per-device input and drawing state. Most members assume that _device and
    /// _profileState are set, which IsValid and the null checks in the entry points guard.
    /// </summary>
    [DebuggerDisplay("Type '{_device.Type}' ID '{_device.DeviceId}' SN '{_device.SerialNumber}'")]
    public class DeviceState20 : DeviceState
    {
        /// <summary>
        /// Rendered images are cached per action. The whole cache is cleared on profile state
        /// changes, language changes and base clear requests. Single actions or whole plugins are
        /// evicted when their images change.
        /// </summary>
        public BitmapImageCache ImageCache { get; } = new BitmapImageCache();
        /// <summary>
        /// This is null when the DeviceInfo passed to the constructor is not a Zalbevan2Device.
        /// OnStart, OnStop and OnProfileStateChanged check it through IsValid.
        /// </summary>
        private readonly Zalbevan2Device _device;
        /// <summary>
        /// Read per serial number in OnStart and written back by SetImageRotation. It is passed to
        /// every animator draw and rotates touch coordinates reported for the Screen control.
        /// </summary>
        private BitmapRotation _buttonRotation;
        private bool _ownerDrawLeds;
        /// <summary>
        /// Set and cleared by Dpad1 state changes. Together with _shiftPressed it makes
        /// IsFunctionPressed true, which selects the alternate action of each page control.
        /// </summary>
        private bool _functionPressed;
        private bool _shiftPressed;
        private TouchDeviceController _buttonAnimator;
        /// <summary>
        /// Set by a long press of Reserved1 on non-Zalbevan20 devices. This stops the release that
        /// follows the long press from also triggering GoBack.
        /// </summary>
        private bool _strikingAppActive;
        /// <summary>
        /// The alternate key mode. It is toggled by the command two codes after ScrollWheelClick
        /// and cleared on the release of Reserved8. While it is set, reserved buttons send
        /// keystrokes, and it adds bit 8 to GetModifierIds.
        /// </summary>
        private bool _alt;
        /// <summary>
        /// Flipped after every keystroke sent in the alternate key mode. Its current value also
        /// keeps that mode's keystroke handling active.
        /// </summary>
        private bool _keyModification;
        /// <summary>
        /// Records a long press of Reserved8 so that the following release can leave the alternate
        /// key mode.
        /// </summary>
        private bool _longPress;
        private WheelTool _wheelTool;
        private string _wheelToolPageName;
        /// <summary>
        /// Copied from the wheel tool's LockOnStart when the tool becomes active. While it is set,
        /// wheel page flicks need the function or shift modifier held.
        /// </summary>
        private bool _lockWheelTool;
        /// <summary>
        /// Device events land here so that they are processed through the queue callbacks instead
        /// of inside the device event handlers.
        /// </summary>
        private readonly BackgroundQueue<DeviceButtonEventArgs> _buttonEventQueue;
        private readonly BackgroundQueue<DeviceEncoderEventArgs> _encoderEventQueue;
        private readonly BackgroundQueue<DeviceTouchEventArgs> _touchEventQueue;
        /// <summary>
        /// The touch grid button that the current finger went down on. -1 means no button is being
        /// tracked.
        /// </summary>
        private int _lastUsedButtonIndex = -1;
        /// <summary>
        /// One wheel tool per wheel page, keyed by page name. UpdateWheelTools keeps it in step
        /// with the pages, and DeleteWheelTools empties it on stop.
        /// </summary>
        private readonly DictionaryNoCase<WheelTool> _wheelTools = new DictionaryNoCase<WheelTool>();
        /// <summary>
        /// This is null whenever the base ProfileState is not a ProfileState20. Many handlers
        /// return early in that case.
        /// </summary>
        private ProfileState20 _profileState => ProfileState as ProfileState20;

        /// <summary>
        /// Only builds the animator and the queues. Nothing is started or subscribed until OnStart
        /// runs.
        /// </summary>
        public DeviceState20(
            INativeApi nativeApi,
            EvteFen evteFen,
            DeviceInfo deviceInfo,
            DeviceMode deviceMode) : base(nativeApi, evteFen, deviceInfo, deviceMode)
        {
            _device = deviceInfo as Zalbevan2Device;

            _buttonAnimator = new TouchDeviceController(_evteFen, _device);
            // The queue names include the device id, so each device's queues carry their own
            // label.
            _buttonEventQueue = new BackgroundQueue<DeviceButtonEventArgs>(this.ProcessButtonEvent, "ButtonEvent " + this.DeviceInfo.DeviceId);
            _encoderEventQueue = new BackgroundQueue<DeviceEncoderEventArgs>(this.ProcessEncoderEvent, "EncoderEvent " + this.DeviceInfo.DeviceId);
            _touchEventQueue = new BackgroundQueue<DeviceTouchEventArgs>(this.ProcessTouchEvent, "TouchEvent " + this.DeviceInfo.DeviceId);
        }

        /// <summary>
        /// Builds or reuses the state for an application profile and moves it to the requested
        /// workspace and pages. It returns null if the application is missing or disabled, or if
        /// neither the named profile nor the default profile exists.
        /// </summary>
        public ProfileState AddProfileState(
            string applicationName, 
            string profileName, 
            string modeName, 
            string workspaceName, 
            string touchPageName, 
            string encoderPageName, 
            string wheelPageName)
        {
            var application = _evteFen.ProfileManager.GetApplication(_device.Type, applicationName);
            // "!= true" treats a null application the same as a disabled one.
            if (application?.IsEnabled != true)
            {
                return null;
            }

            // An unknown profile name falls back to the application's default profile.
            var actualProfile = application.GetProfile(profileName) ?? application.GetDefaultProfile();
            if (actualProfile == null)
            {
                return null;
            }

            var profileState = GetProfileState(application, modeName, actualProfile) as ProfileState20;
            profileState.ChangeTouchPage(touchPageName);
            // The touch page is requested before the workspace switch. Encoder and wheel pages are
            // applied only when the workspace switch is accepted.
            if (profileState.ChangeWorkspace(workspaceName, out var _))
            {
                profileState.ChangeEncoderPage(encoderPageName);
                profileState.ChangeWheelPage(wheelPageName);
            }

            return profileState;
        }

        /// <summary>
        /// Starts all processing for the device. The queues and the animator are started before the
        /// device handlers are attached, so events only arrive at queues that have already been
        /// started.
        /// </summary>
        protected override void OnStart()
        {
            if (!IsValid())
            {
                return;
            }

            // A device with no saved value starts with rotation 0.
            _buttonRotation = (BitmapRotation)ZalbevanSettings.Instance.Get(this.DeviceInfo.SerialNumberString, 0, ZalbevanSettingsStrings.ButtonRotationIndex);

            _buttonAnimator.Start();
            _buttonEventQueue.Start();
            _encoderEventQueue.Start();
            _touchEventQueue.Start();

            _device.ButtonEvent += this.OnButtonEvent;
            _device.EncoderEvent += this.OnEncoderEvent;
            _device.TouchEvent += this.OnTouchEvent;

            // The image cache is started last, after input handling is live.
            ImageCache.Start();
        }

        /// <summary>
        /// Undoes OnStart in roughly reverse order. The cache is stopped and the handlers are
        /// detached before the queues stop, so no new events are enqueued while they shut down.
        /// </summary>
        protected override void OnStop()
        {
            if (!IsValid())
            {
                return;
            }

            ImageCache.Stop();
            _device.ButtonEvent -= this.OnButtonEvent;
            _device.EncoderEvent -= this.OnEncoderEvent;
            _device.TouchEvent -= this.OnTouchEvent;
            _buttonEventQueue.Stop();
            _encoderEventQueue.Stop();
            _touchEventQueue.Stop();
            // The active wheel tool is stopped before all tools are unhooked and dropped. Dropping
            // the tools with DeleteWheelTools means the next start rebuilds them from the pages.
            this.StopWheelTool();
            this.DeleteWheelTools();
            _buttonAnimator.Stop();
        }

        protected override bool OnDeviceModeChanged(DeviceMode newDeviceMode, DeviceMode oldDeviceMode)
        {
            // The animator is told whenever wizard mode is entered or left. RequestDraw itself
            // also refuses to draw in wizard mode.
            _buttonAnimator.SetWizardMode(newDeviceMode.IsWizardMode());
            return true;
        }

        protected override void OnRedrawDevice()
        {
            // Dynamic pages are rebuilt before the full redraw, so plugin-provided actions are
            // current when they are drawn.
            this.UpdateDynamicPages();
            this.RequestDraw(DrawFlagSet.All, "OnRedrawDevice");
        }

        protected override void OnClearImageCache() => ImageCache.Clear();

        protected override void OnResetDevice() => _device.ClearDevice();

        private bool IsValid()
        {
            if (_device == null)
            {
                Tracer.Error("Invalid device");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Runs when the active profile state is replaced. Cached images from the old state are
        /// dropped, the animator is rebound to the new state, dynamic pages are expanded, and
        /// everything is redrawn.
        /// </summary>
        protected override void OnProfileStateChanged(ProfileState profileState)
        {
            if (!IsValid())
            {
                return;
            }

            ImageCache.Clear();
            _buttonAnimator.SetProfileState(this, _profileState);
            this.UpdateDynamicPages();
            this.RequestDraw(DrawFlagSet.All, nameof(OnProfileStateChanged));
        }

        /// <summary>
        /// -1 is passed through to the device as the default waveform.
        /// </summary>
        private void Vibrate(int waveformIndex = -1) => _device.Vibrate(waveformIndex);
        public int GetImageRotation() => (int)_buttonRotation;
        /// <summary>
        /// Sets the button image rotation and stores it. A negative value steps to the next
        /// rotation, and anything above 3 wraps to 0. Example: at 3, passing -1 gives 4, which
        /// wraps to 0; passing 7 also gives 0. Only the encoder images are redrawn, and nothing
        /// happens if the value is unchanged.
        /// </summary>
        public void SetImageRotation(int imageRotation)
        {
            if (imageRotation < 0)
            {
                imageRotation = (int)_buttonRotation + 1;
            }

            if (imageRotation > 3)
            {
                imageRotation = 0;
            }

            if (imageRotation != (int)_buttonRotation)
            {
                _buttonRotation = (BitmapRotation)imageRotation;
                ZalbevanSettings.Instance.Set(this.DeviceInfo.SerialNumberString, (int)_buttonRotation, ZalbevanSettingsStrings.ButtonRotationIndex);
                this.RequestDraw(DrawFlagSet.Encoders, $"RequestDrawEncoders");
            }
        }

        private void OnDynamicFolderExecuteGenericActionRequest(object sender, ExecuteGenericActionRequestEventArgs e) =>
            this.SendAction(new ActionString(CommonStrings.GenericPluginName, e.ActionName, e.ActionParameter), e.Diff);

        /// <summary>
        /// True while a caller drives the LEDs directly through SetOwnerDrawLedColors.
        /// ResetOwnerDrawLedColors sets it back to false.
        /// </summary>
        public bool OwnerDrawLeds
        {
            get => _ownerDrawLeds;
            private set => _ownerDrawLeds = value;
        }

        /// <summary>
        /// Sends one color per control code, starting at Reserved1 and counting upward. Example:
        /// three colors go to Reserved1 and the two codes after it. All colors are sent in one
        /// batch at the end.
        /// </summary>
        public void SetOwnerDrawLedColors(uint[] colors)
        {
            OwnerDrawLeds = true;

            var rgbSender = _device.CreateRgbSender();
            var controlCode = Zalbevan2DeviceControlCode.Reserved1;
            for (int i = 0; i < colors.Length; ++i)
            {
                var color = colors[i];
                rgbSender.AddOne(controlCode, color);
                controlCode = (Zalbevan2DeviceControlCode)((int)controlCode + 1);
            }

            rgbSender.SendAll(true);
        }

        /// <summary>
        /// Hands the LEDs back to normal drawing by redrawing the buttons from the profile.
        /// </summary>
        public void ResetOwnerDrawLedColors()
        {
            OwnerDrawLeds = false;

            this.RequestDraw(DrawFlagSet.Buttons, "RequestDrawButtons");
        }

        protected override void OnShowOverlay(string primaryText, BitmapImage primaryIcon, string secondaryText, ZalbevanOverlaySecondaryIcon secondaryIcon, string actionName, ProfileState profileState) =>
            _evteFen.Overlay.Show(primaryText, primaryIcon, secondaryText, secondaryIcon, actionName, profileState);

        /// <summary>
        /// Redraws one action's image. The size picks the target: Width60 means a touch button and
        /// any other size means an encoder button. Like RequestDraw, it does nothing without a
        /// profile or in wizard mode.
        /// </summary>
        private void RequestButtonDraw(PluginImageSize imageSize, string actionName, bool down, string fromMethod)
        {
            if (this.ApplicationProfile is null ||
                _profileState is null ||
                this.DeviceMode.IsWizardMode())
            {
                Tracer.Verbose($"{nameof(RequestButtonDraw)} _profileState is null {imageSize}");
                return;
            }

            if (imageSize == PluginImageSize.Width60)
            {
                _buttonAnimator.RequestTouchButtonDraw(_buttonRotation, actionName, down);
            }
            else
            {
                _buttonAnimator.RequestEncoderButtonDraw(_buttonRotation, actionName, down);
            }
        }

        /// <summary>
        /// The single entry point for flag-based redraws. It returns early without an application
        /// profile or ProfileState20, or in wizard mode. Otherwise it may replace the encoder and
        /// button drawing with the adjustment page, hands the remaining flags to the animator, and
        /// switches the wheel tool when the Wheel flag is set.
        /// </summary>
        private void RequestDraw(DrawFlagSet flags, string fromMethod)
        {
            if (this.ApplicationProfile == null ||
                _profileState == null ||
                this.DeviceMode.IsWizardMode())
            {
                Tracer.Verbose($"{nameof(RequestDraw)} _profileState is null");
                return;
            }

            // When the adjustment page is drawn, Encoders and Buttons are removed from the flags.
            // Example: a plain Encoders request on a Zalbevan50 profile draws the adjustment page,
            // leaves None, and skips the animator call.
            if (this.ShouldDrawTouchButtonAdjustmentPage(flags) && this.DrawTouchButtonAdjustmentPage())
            {
                flags &= ~(DrawFlagSet.Encoders | DrawFlagSet.Buttons);
            }

            if (flags != DrawFlagSet.None)
            {
                // The animator is given the current state before each draw, so it never draws from
                // a stale state after pages change.
                _buttonAnimator.UpdateProfileState(this, _profileState);
                _buttonAnimator.RequestDraw(_buttonRotation, this.IsFunctionPressed(), _alt, this.IsTopProfileState(), flags, fromMethod);
            }

            // ChangeWheelTool returns at once when the page already matches. This also ends the
            // nested call made from ChangeWheelTool's own Wheel redraw.
            if (DrawFlagSet.Wheel == (flags & DrawFlagSet.Wheel))
            {
                this.ChangeWheelTool();
            }
        }

        /// <summary>
        /// Returns true only for Encoders requests on a Zalbevan50 profile. It then draws the
        /// adjustment page either when AlwaysShowLiveSEncoderPage is on or when Buttons is not also
        /// requested. Example: All, which includes Buttons, uses the page only when the setting is
        /// on.
        /// </summary>
        private bool ShouldDrawTouchButtonAdjustmentPage(DrawFlagSet flags)
        {
            if (!flags.HasFlag(DrawFlagSet.Encoders) || !this.ApplicationProfile.IsZalbevan50Device())
            {
                return false;
            }

            return this.AlwaysShowLiveSEncoderPage || !flags.HasFlag(DrawFlagSet.Buttons);
        }

        /// <summary>
        /// A screenshot is a full redraw with the Screenshot flag added for the animator.
        /// </summary>
        public void RequestScreenshot() => this.RequestDraw(DrawFlagSet.All | DrawFlagSet.Screenshot, "OnScreenshot");

        /// <summary>
        /// Maps a layout edit to the redraw it needs. Workspace, page and LED edits first rebuild
        /// dynamic pages. Flags are added only when the profile state reports that the edited
        /// element is in use.
        /// </summary>
        protected override void OnApplicationProfileLayoutModified(object elementType, string elementName)
        {
            if (elementType == null || string.IsNullOrEmpty(elementName))
            {
                return;
            }

            var flags = DrawFlagSet.None;
            // The first four types are matched exactly. The encoder and touch-adjustment types are
            // tested with HasFlag, so a combined type matches on any of its bits.
            var itemType = (ProfileLayout20ItemType)elementType;

            if (itemType == ProfileLayout20ItemType.Workspace)
            {
                this.UpdateDynamicPages();
                if (_profileState.UpdateWorkspace(elementName))
                {
                    flags |= DrawFlagSet.All;
                }
            }
            else if (itemType == ProfileLayout20ItemType.TouchPage)
            {
                this.UpdateDynamicPages();
                if (_profileState.UpdateTouchPage(elementName))
                {
                    flags |= DrawFlagSet.Buttons;
                }
            }
            else if (itemType == ProfileLayout20ItemType.EncoderPage)
            {
                this.UpdateDynamicPages();
                if (_profileState.UpdateEncoderPage(elementName))
                {
                    flags |= DrawFlagSet.Encoders;
                    this.DrawTouchButtonAdjustmentPage();
                }
            }
            else if (itemType == ProfileLayout20ItemType.WheelPage)
            {
                this.UpdateDynamicPages();
                if (_profileState.UpdateWheelPage(elementName))
                {
                    flags |= DrawFlagSet.Wheel;
                }
            }
            else if (itemType.HasFlag(ProfileLayout20ItemType.EncoderRotatePressTouch) || itemType.HasFlag(ProfileLayout20ItemType.EncoderPressTouch))
            {
                // LEDs are refreshed because encoder edits can change them.
                _profileState.UpdateLeds();
                flags |= DrawFlagSet.Encoders;
            }
            else if (itemType.HasFlag(ProfileLayout20ItemType.TouchAdjustment))
            {
                // Touch-adjustment edits take the image-changed path, with the element name used
                // as the action name. The flags stay None, so the final RequestDraw only runs its
                // checks.
                this.OnPluginActionImageChanged(elementName, false);
            }
            else if (itemType == ProfileLayout20ItemType.Led)
            {
                _profileState.UpdateLeds();
                this.UpdateDynamicPages();
                flags |= DrawFlagSet.All;
            }

            this.RequestDraw(flags, "OnApplicationProfileLayoutModified");
        }

        /// <summary>
        /// Redraws everything showing this action. Over a Bluetooth connection, or without a
        /// ProfileState20, nothing is redrawn.
        /// </summary>
        protected override void OnPluginActionImageChanged(string actionName, bool affectsAllParameters)
        {
            if (_device.IsBluetoothConnection || _profileState == null)
            {
                return;
            }

            // Redraws the action itself, then every profile action that uses it as a template,
            // because those show an image derived from it.
            void RedrawImage(string actionName, bool affectsAllParameters)
            {
                this.RequestRedraw(actionName, affectsAllParameters);
                if (this.ApplicationProfile != null)
                {
                    var profileActions = this.ApplicationProfile.GetProfileActionsForTemplate(actionName);
                    foreach (var profileAction in profileActions)
                    {
                        this.RequestRedraw(profileAction.Name, false);
                    }
                }
            }

            var action = new ActionString(actionName);
            RedrawImage(actionName, affectsAllParameters);

            // An action that is not already in adjustment-as-command form is also redrawn under
            // that form. This covers controls bound to the command variant.
            if (!ServiceStrings.IsAdjustmentAsCommand(action))
            {
                actionName = ServiceHelpers.CreateAdjustmentAsCommandActionName(actionName);
                RedrawImage(actionName, affectsAllParameters: false);
            }
        }

        /// <summary>
        /// Evicts the cached image, then redraws each place the action appears: touch buttons at
        /// Width60, encoders at Width90, round or square pages as a full Buttons redraw, and a
        /// generic wheel tool that lists the action.
        /// </summary>
        private void RequestRedraw(string actionName, bool affectsAllParameters)
        {
            ImageCache.RemoveImage(actionName, affectsAllParameters);
            // An adjustment-as-command state gets its own notice, so it can refresh its generated
            // content.
            if (_profileState is ProfileState20AdjustmentAsCommand adjustmentAsCommand)
            {
                adjustmentAsCommand.OnPluginActionImageChanged(actionName);
            }

            if (_profileState.GetTouchPage()?.HasAction(DeviceControlActionType.Touch, actionName, affectsAllParameters) == true)
            {
                this.RequestButtonDraw(PluginImageSize.Width60, actionName, affectsAllParameters, $"RequestButtonDraw {actionName} {affectsAllParameters}");
            }

            // When DrawEncoderTouchButton has already drawn the encoder's touch button, the
            // Width90 encoder redraw is skipped.
            if (_profileState.GetEncoderPage()?.HasAction(actionName, affectsAllParameters) == true && !this.DrawEncoderTouchButton(actionName))
            {
                this.RequestButtonDraw(PluginImageSize.Width90, actionName, affectsAllParameters, $"RequestButtonDraw {actionName} {affectsAllParameters}");
            }

            if (_profileState.GetRoundPage()?.HasAction(actionName, affectsAllParameters) == true ||
                _profileState.GetSquarePage()?.HasAction(actionName, affectsAllParameters) == true)
            {
                this.RequestDraw(DrawFlagSet.Buttons, $"RequestButtonDraw {actionName} {affectsAllParameters}");
            }

            // WheelToolAnalogClock is excluded even when it derives from WheelToolGeneric and
            // lists the action.
            if (WheelTool is WheelToolGeneric genericWheelTool && genericWheelTool.HasAction(actionName) && WheelTool is not WheelToolAnalogClock)
            {
                this.RequestDraw(DrawFlagSet.Wheel, $"RequestButtonDraw {actionName} {affectsAllParameters}");
            }
        }

        /// <summary>
        /// On a value change, only encoder images are redrawn, and the same encoder touch-button
        /// shortcut applies.
        /// </summary>
        protected override void OnPluginAdjustmentValueChanged(string actionName)
        {
            ImageCache.RemoveImage(actionName);
            if (_profileState?.GetEncoderPage()?.HasAction(actionName, false) == true && !this.DrawEncoderTouchButton(actionName))
            {
                this.RequestButtonDraw(PluginImageSize.Width90, actionName, false, $"{actionName} IsAction()");
            }
        }

        /// <summary>
        /// Redraws only when the changed dynamic page appears in the current workspace. The touch
        /// pages and encoder pages are scanned separately, and each scan stops at the first match.
        /// </summary>
        protected override void OnPluginDynamicPageActionsChanged(string dynamicPagePluginName, string dynamicPageName)
        {
            if (_profileState == null)
            {
                return;
            }

            var redrawFlags = DrawFlagSet.None;

            foreach (var touchPageName in _profileState.GetWorkspace().TouchPageNames)
            {
                if (_profileState.GetTouchPage(touchPageName).IsDynamicPage(dynamicPagePluginName, dynamicPageName))
                {
                    redrawFlags |= DrawFlagSet.Buttons;
                    break;
                }
            }

            foreach (var encoderPageName in _profileState.GetWorkspace().EncoderPageNames)
            {
                if (_profileState.GetEncoderPage(encoderPageName).IsDynamicPage(dynamicPagePluginName, dynamicPageName))
                {
                    redrawFlags |= DrawFlagSet.Encoders;
                    break;
                }
            }

            // Dynamic pages are rebuilt first, so the redraw shows the plugin's new action list.
            if (redrawFlags != DrawFlagSet.None)
            {
                this.UpdateDynamicPages();
                this.RequestDraw(redrawFlags, $"{dynamicPagePluginName} {dynamicPageName}");
            }
        }

        /// <summary>
        /// Applies only when the current state is the named dynamic folder. The control types say
        /// whether the touch pages, the encoder pages or both are refilled.
        /// </summary>
        protected override void OnPluginDynamicFolderActionNamesChanged(string pluginName, string dynamicFolderName, DeviceControlType deviceControlTypes)
        {
            var redrawFlags = DrawFlagSet.None;

            if (_profileState is ProfileState20DynamicFolder dynamicFolder
                && dynamicFolder.DynamicFolder.Name.EqualsNoCase(dynamicFolderName))
            {
                if (deviceControlTypes.HasFlag(DeviceControlType.Button))
                {
                    dynamicFolder.UpdateTouchPages();
                    redrawFlags |= DrawFlagSet.Buttons;
                }

                if (deviceControlTypes.HasFlag(DeviceControlType.Encoder))
                {
                    dynamicFolder.UpdateEncoderPages();
                    redrawFlags |= DrawFlagSet.Encoders;
                }
            }

            if (redrawFlags != DrawFlagSet.None)
            {
                this.RequestDraw(redrawFlags, $"OnPluginDynamicFolderActionChanged {pluginName} {dynamicFolderName} ");
            }
        }

        protected override void OnPluginLoaded(string pluginName) => this.RedrawPluginImages(pluginName);
        protected override void OnPluginUnloaded(string pluginName) => this.RedrawPluginImages(pluginName);
        protected override void OnPluginStatusChanged(PluginStatusMessage pluginStatusMessage) => this.RedrawPluginImages(pluginStatusMessage.PluginName);
        /// <summary>
        /// Shared by plugin load, unload and status changes. It drops that plugin's cached images,
        /// then redraws each touch button and encoder on the current pages whose action belongs to
        /// the plugin.
        /// </summary>
        private void RedrawPluginImages(string pluginName)
        {
            if (_profileState == null)
            {
                return;
            }

            ImageCache.RemoveImagesForPlugin(pluginName);

            var touchPage = _profileState.GetTouchPage();
            // Touch buttons are redrawn by index, so every button of the plugin is refreshed even
            // when two of them share an action.
            for (var index = 0; index < touchPage.Controls.Length; ++index)
            {
                if (ServiceStrings.HasPluginName(new ActionString(touchPage.Controls[index].PressAction), pluginName))
                {
                    _buttonAnimator.RequestTouchButtonDraw(_buttonRotation, index, false);
                }
            }

            var encoderPage = _profileState.GetEncoderPage();
            var encoderIndex = 0;
            while (encoderIndex < encoderPage.Controls.Length)
            {
                var control = encoderPage.Controls[encoderIndex];
                // An encoder is matched by its rotate action, or by its press action when it has
                // no rotate action. The same name is then used for the redraw.
                var actionName = control.RotateAction ?? control.PressAction;
                if (ServiceStrings.HasPluginName(new ActionString(actionName), pluginName))
                {
                    _buttonAnimator.RequestEncoderButtonDraw(_buttonRotation, actionName, false);
                }

                encoderIndex++;
            }
        }

        /// <summary>
        /// Any change to a plugin's actions triggers a full redraw, whichever parts were modified.
        /// </summary>
        protected override void OnPluginActionsChanged(string pluginName, bool commandsModified, bool adjustmentsModified) =>
            this.RequestDraw(DrawFlagSet.All, "OnPluginActionsChanged");

        /// <summary>
        /// The cache is cleared because cached images contain localized text. Only the encoders are
        /// redrawn here.
        /// </summary>
        protected override void OnPluginLanguageChanged()
        {
            ImageCache.Clear();
            this.RequestDraw(DrawFlagSet.Encoders, "OnPluginLanguageChanged");
        }

        protected override void OnApplicationLockChanged() => this.RequestDraw(DrawFlagSet.Buttons, "OnApplicationLockChanged");

        /// <summary>
        /// Each action whose contextual wheel adjustment changed gets the full image-changed
        /// handling.
        /// </summary>
        protected override void OnContextualWheelAdjustmentChanged(List<string> actionNames)
        {
            foreach (var actionName in actionNames)
            {
                this.OnPluginActionImageChanged(actionName, false);
            }
        }

        public int GetLedBrightness() => _buttonAnimator.GetLedBrightness();

        /// <summary>
        /// The animator is called and the buttons are redrawn only when the value actually differs.
        /// </summary>
        public void SetLedBrightness(int percents)
        {
            if (percents != this.GetLedBrightness())
            {
                _buttonAnimator.SetLedBrightness(percents);
                this.RequestDraw(DrawFlagSet.Buttons, "SetLedBrightness");
            }
        }

        /// <summary>
        /// Rebuilds the current layout with dynamic pages expanded. A fresh ProfileState20 is
        /// built, plugin action names are poured into the empty controls of each dynamic touch page
        /// and encoder page, and extra numbered pages are added when a page overflows. The previous
        /// workspace and pages are then restored, the result is copied into the live state, and the
        /// wheel tools are refreshed.
        /// </summary>
        private void UpdateDynamicPages()
        {
            // The current workspace name and copies of the current pages are captured before
            // anything changes. They are used at the end to land on the same pages in the rebuilt
            // layout.
            var currentMode = _profileState.WorkspaceName;
            var currentTouchPage = _profileState.GetTouchPage().CreateDeepCopy();
            var currentEncoderPage = _profileState.GetEncoderPage().CreateDeepCopy();
            var currentWheelPage = _profileState.GetWheelPage().CreateDeepCopy();
            ProfileState20 newState = null;
            // Construction reads the live state while holding its monitor. The final CopyFrom
            // holds the same monitor, so other code that locks this object sees either the old
            // content or the new content.
            lock (_profileState)
            {
                newState = new ProfileState20(_evteFen, _profileState.Application, _profileState.ModeName, _profileState.Profile, _profileState.LayoutMode);
            }

            // Stop timer before conversion layout
            this.WheelTool?.Stop();

            var layoutMode = newState.GetLayoutMode();
            // Falls back to the home workspace when the saved workspace name is missing from the
            // new layout.
            var workspace = layoutMode.GetWorkspace(currentMode) ?? layoutMode.GetHomeWorkspace();

            var startIndex = 0;
            while (startIndex < workspace.TouchPageNames.Count)
            {
                // Searches the workspace's page list for the next page that carries both a dynamic
                // page name and a plugin name, starting after the pages handled so far.
                var pageIndex = workspace.TouchPageNames.FindIndex(startIndex, name => IsOrphanedDynamicPage(layoutMode.GetTouchPage(name)));
                if (pageIndex < 0)
                {
                    break;
                }

                // startIndex moves past the found page. Each generated page is inserted there and
                // moves startIndex on, so the next search starts after the generated pages, which
                // also carry dynamic names.
                startIndex = pageIndex + 1;

                var pageName = workspace.TouchPageNames[pageIndex];
                var page = layoutMode.GetTouchPage(pageName);
                if (_evteFen.PluginManager.TryGetDynamicButtonPage(page.DynamicPagePluginName, page.DynamicPageName, out var dynamicPage))
                {
                    // Keeps the index of the last control bound to the function button action, or
                    // -1 if there is none. Each generated page is built with the same index.
                    var functionButtonIndex = -1;
                    for (int i = 0; i < page.Controls.Length; i++)
                    {
                        var control = page.Controls[i];
                        if (!string.IsNullOrEmpty(control.PressAction) &&
                            new ActionString(control.PressAction).ActionName.EqualsNoCase(CommonStrings.FunctionButtonActionName))
                        {
                            functionButtonIndex = i;
                        }
                    }

                    var actionNames = dynamicPage.GetActionNames(DeviceControlActionType.Touch);
                    var profileButtonPage = page;
                    var pageNumber = 0;
                    var index = 0;
                    foreach (var actionName in actionNames)
                    {
                        // Takes the first empty control from the current position. When the page
                        // is full, a new page is created, numbered and inserted directly after the
                        // previous one. Example: a 15-control page with 5 controls used and 12
                        // actions fills its 10 empty controls, and the last 2 actions go to the
                        // empty controls of new page 1.
                        while (true)
                        {
                            if (index >= profileButtonPage.Controls.Length)
                            {
                                profileButtonPage = new ProfileLayoutButtonPage(page.Controls.Length, page.DisplayName, page.DynamicPageName, page.DynamicPagePluginName, functionButtonIndex);
                                pageNumber++;
                                profileButtonPage.DynamicPageNumber = pageNumber;
                                layoutMode.TouchPages.Add(profileButtonPage);
                                workspace.TouchPageNames.InsertOrAdd(startIndex, profileButtonPage.Name);
                                index = 0;
                                startIndex++;
                            }

                            // Controls that already have a press action keep it, and the action
                            // waits for the next empty control.
                            if (profileButtonPage.Controls[index].PressAction.IsNullOrEmpty())
                            {
                                profileButtonPage.Controls[index].PressAction = actionName;
                                break;
                            }

                            index++;
                        }
                    }
                }
            }

            startIndex = 0;
            while (startIndex < workspace.EncoderPageNames.Count)
            {
                var pageIndex = workspace.EncoderPageNames.FindIndex(startIndex, name => IsOrphanedDynamicPage(layoutMode.GetEncoderPage(name)));
                if (pageIndex < 0)
                {
                    break;
                }

                startIndex = pageIndex + 1;

                var pageName = workspace.EncoderPageNames[pageIndex];
                var page = layoutMode.GetEncoderPage(pageName);
                if (_evteFen.PluginManager.TryGetDynamicEncoderPage(page.DynamicPagePluginName, page.DynamicPageName, out var dynamicPage))
                {
                    // Rotate and press names are paired by position. The Nth rotate action and the
                    // Nth press action go into the same encoder control.
                    var rotateActionNames = dynamicPage.GetActionNames(DeviceControlActionType.EncoderAdjustment).ToArray();
                    var pressActionNames = dynamicPage.GetActionNames(DeviceControlActionType.Touch).ToArray();
                    // When the two lists differ in length, the page is left unexpanded. startIndex
                    // is already past it, so the scan continues with the next page.
                    if (rotateActionNames.Length != pressActionNames.Length)
                    {
                        Tracer.Warning($"DynamicEncoderPage '{dynamicPage}' has a different number of rotate actions ({rotateActionNames.Length}) and press actions ({pressActionNames.Length}).");
                        continue;
                    }

                    var profileEncoderPage = page;
                    var pageNumber = 0;
                    var index = 0;
                    var actionIndex = 0;
                    while (actionIndex < rotateActionNames.Length)
                    {
                        while (true)
                        {
                            if (index >= profileEncoderPage.Controls.Length)
                            {
                                profileEncoderPage = new ProfileLayoutEncoderPage(page.Controls.Length, page.DisplayName, page.DynamicPageName, page.DynamicPagePluginName);
                                pageNumber++;
                                profileEncoderPage.DynamicPageNumber = pageNumber;
                                layoutMode.EncoderPages.Add(profileEncoderPage);
                                workspace.EncoderPageNames.InsertOrAdd(startIndex, profileEncoderPage.Name);
                                index = 0;
                                startIndex++;
                            }

                            // An encoder control counts as free only when it has neither a rotate
                            // action nor a press action.
                            if (profileEncoderPage.Controls[index].RotateAction.IsNullOrEmpty() && profileEncoderPage.Controls[index].PressAction.IsNullOrEmpty())
                            {
                                profileEncoderPage.Controls[index].RotateAction = rotateActionNames[actionIndex];
                                profileEncoderPage.Controls[index].PressAction = pressActionNames[actionIndex];
                                break;
                            }

                            index++;
                        }

                        actionIndex++;
                    }
                }
            }

            // Restores the saved workspace on the new state, then the saved pages by name.
            newState.SetWorkspace(currentMode);
            newState.ChangeTouchPage(currentTouchPage.Name);
            // A dynamic touch page that cannot be found by name is matched by its plugin, page
            // name and number instead. That way the user stays on the same part of an expanded
            // page.
            if (!newState.TouchPageName.EqualsNoCase(currentTouchPage.Name) && IsOrphanedDynamicPage(currentTouchPage))
            {
                foreach (var newTouchPage in layoutMode.TouchPages)
                {
                    if (IsSameDynamicPage(currentTouchPage, newTouchPage))
                    {
                        newState.ChangeTouchPage(newTouchPage.Name);
                        break;
                    }
                }
            }

            newState.ChangeEncoderPage(currentEncoderPage.Name);
            if (!newState.EncoderPageName.EqualsNoCase(currentEncoderPage.Name) && IsOrphanedDynamicPage(currentEncoderPage))
            {
                foreach (var newDynamicEncoderPage in layoutMode.EncoderPages)
                {
                    if (IsSameDynamicPage(currentEncoderPage, newDynamicEncoderPage))
                    {
                        newState.ChangeEncoderPage(newDynamicEncoderPage.Name);
                        break;
                    }
                }
            }

            // Wheel pages are not expanded, so they are restored by name only.
            newState.ChangeWheelPage(currentWheelPage.Name);

            lock (_profileState)
            {
                _profileState.CopyFrom(newState);
            }

            // Tools are synced with the new wheel pages before the current tool restarts. It was
            // stopped earlier so that it did not run during the rebuild.
            this.UpdateWheelTools();
            this.WheelTool?.Start();
        }

        /// <summary>
        /// True for any page that has both a dynamic page name and a dynamic plugin name. A null
        /// page gives false.
        /// </summary>
        internal static bool IsOrphanedDynamicPage<T>(ProfileLayoutPage<T> page) where T : ProfileLayoutControl =>
            page != null && !string.IsNullOrEmpty(page.DynamicPageName) && !string.IsNullOrEmpty(page.DynamicPagePluginName);

        /// <summary>
        /// Two pages match when their dynamic page names and plugin names are equal ignoring case
        /// and their page numbers are equal.
        /// </summary>
        internal static bool IsSameDynamicPage<T>(ProfileLayoutPage<T> page, ProfileLayoutPage<T> otherPage) where T : ProfileLayoutControl =>
            page != null &&
            otherPage != null &&
            page.DynamicPageName.EqualsNoCase(otherPage.DynamicPageName) &&
            page.DynamicPagePluginName.EqualsNoCase(otherPage.DynamicPagePluginName) &&
            page.DynamicPageNumber == otherPage.DynamicPageNumber;

        /// <summary>
        /// Shift and function work the same way when choosing alternate actions.
        /// </summary>
        private bool IsFunctionPressed() => _shiftPressed || _functionPressed;

        private void OnButtonEvent(object sender, DeviceButtonEventArgs e) => _buttonEventQueue.Enqueue(e);

        /// <summary>
        /// Handles one queued button event. The screen saver is reset on any press, even when the
        /// event is later ignored. In order, the method then checks for sync mode, the device's
        /// system buttons, the mapped action, the pressed-image draw, the long-press overlay,
        /// generic actions, telemetry, plugin handling, and finally SendAction on an unhandled
        /// press.
        /// </summary>
        private void ProcessButtonEvent(DeviceButtonEventArgs e)
        {
            var isPress = e.IsPress();
            if (isPress)
            {
                // If screen saver is on, at least reset the timeout
                this.ResetScreenSaver();
            }

            if (_profileState is null)
            {
                return;
            }

            if (this.DeviceMode.IsWizardMode())
            {
                return;
            }

            // Sync mode takes its own path, which turns navigation into requests.
            if (this.DeviceMode.IsSyncMode())
            {
                this.ProcessButtonEventInSyncMode(e);
                return;
            }

            var controlId = (Zalbevan2DeviceControlCode)e.ControlId;
            // System buttons, such as go-back, the modifiers and the alternate key mode, are
            // consumed here and never reach the mapped actions.
            if (this.ProcessSystemButtons(controlId, e.EventType))
            {
                return;
            }

            if (isPress)
            {
                // On IsLiveSDeviceDrawing devices, pressing Encoder1 or Encoder2 also draws that
                // encoder's touch button as pressed.
                this.DrawEncoderTouchButton(controlId, true);
            }

            // Check if a button mapping exists
            if (!this.GetButtonAction(controlId, out var actionName, out var actionString))
            {
                return;
            }

            if (e.DidButtonStateChange())
            {
                // Zalbevan60 control codes are converted to a 0-based index by subtracting
                // Button1. Other devices use the control code itself as the touch button index.
                int buttonIndex = this.DeviceInfo.Type.IsZalbevan60() ? controlId - Zalbevan2DeviceControlCode.Button1 : (int)controlId;
                _buttonAnimator.RequestTouchButtonDraw(_buttonRotation, buttonIndex, isPress);
            }

            if (e.IsLongPress())
            {
                if (controlId.IsEncoder())
                {
                    // For an encoder, the long-press overlay shows the rotate action instead of
                    // the press action.
                    actionName = _profileState.GetEncoderPage()?
                        .GetRotateAction(controlId.GetEncoderIndex(), this.IsFunctionPressed());
                }

                this.ShowActionInfoOverlay(actionName, null);
            }

            // Check if a generic button action:
            if (this.TryExecuteGenericAction(e.IsPress(), e.IsLongPress(), e.IsRepeatPress(), e.IsRelease(), ref actionString))
            {
                return;
            }

            // Report a button press (the device reports no click)
            if (e.EventType == DeviceButtonEventType.Press)
            {
                // Telemetry counts only Press events, not repeats, long presses or releases.
                ServiceTelemetrySender.RegisterButtonClick(this.DeviceInfo, actionString, e.ControlId, this.ApplicationProfile.ApplicationName, this.ApplicationProfile.Name, -1);
            }

            // Check if an action:
            var deviceButtonEvent = new DeviceButtonEvent2(
                e.TimeStamp,
                e.DeviceType,
                e.DeviceId,
                e.ControlId,
                GetModifierIds(),
                e.EventType,
                e.PressDuration);
            // The modifier bits go into the event given to plugins, so a plugin can react to
            // shift, function and the alternate mode.
            if (this.TryProcessButtonEvent(actionString, deviceButtonEvent))
            {
                return;
            }

            // Only a press triggers the fallback SendAction. Releases and repeats that no plugin
            // handles are dropped.
            if (e.IsPress())
            {
                // Not handled
                this.SendAction(actionString);
            }
        }

        /// <summary>
        /// Looks up the press action for the control on the page matching its kind: encoder, round,
        /// square or pad. The function modifier picks the alternate action. It returns false for
        /// unsupported controls and for empty or NoAction bindings, and then actionString is null.
        /// </summary>
        private bool GetButtonAction(Zalbevan2DeviceControlCode controlId, out string actionName, out ActionString actionString)
        {
            if (controlId.IsEncoder())
            {
                actionName = _profileState.GetEncoderPage()?.GetPressAction(controlId.GetEncoderIndex(), this.IsFunctionPressed());
            }
            else if (controlId.IsRoundButton())
            {
                actionName = _profileState.GetRoundPage()?.GetPressAction(controlId.GetRoundButtonIndex(), this.IsFunctionPressed());
            }
            else if (controlId.IsSquareButton())
            {
                actionName = _profileState.GetSquarePage()?.GetPressAction(controlId.GetSquareButtonIndex(), this.IsFunctionPressed());
            }
            else if (controlId.IsPadButton())
            {
                actionName = _profileState.GetTouchPage()?.GetPressAction(controlId.GetPadButtonIndex(), this.IsFunctionPressed());
            }
            else
            {
                actionName = null;
                actionString = null;
                Tracer.Warning($"Unsupported button event received for device control code {controlId}.");
                return false;
            }

            // The ActionString is built even when the page lookup gave null. Its IsValid check
            // then rejects it.
            actionString = new ActionString(actionName);

            // ignore empty and NoAction actions
            if (actionString.IsValid && !actionString.IsNoAction())
            {
                return true;
            }

            actionString = null;
            return false;
        }

        /// <summary>
        /// Consumes device-level buttons and returns true when it does. Repeat presses are never
        /// consumed. Non-Zalbevan20 devices only handle Reserved1. Zalbevan20 devices handle the
        /// modifiers, the alternate key mode and the commands relative to ScrollWheelClick.
        /// </summary>
        private bool ProcessSystemButtons(Zalbevan2DeviceControlCode controlId, DeviceButtonEventType eventType)
        {
            if (eventType.IsRepeatPress())
            {
                return false;
            }

            var isPress = eventType.IsPress();
            var isLongPress = eventType.IsLongPress();
            var isRelease = eventType.IsRelease();

            // On non-Zalbevan20 devices, a long press of Reserved1 toggles the default application
            // lock. On devices that are not Zalbevan50, its release also goes back, unless it
            // follows that long press.
            if (!this._device.Type.IsZalbevan20())
            {
                if (controlId != Zalbevan2DeviceControlCode.Reserved1)
                {
                    return false;
                }

                if (isLongPress)
                {
                    if (_evteFen.StateManager.IsDefaultApplicationLocked(_device.Type))
                    {
                        _evteFen.StateManager.UnlockApplication(_device.Type);
                    }
                    else
                    {
                        _evteFen.StateManager.LockDefaultApplication(_device.Type);
                    }

                    // The flag makes the next release only clear it instead of calling GoBack.
                    this._strikingAppActive = true;
                    return true;
                }

                if (this._device.Type.IsZalbevan50())
                {
                    return false;
                }

                if (isRelease)
                {
                    if (this._strikingAppActive)
                    {
                        this._strikingAppActive = false;
                    }
                    else
                    {
                        this.GoBack();
                    }
                    return true;
                }

                return false;
            }

            // A long press of Reserved8 is remembered so that its release can leave the alternate
            // key mode.
            if (isLongPress && controlId == Zalbevan2DeviceControlCode.Reserved8)
            {
                _longPress = true;
                return true;
            }

            // Hold down, no repeats
            if (eventType.DidButtonStateChange())
            {
                // Dpad1 and Dpad2 act as held modifiers. Their flags follow the press and release,
                // and the ribbons are redrawn to show the change.
                switch (controlId)
                {
                    case Zalbevan2DeviceControlCode.Dpad1:
                        _functionPressed = isPress;
                        this.RequestDraw(DrawFlagSet.Ribbons, "RequestDrawRibbons functionPressed");
                        return true;
                    case Zalbevan2DeviceControlCode.Dpad2:
                        _shiftPressed = isPress;
                        this.RequestDraw(DrawFlagSet.Ribbons, "RequestDrawRibbons shiftPressed");
                        return true;
                }
            }

            // Hold down special mode
            if (_alt || _keyModification)
            {
                // In the alternate key mode, reserved buttons become keystrokes. A held function
                // or shift modifier selects F keys offset by the button's distance from Reserved1.
                // Otherwise the first eight offsets each send a fixed key.
                if (controlId >= Zalbevan2DeviceControlCode.Reserved1 && controlId <= Zalbevan2DeviceControlCode.Reserved56)
                {
                    // Send keydown if special key was already pressed
                    if (_functionPressed)
                    {
                        // Example: the code two after Reserved1 with function held sends F1 + 2.
                        // With shift held, the same button gives F13 + 2.
                        this.SendKeyCombination(VirtualKeyCode.F1 + (ushort)(controlId - Zalbevan2DeviceControlCode.Reserved1), isPress);
                        return true;
                    }

                    if (_shiftPressed)
                    {
                        this.SendKeyCombination(VirtualKeyCode.F13 + (ushort)(controlId - Zalbevan2DeviceControlCode.Reserved1), isPress);
                        return true;
                    }

                    switch (controlId - Zalbevan2DeviceControlCode.Reserved1)
                    {
                        case 0:
                            this.SendKeyCombination(VirtualKeyCode.Space, isPress);
                            break;
                        case 1:
                            // Tab, the arrows and Home go through SendKey, which sends separate
                            // key down and key up. The other keys are single shortcuts sent only
                            // on press.
                            this.SendKey(VirtualKeyCode.Tab, isPress, isRelease);
                            break;
                        case 2:
                            this.SendKey(VirtualKeyCode.LeftArrow, isPress, isRelease);
                            break;
                        case 3:
                            this.SendKey(VirtualKeyCode.RightArrow, isPress, isRelease);
                            break;
                        case 4:
                            this.SendKey(VirtualKeyCode.Home, isPress, isRelease);
                            break;
                        case 5:
                            this.SendKeyCombination(VirtualKeyCode.Enter, isPress);
                            break;
                        case 6:
                            // Offset 6 sends a key only on Windows.
                            if (Helpers.IsWindows())
                            {
                                this.SendKeyCombination(VirtualKeyCode.Help, isPress);
                            }

                            break;
                        case 7:
                            this.SendKeyCombination(VirtualKeyCode.Control, isPress);
                            break;
                    }

                    // Flipped on each handled event, including offsets with no key. A press
                    // followed by its release therefore returns the flag to its earlier value.
                    _keyModification = !_keyModification;
                    return true;
                }
            }

            // Toggle special mode
            if (!isPress && controlId == Zalbevan2DeviceControlCode.Reserved8)
            {
                // The release of Reserved8 leaves the alternate key mode only if a keystroke
                // changed the flag or a long press was recorded. Otherwise the release goes on to
                // normal mapping.
                if (_alt)
                {
                    if (_keyModification || _longPress)
                    {
                        _alt = !_alt;
                        _longPress = false;
                        this.RequestDraw(DrawFlagSet.Buttons, "RequestDrawButtons special");
                        return true;
                    }
                }

                return false;
            }

            // Commands
            if (!isPress)
            {
                return false;
            }

            // Commands are numbered from ScrollWheelClick. 0 is go-back: with function it locks
            // the default application, with shift it toggles follow-active-application. 2 toggles
            // the alternate mode, or with a modifier opens the action selection folder. 3 is undo,
            // or redo with a modifier.
            switch (controlId - Zalbevan2DeviceControlCode.ScrollWheelClick)
            {
                case 0:
                    if (_functionPressed)
                    {
                        _evteFen.StateManager.LockDefaultApplication(_device.Type);
                    }
                    else if (_shiftPressed)
                    {
                        var follow = _evteFen.StateManager.GetFollowActiveApplicationMode(_device.Type);
                        _evteFen.StateManager.SetFollowActiveApplicationMode(_device.Type, !follow);
                    }
                    else
                    {
                        this.GoBack();
                    }

                    return true;

                case 2:
                    if (this.IsFunctionPressed())
                    {
                        this.ShowFbToolActionSelection();
                    }
                    else
                    {
                        this.SetAltMode(!_alt);
                    }

                    return true;

                case 3:
                    this.SendKeyCombination(this.IsFunctionPressed() ? VirtualKeyCode.Redo : VirtualKeyCode.Undo, isPress);
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Press sends key down and release sends key up. A long press sends nothing.
        /// </summary>
        private void SendKey(VirtualKeyCode virtualKeyCode, bool isPress, bool isRelease)
        {
            if (isPress)
            {
                _nativeMethods.SendKeyboardEvent(true, virtualKeyCode, ModifierKey.None);
                return;
            }

            if (isRelease)
            {
                _nativeMethods.SendKeyboardEvent(false, virtualKeyCode, ModifierKey.None);
            }
        }

        /// <summary>
        /// A whole shortcut is sent on press only.
        /// </summary>
        private void SendKeyCombination(VirtualKeyCode virtualKeyCode, bool isPress)
        {
            if (isPress)
            {
                _nativeMethods.SendKeyboardShortcut(virtualKeyCode, ModifierKey.None);
            }
        }

        /// <summary>
        /// The ribbons are redrawn only when the mode actually changes.
        /// </summary>
        private void SetAltMode(bool alt)
        {
            if (_alt != alt)
            {
                _alt = alt;
                this.RequestDraw(DrawFlagSet.Ribbons, "SetAltMode");
            }
        }

        /// <summary>
        /// Works as a toggle. If that folder is already open it is closed with GoBack and the
        /// alternate mode is cleared. Otherwise the alternate mode is set and the folder is opened
        /// through the generic open-folder action.
        /// </summary>
        private void ShowFbToolActionSelection()
        {
            if (_profileState is ProfileState20Folder folder && folder.CommandFolder.Name.EqualsNoCase("FbToolActionSelection"))
            {
                this.SetAltMode(false);
                this.GoBack();
                return;
            }

            this.SetAltMode(true);
            this.SendAction(new ActionString(CommonStrings.GenericPluginName, "__GenericAction_OpenFolder", "FbToolActionSelection"));
        }

        /// <summary>
        /// Packs the held modifiers into bits: shift 1, function 2, alternate mode 8. Example:
        /// shift and the alternate mode together give 9.
        /// </summary>
        private int GetModifierIds()
        {
            var modifierIds = 0;
            if (_shiftPressed)
            {
                modifierIds |= 1;
            }

            if (_functionPressed)
            {
                modifierIds |= 2;
            }

            if (_alt)
            {
                modifierIds |= 8;
            }

            return modifierIds;
        }

        private void OnEncoderEvent(object sender, DeviceEncoderEventArgs e) => _encoderEventQueue.Enqueue(e);

        /// <summary>
        /// Handles one queued encoder event. The ScrollWheel first tries the contextual wheel
        /// adjustment and otherwise feeds the active wheel tool. Other encoders use the rotate
        /// action for their index on the encoder page. Plugins get the first chance to handle the
        /// event, and then SendAction receives the click count.
        /// </summary>
        private void ProcessEncoderEvent(DeviceEncoderEventArgs e)
        {
            // If screen saver is on, at least reset the timeout
            this.ResetScreenSaver();

            if (_profileState is null)
            {
                return;
            }

            if (this.DeviceMode.IsWizardMode())
            {
                return;
            }

            // Create new DeviceEncoderEvent because plugins require modifiers
            var encoderEvent = new DeviceEncoderEvent(e.TimeStamp, e.DeviceType, e.DeviceId, e.ControlId, this.GetModifierIds(), e.Clicks);

            string actionName;
            // Stays -1 unless the contextual wheel supplies an adjustment index, which is then
            // passed on to SendAction.
            var adjustmentIndex = -1;
            if ((Zalbevan2DeviceControlCode)e.ControlId == Zalbevan2DeviceControlCode.ScrollWheel)
            {
                // Without a contextual adjustment, the wheel tool handles the rotation and the
                // method returns before the encoder touch-button redraw at the end.
                if (!_evteFen.ContextualWheel.TryGetAdjustment(out var contextAdjustment, out adjustmentIndex))
                {
                    // Contextual wheel adjustment is empty
                    this.WheelTool?.ProcessEncoderEvent(encoderEvent);
                    return;
                }

                actionName = contextAdjustment;
            }
            else
            {
                // For other encoders, the ??= below picks the encoder page's rotate action. A
                // contextual adjustment found for the wheel is kept, because ??= leaves a non-null
                // value unchanged.
                actionName = null;
            }

            // Check if a encoder mapping exists
            actionName ??= _profileState.GetEncoderPage()?.GetRotateAction(((Zalbevan2DeviceControlCode)e.ControlId).GetEncoderIndex(), this.IsFunctionPressed());

            if (actionName is not null)
            {
                var actionString = new ActionString(actionName);

                // Check if an action
                if (!this.TryProcessEncoderEvent(actionString, encoderEvent))
                {
                    // Report encoder rotation
                    ServiceTelemetrySender.RegisterEncoderRotation(this.DeviceInfo, actionString, e.ControlId, e.Clicks, this.ApplicationProfile.ApplicationName,
                                                                   this.ApplicationProfile.Name, -1);

                    // Telemetry and SendAction run only when no plugin handled the rotation.
                    this.SendAction(actionString, e.Clicks, adjustmentIndex);
                }
            }

            // Redraws the encoder's touch button in its released state after each handled
            // rotation, on IsLiveSDeviceDrawing devices only.
            this.DrawEncoderTouchButton((Zalbevan2DeviceControlCode)e.ControlId, false);
        }

        private void OnTouchEvent(object sender, DeviceTouchEventArgs args) => _touchEventQueue.Enqueue(args);

        /// <summary>
        /// Handles one queued touch event. Screen coordinates are rotated to match the image
        /// rotation. Screen gestures drive the wheel pages and the wheel tool. Touch grid gestures
        /// change pages, and touch grid taps are tracked per button so that each button gets its
        /// own down and up. Plugins get the first chance, and then actions, vibration or the info
        /// overlay follow.
        /// </summary>
        private void ProcessTouchEvent(DeviceTouchEventArgs e)
        {
            var eventType = e.EventType;
            if (eventType == DeviceTouchEventType.Up)
            {
                // If screen saver is on, at least reset the timeout. Only on up event. Press causes two races from multiple finger screen.
                this.ResetScreenSaver();
            }

            if (_profileState is null)
            {
                return;
            }

            if (this.DeviceMode.IsWizardMode())
            {
                return;
            }

            // This event carries the device's raw coordinates and event type. It is rebuilt below
            // if the event type is rewritten.
            var deviceTouchEvent = new DeviceTouchEvent(e.TimeStamp, e.DeviceType, e.DeviceId, e.ControlId, this.GetModifierIds(), eventType, e.FingerNumber, e.X, e.Y, e.DeltaX, e.DeltaY);

            var controlId = (Zalbevan2DeviceControlCode)e.ControlId;
            var x = e.X;
            var y = e.Y;
            var deltaX = e.DeltaX;
            var deltaY = e.DeltaY;
            if (controlId == Zalbevan2DeviceControlCode.Screen)
            {
                var originalX = x;
                var originalY = y;
                var originalDeltaX = deltaX;
                var originalDeltaY = deltaY;
                // Screen coordinates and deltas are turned back by the image rotation, where W and
                // H are FullLcdSurfaceMiddleSliceWidth and FullLcdSurfaceMiddleSliceHeight.
                // Example for Rotation180: a touch at (10, 20) becomes (W − 10, H − 20) and both
                // deltas are negated. Rotation90 maps (x, y) to (y, W − x), and Rotation270 maps
                // it to (H − y, x).
                switch (_buttonRotation)
                {
                    case BitmapRotation.Rotation90:
                        {
                            x = originalY;
                            y = ZalbevanConfiguration.FullLcdSurfaceMiddleSliceWidth - originalX;
                            deltaX = originalDeltaY;
                            deltaY = -originalDeltaX;
                            break;
                        }
                    case BitmapRotation.Rotation180:
                        {
                            x = ZalbevanConfiguration.FullLcdSurfaceMiddleSliceWidth - originalX;
                            y = ZalbevanConfiguration.FullLcdSurfaceMiddleSliceHeight - originalY;
                            deltaX = -originalDeltaX;
                            deltaY = -originalDeltaY;
                            break;
                        }
                    case BitmapRotation.Rotation270:
                        {
                            x = ZalbevanConfiguration.FullLcdSurfaceMiddleSliceHeight - originalY;
                            y = originalX;
                            deltaX = -originalDeltaY;
                            deltaY = originalDeltaX;
                            break;
                        }
                }
            }

            // Sync mode receives the rotated values, so its page changes use the same directions.
            if (this.DeviceMode.IsSyncMode())
            {
                this.OnTouchEventInSyncMode(controlId, eventType, x, y, deltaX, deltaY, deviceTouchEvent);
                return;
            }

            if (controlId == Zalbevan2DeviceControlCode.Screen)
            {
                if (eventType == DeviceTouchEventType.FlickLeft)
                {
                    if (!this.WheelToolLocked || this.IsFunctionPressed())
                    {
                        // A left flick changes the wheel page by -deltaX unless the tool is locked
                        // and no modifier is held. The wheel tool is switched and the device
                        // vibrates only when the page actually changed.
                        if (_profileState.ChangeWheelPage(-deltaX))
                        {
                            this.ChangeWheelTool();
                            this.Vibrate();
                        }

                        return;
                    }
                }

                // While the tool is locked and a modifier is held, screen events other than
                // FlickUp are dropped instead of going to the tool.
                if (this.WheelToolLocked && this.IsFunctionPressed() && eventType != DeviceTouchEventType.FlickUp)
                {
                    return;
                }

                this.WheelTool?.ProcessTouchEvent(deviceTouchEvent);
                return;
            }

            if (controlId == Zalbevan2DeviceControlCode.TouchGrid)
            {
                // Device TouchDown events are dropped because this method creates its own
                // TouchDown from the first Touch on each button.
                if (eventType == DeviceTouchEventType.TouchDown)
                {
                    return;
                }

                if (eventType == DeviceTouchEventType.FlickLeft)
                {
                    // Any tracked button gets an Up before the page changes, so no plugin is left
                    // with a button held down.
                    ReleaseLastTouchButton();
                    if (_profileState.ChangeTouchPage(-deltaX))
                    {
                        this.RequestDraw(DrawFlagSet.TouchButtons, "ChangeTouchPage");
                        SendStateChangedEvent();
                    }

                    return;
                }

                if (eventType == DeviceTouchEventType.FlickUp)
                {
                    ReleaseLastTouchButton();
                    if (_profileState.ChangeEncoderPage(-deltaY))
                    {
                        // On IsLiveSDeviceDrawing devices the adjustment page replaces the encoder
                        // redraw. A flick that does not change the page still redraws that page.
                        if (!DrawTouchButtonAdjustmentPage())
                        {
                            this.RequestDraw(DrawFlagSet.Encoders, "ChangeEncoderPage");
                        }
                        SendStateChangedEvent();
                        return;
                    }

                    DrawTouchButtonAdjustmentPage();
                    return;
                }

                if (eventType == DeviceTouchEventType.LongPress)
                {
                    // A long press at the point also sends the encoder press action found there,
                    // then continues to the button handling below.
                    var encoderActionName = _profileState.GetEncoderPressActionName(x, y);
                    if (!string.IsNullOrEmpty(encoderActionName))
                    {
                        this.SendAction(encoderActionName);
                        this.Vibrate();
                    }
                }

                // Touches outside any touch button end here.
                if (!_profileState.TryGetTouchButtonIndex(x, y, out var touchButtonIndex))
                {
                    return;
                }

                // Tracks one button per gesture. The first Touch becomes TouchDown. Moving onto
                // another button sends Up to the old button and turns this Touch into TouchDown
                // for the new one. Up ends the tracking. A Touch on the same button stays Touch
                // and is passed on as movement.
                if (eventType == DeviceTouchEventType.Touch || eventType == DeviceTouchEventType.Up)
                {
                    if (this._lastUsedButtonIndex >= 0)
                    {
                        if (eventType == DeviceTouchEventType.Up)
                        {
                            this._lastUsedButtonIndex = -1;
                        }
                        else if (this._lastUsedButtonIndex != touchButtonIndex)
                        {
                            SendTouchEventToLastButton(DeviceTouchEventType.Up);
                            this._lastUsedButtonIndex = touchButtonIndex;
                            if (eventType == DeviceTouchEventType.Touch)
                            {
                                eventType = DeviceTouchEventType.TouchDown;
                            }
                        }
                    }
                    else
                    {
                        this._lastUsedButtonIndex = touchButtonIndex;
                        if (eventType == DeviceTouchEventType.Touch)
                        {
                            eventType = DeviceTouchEventType.TouchDown;
                        }
                    }
                }

                // The event is rebuilt only when its type was rewritten. Coordinates and deltas
                // stay as the device reported them.
                if (eventType != e.EventType)
                {
                    deviceTouchEvent = new DeviceTouchEvent(e.TimeStamp, e.DeviceType, e.DeviceId, e.ControlId, this.GetModifierIds(), eventType, e.FingerNumber, e.X, e.Y, e.DeltaX, e.DeltaY);
                }

                var actionString = GetTouchButtonActionString(touchButtonIndex);

                // Report button click
                if (e.EventType == DeviceTouchEventType.Touch)
                {
                    // Telemetry uses the device's original event type, so only raw Touch events
                    // count as clicks.
                    ServiceTelemetrySender.RegisterButtonClick(this.DeviceInfo, actionString, e.ControlId, this.ApplicationProfile.ApplicationName, this.ApplicationProfile.Name, -1);
                }

                // Generic actions may be rewritten here. The method returns false in each path
                // shown, so processing continues with the possibly rewritten string.
                if (this.TryExecuteGenericAction(eventType.IsPress(), eventType.IsLongPress(), false, eventType.IsTouchUp(), ref actionString))
                {
                    return;
                }

                // A Touch that stays on the tracked button goes only to plugins, with no redraw
                // and no fallback.
                if (eventType == DeviceTouchEventType.Touch)
                {
                    if (this.ShouldIgnoreTouchEvent(touchButtonIndex))
                    {
                        return;
                    }

                    SendButtonTouchToPlugin(actionString);
                    return;
                }

                if (eventType == DeviceTouchEventType.TouchDown)
                {
                    if (this.ShouldIgnoreTouchEvent(touchButtonIndex))
                    {
                        return;
                    }

                    _buttonAnimator.RequestTouchButtonDraw(_buttonRotation, touchButtonIndex, true);
                    // A press nobody handles still vibrates when the button has an action.
                    if (!SendButtonTouchToPlugin(actionString))
                    {
                        if (actionString != null)
                        {
                            this.Vibrate();
                        }
                    }
                    return;
                }

                if (eventType == DeviceTouchEventType.Up)
                {
                    if (this.ShouldIgnoreTouchEvent(touchButtonIndex))
                    {
                        return;
                    }

                    _buttonAnimator.RequestTouchButtonDraw(_buttonRotation, touchButtonIndex, false);
                    SendButtonTouchToPlugin(actionString);
                    return;
                }

                // TouchOnly and LongPress run the button's action through SendAction when no
                // plugin takes them.
                if (eventType == DeviceTouchEventType.TouchOnly || eventType == DeviceTouchEventType.LongPress)
                {
                    if (this.ShouldIgnoreTouchEvent(touchButtonIndex))
                    {
                        return;
                    }

                    if (!SendButtonTouchToPlugin(actionString))
                    {
                        if (actionString != null)
                        {
                            this.SendAction(actionString);
                            return;
                        }
                    }
                }
                else if (eventType == DeviceTouchEventType.FlickRight)
                {
                    // A right flick that no plugin handles shows the info overlay. The press name
                    // comes from the button, or from the encoder at the point when the button has
                    // none, and the rotate name from the encoder at the point.
                    if (this.ShouldIgnoreTouchEvent(touchButtonIndex))
                    {
                        return;
                    }

                    if (!SendButtonTouchToPlugin(actionString))
                    {
                        this.ShowActionInfoOverlay(GetTouchButtonPressAction(touchButtonIndex) ?? _profileState.GetEncoderPressActionName(x, y),
                                                   _profileState.GetEncoderRotateActionName(x, y));
                        return;
                    }
                }
                else
                {
                    if (this.ShouldIgnoreTouchEvent(touchButtonIndex))
                    {
                        return;
                    }

                    SendButtonTouchToPlugin(actionString);
                }
            }

            // Sends Up to the tracked button and stops tracking it, before page changes.
            void ReleaseLastTouchButton()
            {
                if (this._lastUsedButtonIndex >= 0)
                {
                    SendTouchEventToLastButton(DeviceTouchEventType.Up);
                    this._lastUsedButtonIndex = -1;
                }
            }

            void SendTouchEventToLastButton(DeviceTouchEventType touchEventType)
            {
                if (_profileState.TryGetTouchButton(this._lastUsedButtonIndex, out var lastButton) && !string.IsNullOrEmpty(lastButton.PressAction))
                {
                    // The synthetic event is addressed to TouchGrid with no modifiers. It reuses
                    // the current event's finger and coordinates.
                    var lastButtonEvent = new DeviceTouchEvent(e.TimeStamp, e.DeviceType, e.DeviceId, (ushort)Zalbevan2DeviceControlCode.TouchGrid, 0, touchEventType, e.FingerNumber, e.X, e.Y, e.DeltaX, e.DeltaY);
                    this.TryProcessTouchEvent(new ActionString(lastButton.PressAction), lastButtonEvent);
                }
            }

            string GetTouchButtonPressAction(int buttonIndex) =>
                _profileState.TryGetTouchButton(buttonIndex, out var touchButton) ? touchButton.PressAction : null;

            // NoAction bindings give null, which makes SendButtonTouchToPlugin fall back to the
            // encoder at the touch point.
            ActionString GetTouchButtonActionString(int buttonIndex)
            {
                var pressAction = GetTouchButtonPressAction(buttonIndex);
                return ActionString.IsNoAction(pressAction) ? null : new ActionString(pressAction);
            }

            bool SendButtonTouchToPlugin(ActionString touchActionString)
            {
                // When the button has no action, the encoder press action under the touch point is
                // used instead.
                touchActionString ??= _profileState.GetEncoderPressActionString(x, y);
                return touchActionString != null && this.TryProcessTouchEvent(touchActionString, deviceTouchEvent);
            }
        }

        /// <summary>
        /// On Zalbevan50 profiles every button except index 0 is ignored, and nothing is ignored
        /// when AlwaysShowLiveSEncoderPage is on. Other devices ignore button 19 only.
        /// </summary>
        private bool ShouldIgnoreTouchEvent(int buttonIndex)
        {
            return this.ApplicationProfile.IsZalbevan50Device()
                ? this.AlwaysShowLiveSEncoderPage ? false : buttonIndex != 0
                : buttonIndex == 19;
        }

        /// <summary>
        /// Shows an overlay naming the rotate action and the press action, rotate first. The icon
        /// comes from the rotate action when there is one. Example: press "Copy" and rotate
        /// "Volume" give "Volume / Copy" with the rotate icon. NoAction names are left out, and
        /// nothing is shown if both are left out.
        /// </summary>
        private void ShowActionInfoOverlay(string pressActionName, string rotateActionName)
        {
            var result = "";
            var overlayActionName = "";

            string GetActionDisplayName(string actionName)
            {
                // A profile action's own display name comes first, and the generic display name is
                // the fallback.
                return this.TryGetProfileAction(new ActionString(actionName), out var profileAction)
                    ? profileAction.DisplayName
                    : ApplicationProfileImages.GetActionDisplayName(_evteFen, this.ApplicationProfile, actionName, PluginImageSize.Width90);
            }

            if (!ActionString.IsNoAction(pressActionName))
            {
                overlayActionName = pressActionName;
                result = GetActionDisplayName(overlayActionName);
            }

            if (!ActionString.IsNoAction(rotateActionName))
            {
                overlayActionName = rotateActionName;
                if (!string.IsNullOrEmpty(result))
                {
                    result = " / " + result;
                }

                result = GetActionDisplayName(overlayActionName) + result;
            }

            if (!String.IsNullOrEmpty(result))
            {
                var icon = ApplicationProfileImages.GetActionImageAndResize(_evteFen, _profileState, overlayActionName, PluginImageSize.Width60);
                this.ShowOverlay(result, icon, null, ZalbevanOverlaySecondaryIcon.None, null, null);
            }
        }

        /// <summary>
        /// Only generic-plugin actions with some press, long-press, repeat or release state are
        /// considered. On a long press, the adjustment-start and command-start names are replaced
        /// by their plain counterparts, which reach the caller through the ref parameter.
        /// </summary>
        private bool TryExecuteGenericAction(bool isPress, bool isLongPress, bool isRepeatPress, bool isRelease, ref ActionString actionString)
        {
            if (actionString is null || !ServiceStrings.IsGenericPlugin(actionString))
            {
                return false;
            }

            if (!isPress && !isLongPress && !isRepeatPress && !isRelease)
            {
                return false;
            }

            if (isLongPress)
            {
                if (actionString.ActionName.Equals(CommonStrings.AdjustmentStartActionName))
                {
                    actionString = new ActionString(actionString.PluginName, CommonStrings.AdjustmentActionName);
                }
                else if (actionString.ActionName.Equals(CommonStrings.CommandStartActionName))
                {
                    actionString = new ActionString(actionString.PluginName, CommonStrings.CommandActionName);
                }
            }

            return false;
        }

        /// <summary>
        /// True for Zalbevan50 profiles outside wizard mode. This gates every encoder-touch-button
        /// and adjustment-page draw.
        /// </summary>
        private bool IsLiveSDeviceDrawing() =>
            this.ApplicationProfile.IsZalbevan50Device() && !this.DeviceMode.IsWizardMode();

        /// <summary>
        /// Needs both the stored setting and this state being on top of the profile-state stack.
        /// </summary>
        public bool AlwaysShowLiveSEncoderPage => ZalbevanSettings.Instance.GetAlwaysShowEncoderPage() && this.IsTopProfileState();

        /// <summary>
        /// On IsLiveSDeviceDrawing devices, redraws the touch button of whichever of encoders 0 and
        /// 1 has this adjustment action. Encoder 0 wins when both do. It returns true if something
        /// was drawn, and callers then skip the encoder image redraw.
        /// </summary>
        private bool DrawEncoderTouchButton(string actionName)
        {
            if (this.IsLiveSDeviceDrawing())
            {
                var encoderPage = _profileState?.GetEncoderPage();
                if (encoderPage != null)
                {
                    bool DrawIfEncoderAction(int encoderIndex)
                    {
                        if (encoderPage.GetAction(encoderIndex, DeviceControlActionType.EncoderAdjustment).EqualsNoCase(actionName))
                        {
                            _buttonAnimator.DrawEncoderTouchButton(_buttonRotation, encoderIndex, false);
                            return true;
                        }

                        return false;
                    }

                    return DrawIfEncoderAction(0) || DrawIfEncoderAction(1);
                }
            }

            return false;
        }

        /// <summary>
        /// Only Encoder1 and Encoder2 map to encoder touch buttons 0 and 1. Any other control
        /// returns false.
        /// </summary>
        private bool DrawEncoderTouchButton(Zalbevan2DeviceControlCode controlCode, bool isPress)
        {
            if (this.IsLiveSDeviceDrawing())
            {
                switch (controlCode)
                {
                    case Zalbevan2DeviceControlCode.Encoder1:
                        _buttonAnimator.DrawEncoderTouchButton(_buttonRotation, 0, isPress);
                        return true;

                    case Zalbevan2DeviceControlCode.Encoder2:
                        _buttonAnimator.DrawEncoderTouchButton(_buttonRotation, 1, isPress);
                        return true;

                    default:
                        return false;
                }

            }

            return false;
        }

        /// <summary>
        /// When the contextual wheel has no adjustment for the name, an adjustment-as-command state
        /// is pushed if one can be built, and the buttons are redrawn to show it.
        /// </summary>
        protected override void OnContextualWheelAdjustmentFallback(string adjustmentName)
        {
            if (ProfileState20AdjustmentAsCommand.TryCreate(_evteFen, this, adjustmentName, out var adjustmentAsCommand))
            {
                this.PushProfileState(adjustmentAsCommand);
                this.RequestDraw(DrawFlagSet.Buttons, "ShowAdjustmentAsACommand");
            }
        }

        /// <summary>
        /// Returns true only when the adjustment page was handed to the animator.
        /// </summary>
        private bool DrawTouchButtonAdjustmentPage()
        {
            if (this.IsLiveSDeviceDrawing())
            {
                _buttonAnimator.DrawTouchButtonAdjustmentPage(_buttonRotation);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Outside sync mode it returns true and changes nothing. In sync mode it applies a peer's
        /// application and mode, then the requested workspace and pages.
        /// </summary>
        public bool Synchronize(
            SupportedApplication application, 
            string profileName, 
            string modeName, 
            string workspaceName, 
            string touchPageName, 
            string encoderPageName, 
            string wheelPageName)
        {
            if (!this.DeviceMode.IsSyncMode())
            {
                return true;
            }

            this.OnApplicationStateChanged(application, modeName);
            return this.ChangeWorkspace(modeName, workspaceName, touchPageName, encoderPageName, wheelPageName);
        }

        /// <summary>
        /// Acts only when the application, profile and mode all match the current ones, ignoring
        /// case. Any missing current value makes it return false.
        /// </summary>
        public bool ChangeWorkspace(
            string applicationName, 
            string profileName, 
            string modeName, 
            string workspaceName, 
            string touchPageName, 
            string encoderPageName, 
            string wheelPageName)
        {
            if (this.Application?.Name.EqualsNoCase(applicationName) != true ||
                this.ApplicationProfile?.Name.EqualsNoCase(profileName) != true ||
                this.ModeName?.EqualsNoCase(modeName) != true)
            {
                return false;
            }

            return this.ChangeWorkspace(this.ModeName, workspaceName, touchPageName, encoderPageName, wheelPageName);
        }

        /// <summary>
        /// Switches workspace and pages. Inside the current mode it edits the live state, redraws,
        /// and sends a state-changed event. For another mode it asks the native plugin to switch to
        /// that mode's state. In both cases the workspace activation actions run afterwards.
        /// </summary>
        private bool ChangeWorkspace(string modeName, string workspaceName, string touchPageName = default, string encoderPageName = default, string wheelPageName =
        default)
        {
            void ExecuteActivateActions(ProfileState20 profileState)
            {
                if (profileState?.GetWorkspace()?.ActivationActions is { } activationActions)
                {
                    // Activation actions run one after another on a long-running task. Empty
                    // entries are skipped.
                    Helpers.StartNewTask(() =>
                    {
                        foreach (var actionName in activationActions)
                        {
                            if (!string.IsNullOrEmpty(actionName))
                            {
                                this.SendAction(new ActionString(actionName));
                            }
                        }
                    }, TaskCreationOptions.LongRunning);
                }
            }

            if (modeName.IsNullOrEmpty() || workspaceName.IsNullOrEmpty())
            {
                return false;
            }

            DrawFlagSet redrawFlags;
            if (_profileState.IsSameMode(modeName))
            {
                redrawFlags = this.ChangeWorkspace(_profileState, workspaceName, out bool workspaceChanged, touchPageName, encoderPageName, wheelPageName);
                // None means the workspace switch was refused, which is reported as false.
                if (DrawFlagSet.None == redrawFlags)
                {
                    return false;
                }
                // ChangePage is added so that the animator can tell a page switch from an ordinary
                // redraw.
                redrawFlags |= DrawFlagSet.ChangePage;
                // Dynamic pages are rebuilt and activation actions run only when the workspace
                // itself changed. A page-only change just redraws.
                if (workspaceChanged)
                {
                    this.UpdateDynamicPages();
                    ExecuteActivateActions(_profileState);
                    this.RequestDraw(redrawFlags, "ChangeWorkspace");
                }
                else
                {
                    this.RequestDraw(redrawFlags, "ChangeWorkspaceNoChange");
                }

                SendStateChangedEvent();
                return true;
            }

            var nativePlugin = _evteFen.PluginManager.GetPlugin(this.Application.NativePluginName);
            // Only a mode that the native plugin knows can be entered.
            if (nativePlugin?.GetModeOrSubMode(modeName) == null)
            {
                return false;
            }

            // The state for the other mode is configured first, then the plugin is told to make
            // that mode current.
            var profileState = this.GetProfileState(this.Application, modeName, null) as ProfileState20;
            if (nativePlugin != null)
            {
                this.ChangeWorkspace(profileState, workspaceName, out _, touchPageName, encoderPageName, wheelPageName);
                nativePlugin.SetCurrentMode(modeName);
            }

            ExecuteActivateActions(profileState);
            return true;
        }

        /// <summary>
        /// Turns a workspace and page switch into redraw flags. It returns None if the workspace is
        /// refused, and All when the workspace changed. Otherwise each page that actually changed
        /// adds its own flag. Example: same workspace with only a new touch page gives Buttons.
        /// </summary>
        private DrawFlagSet ChangeWorkspace(ProfileState20 profileState, string workspaceName, out bool changed, string touchPageName = null, string encoderPageName = null, string
        wheelPageName = null)
        {
            if (!profileState.ChangeWorkspace(workspaceName, out changed))
            {
                return DrawFlagSet.None;
            }

            var redrawFlags = changed ? DrawFlagSet.All : DrawFlagSet.None;
            if (!string.IsNullOrEmpty(touchPageName))
            {
                if (profileState.ChangeTouchPage(touchPageName))
                {
                    redrawFlags |= DrawFlagSet.Buttons;
                }
            }

            if (!string.IsNullOrEmpty(encoderPageName))
            {
                if (profileState.ChangeEncoderPage(encoderPageName))
                {
                    redrawFlags |= DrawFlagSet.Encoders;
                }
            }

            if (!string.IsNullOrEmpty(wheelPageName))
            {
                if (profileState.ChangeWheelPage(wheelPageName))
                {
                    redrawFlags |= DrawFlagSet.Wheel;
                }
            }

            // A changed wheel page also switches the active wheel tool.
            if (DrawFlagSet.Wheel == (redrawFlags & DrawFlagSet.Wheel))
            {
                this.ChangeWheelTool();
            }

            return redrawFlags;
        }

        /// <summary>
        /// Steps back in order: first it pops a pushed state; then it resets the current workspace;
        /// then it switches to the mode's home workspace. If none of these applies, it unlocks a
        /// locked default application.
        /// </summary>
        private void GoBack()
        {
            if (PopProfileState())
            {
                this.RequestDraw(DrawFlagSet.Title, "WindowTitle");
                SendStateChangedEvent();
            }
            else if (this.ResetWorkspace())
            {
                return;
            }
            else
            {
                var homeWorkspaceName = _profileState.GetLayoutMode().GetHomeWorkspaceName();
                if (this.ChangeWorkspace(this.ModeName, homeWorkspaceName))
                {
                    return;
                }

                if (_evteFen.StateManager.IsDefaultApplicationLocked(_device.Type))
                {
                    _evteFen.StateManager.UnlockApplication(_device.Type);
                }
            }
        }

        /// <summary>
        /// The profile state decides what a reset changes. None means nothing to reset.
        /// </summary>
        private bool ResetWorkspace()
        {
            var redrawFlags = _profileState.ResetWorkspace();
            if (DrawFlagSet.None != redrawFlags)
            {
                this.RequestDraw(redrawFlags, "ChangeWorkspaceToDefault");
                SendStateChangedEvent();
                return true;
            }

            return false;
        }

        // ---------------------------------------------------------------------
        // Sync Handling
        //
        private void SendChangeWorkspaceRequest(
            string modeName, 
            string workspaceName, 
            string touchPageName, 
            string encoderPageName, 
            string wheelPageName) =>
            this.SendSyncRequestEvent(new DeviceState20SyncRequestEventArgs(
                "ChangeWorkspace",
                this.DeviceInfo.Type,
                this.Application.Name,
                this.ApplicationProfile.Name,
                modeName,
                workspaceName,
                touchPageName,
                encoderPageName,
                wheelPageName));

        /// <summary>
        /// The sync counterpart of GoBack. If the current workspace already shows its first touch,
        /// encoder and wheel pages, it asks for the home workspace's first pages, or does nothing
        /// when already home. Otherwise it asks for the current workspace's first pages. Each
        /// request is sent as a "ChangeWorkspace" sync event with the current application and
        /// profile.
        /// </summary>
        private void SendGoBackRequest()
        {
            if (!this.ApplicationProfile.TryGetLayoutMode20(_profileState.ModeName, out var mode))
            {
                return;
            }

            if (!mode.TryGetWorkspace(_profileState.WorkspaceName, out var currentWorkspace))
            {
                return;
            }

            if (!mode.TryGetHomeWorkspace(out var homeWorkspace))
            {
                return;
            }

            if (_profileState.TouchPageName.EqualsNoCase(currentWorkspace.TouchPageNames[0]) &&
                _profileState.EncoderPageName.EqualsNoCase(currentWorkspace.EncoderPageNames[0]) &&
                _profileState.WheelPageName.EqualsNoCase(currentWorkspace.WheelPageNames[0]))
            {
                if (!_profileState.WorkspaceName.EqualsNoCase(homeWorkspace.Name))
                {
                    this.SendChangeWorkspaceRequest(
                        mode.ModeName,
                        homeWorkspace.Name,
                        homeWorkspace.TouchPageNames[0],
                        homeWorkspace.EncoderPageNames[0],
                        homeWorkspace.WheelPageNames[0]);
                }

                return;
            }

            this.SendChangeWorkspaceRequest(
                mode.ModeName,
                currentWorkspace.Name,
                currentWorkspace.TouchPageNames[0],
                currentWorkspace.EncoderPageNames[0],
                currentWorkspace.WheelPageNames[0]);
        }

        /// <summary>
        /// Asks for the page after or before the current one in the named list. Unknown page types
        /// send nothing.
        /// </summary>
        private void SendChangePageRequest(string pageType, int amount)
        {
            if (!this.ApplicationProfile.TryGetWorkspace20(_profileState.ModeName, _profileState.WorkspaceName, out var workspace))
            {
                return;
            }

            var touchPageName = _profileState.TouchPageName;
            var encoderPageName = _profileState.EncoderPageName;
            var wheelPageName = _profileState.WheelPageName;
            if (pageType == "TouchPage")
            {
                touchPageName = GetNextPageName(workspace.TouchPageNames, touchPageName, amount);
            }
            else if (pageType == "EncoderPage")
            {
                encoderPageName = GetNextPageName(workspace.EncoderPageNames, encoderPageName, amount);
            }
            else if (pageType == "WheelPage")
            {
                wheelPageName = GetNextPageName(workspace.WheelPageNames, wheelPageName, amount);
            }
            else
            {
                return;
            }

            this.SendChangeWorkspaceRequest(_profileState.ModeName, _profileState.WorkspaceName, touchPageName, encoderPageName, wheelPageName);
        }

        /// <summary>
        /// Only the sign of amount matters, and the index wraps at both ends. Example: pages A, B,
        /// C with current C and amount 3 gives A. From A with -2 it gives C.
        /// </summary>
        private static string GetNextPageName(List<string> pageNames, string currentPageName, int amount)
        {
            var index = pageNames.IndexOfNoCase(currentPageName) + Math.Sign(amount);
            index = index < 0 ? pageNames.Count - 1 : index >= pageNames.Count ? 0 : index;
            return pageNames[index];
        }

        /// <summary>
        /// The sync counterpart of ProcessButtonEvent. It has no system buttons except go-back,
        /// sends plugins the event directly through the plugin manager, and lets
        /// SendActionInSyncMode turn navigation into requests.
        /// </summary>
        private void ProcessButtonEventInSyncMode(DeviceButtonEventArgs e)
        {
            if (e.DidButtonStateChange())
            {
                // The pressed image is drawn on each state change, before any action lookup.
                var buttonIndex = this.DeviceInfo.Type.IsZalbevan60() ? (Zalbevan2DeviceControlCode)e.ControlId - Zalbevan2DeviceControlCode.Button1 : e.ControlId;
                _buttonAnimator.RequestTouchButtonDraw(_buttonRotation, buttonIndex, e.IsPress());
            }

            var controlId = (Zalbevan2DeviceControlCode)e.ControlId;
            if (e.IsPress())
            {
                // The go-back button is the wheel click on devices with a wheel, otherwise
                // Reserved1. Devices of the Zalbevan50 type have none.
                var isGoBackButton = this._device.HasWheel
                    ? controlId == Zalbevan2DeviceControlCode.ScrollWheelClick
                    : !this._device.Type.IsZalbevan50() && controlId == Zalbevan2DeviceControlCode.Reserved1;
                if (isGoBackButton)
                {
                    this.SendGoBackRequest();
                    return;
                }

                this.DrawEncoderTouchButton(controlId, true);
            }

            if (!this.GetButtonAction(controlId, out _, out var actionString))
            {
                return;
            }

            // Check if an action generic action:
            if (ServiceStrings.IsGenericPlugin(actionString) && e.IsLongPress())
            {
                if (actionString.ActionName.Equals(CommonStrings.AdjustmentStartActionName))
                {
                    actionString = new ActionString(actionString.PluginName, CommonStrings.AdjustmentActionName);
                }
                else if (actionString.ActionName.Equals(CommonStrings.CommandStartActionName))
                {
                    actionString = new ActionString(actionString.PluginName, CommonStrings.CommandActionName);
                }
            }

            var deviceButtonEvent = new DeviceButtonEvent2(
                e.TimeStamp,
                e.DeviceType,
                e.DeviceId,
                e.ControlId,
                GetModifierIds(),
                e.EventType,
                e.PressDuration);
            // Plugins are called through the plugin manager here, instead of the state's
            // TryProcessButtonEvent used outside sync mode.
            if (_evteFen.PluginManager.TryProcessButtonEvent(actionString, deviceButtonEvent))
            {
                return;
            }

            if (e.IsPress())
            {
                // Not handled
                this.SendActionInSyncMode(actionString);
            }
        }

        /// <summary>
        /// The sync counterpart of the touch handling. Page flicks become page requests, and Touch
        /// itself counts as the press, with no per-button tracking.
        /// </summary>
        private void OnTouchEventInSyncMode(
            Zalbevan2DeviceControlCode controlId,
            DeviceTouchEventType eventType,
            int x,
            int y,
            int deltaX,
            int deltaY,
            DeviceTouchEvent deviceTouchEvent)
        {
            // As outside sync mode, a button without an action falls back to the encoder press
            // action under the touch point.
            bool SendButtonTouchToPlugin(ActionString touchActionString)
            {
                touchActionString ??= _profileState?.GetEncoderPressActionString(x, y);
                return touchActionString != null && _evteFen.PluginManager.TryProcessTouchEvent(touchActionString, deviceTouchEvent);
            }

            if (controlId == Zalbevan2DeviceControlCode.Screen)
            {
                // Same wheel lock rule as outside sync mode, but the wheel page change is
                // requested instead of applied.
                if (eventType == DeviceTouchEventType.FlickLeft && (!this.WheelToolLocked || this.IsFunctionPressed()))
                {
                    this.SendChangePageRequest("WheelPage", -deltaX);
                    return;
                }

                if (this.WheelToolLocked && this.IsFunctionPressed() && eventType != DeviceTouchEventType.FlickUp)
                {
                    return;
                }

                this.WheelTool?.ProcessTouchEvent(deviceTouchEvent);
                return;
            }

            if (controlId == Zalbevan2DeviceControlCode.TouchGrid)
            {
                if (eventType == DeviceTouchEventType.FlickLeft)
                {
                    this.SendChangePageRequest("TouchPage", -deltaX);
                    return;
                }

                if (eventType == DeviceTouchEventType.FlickUp)
                {
                    // The adjustment page is drawn at once. The encoder page change itself waits
                    // for the sync request to come back.
                    this.DrawTouchButtonAdjustmentPage();
                    this.SendChangePageRequest("EncoderPage", -deltaY);
                    return;
                }

                if (!_profileState.TryGetTouchButtonIndex(x, y, out var buttonIndex))
                {
                    return;
                }

                var actionString = _profileState.GetTouchButtonActionString(x, y);
                // Ignored buttons are dropped before any event type is looked at.
                if (this.ShouldIgnoreTouchEvent(buttonIndex))
                {
                    return;
                }

                if (eventType == DeviceTouchEventType.Touch)
                {
                    this._buttonAnimator.RequestTouchButtonDraw(_buttonRotation, buttonIndex, true);
                    if (!SendButtonTouchToPlugin(actionString))
                    {
                        if (actionString != null)
                        {
                            this.Vibrate();
                        }
                    }
                }
                else if (eventType == DeviceTouchEventType.Up)
                {
                    this._buttonAnimator.RequestTouchButtonDraw(_buttonRotation, buttonIndex, false);
                    SendButtonTouchToPlugin(actionString);
                }
                else if (eventType == DeviceTouchEventType.TouchOnly || eventType == DeviceTouchEventType.LongPress)
                {
                    // The fallback order is plugin, then the button's own action through sync
                    // handling, then the encoder press action at the touch point.
                    if (SendButtonTouchToPlugin(actionString) || this.SendActionInSyncMode(actionString))
                    {
                        return;
                    }

                    actionString = _profileState?.GetEncoderPressActionString(x, y);
                    this.SendActionInSyncMode(actionString);
                }
                else
                {
                    SendButtonTouchToPlugin(actionString);
                }

            }
        }

        /// <summary>
        /// Sends the action, except that generic navigation actions become sync requests. It
        /// returns false only for null values or values that are not actions. A generic action
        /// returns true even when its request could not be built.
        /// </summary>
        private bool SendActionInSyncMode(ActionString actionString)
        {
            if (actionString == null || !actionString.IsAction())
            {
                return false;
            }

            // Splits a page-change parameter into mode, workspace and page, using the current
            // workspace name as the default.
            bool TrySplitPageChangeParameter(out string modeName, out string workspaceName, out string pageName) =>
                Zalbevan.GenericActions.TrySplitPageChangeParameter(actionString.ActionParameter, _profileState.WorkspaceName, out modeName, out workspaceName, out pageName);

            if (ServiceStrings.IsGenericPlugin(actionString))
            {
                var actionName = actionString.ActionName;
                // While a pushed state is on top, next and previous page actions stay local,
                // because they page within that state.
                if (!this.IsTopProfileState())
                {
                    if (actionName.EqualsNoCase("__GenericAction_NextPage") || actionName.EqualsNoCase("__GenericAction_PrevPage"))
                    {
                        this.SendAction(actionString);
                        return true;
                    }
                }

                // The target workspace's first pages are requested. For page-change actions into
                // the current workspace, the other page slots keep their current pages.
                if (actionName.EqualsNoCase("__GenericAction_SwitchMode"))
                {
                    if (this.ApplicationProfile.TryGetLayoutMode20(actionString.ActionParameter, out var mode) &&
                        mode.TryGetHomeWorkspace(out var workspace))
                    {
                        this.SendChangeWorkspaceRequest(mode.ModeName, workspace.Name, workspace.TouchPageNames[0], workspace.EncoderPageNames[0], workspace.WheelPageNames[0]);
                    }
                }
                else if (actionName.EqualsNoCase("__GenericAction_SwitchWorkspace"))
                {
                    if (Zalbevan.GenericActions.TrySplitWorkspaceChangeParameter(actionString.ActionParameter, out var modeName, out var workspaceName) &&
                        this.ApplicationProfile.TryGetWorkspace20(modeName, workspaceName, out var workspace))
                    {
                        this.SendChangeWorkspaceRequest(modeName, workspaceName, workspace.TouchPageNames[0], workspace.EncoderPageNames[0], workspace.WheelPageNames[0]);
                    }
                }
                else if (actionName.EqualsNoCase("__GenericAction_ChangeMode"))
                {
                    if (TrySplitPageChangeParameter(out var modeNameNext, out var workspaceNameNext, out var touchPageName) &&
                        this.ApplicationProfile.TryGetWorkspace20(modeNameNext, workspaceNameNext, out var workspaceNext))
                    {
                        var isSameWorkspace = workspaceNext.Name.EqualsNoCase(_profileState.WorkspaceName);
                        this.SendChangeWorkspaceRequest(modeNameNext, workspaceNameNext, touchPageName, isSameWorkspace ? _profileState.EncoderPageName : workspaceNext.EncoderPageNames[0], isSameWorkspace ? _profileState.WheelPageName : workspaceNext.WheelPageNames[0]);
                    }
                }
                else if (actionName.EqualsNoCase("__GenericAction_ChangeTouchPage"))
                {
                    if (TrySplitPageChangeParameter(out var modeNameNext, out var workspaceNameNext, out var touchPageName) &&
                        this.ApplicationProfile.TryGetWorkspace20(modeNameNext, workspaceNameNext, out var workspaceNext))
                    {
                        var isSameWorkspace = workspaceNext.Name.EqualsNoCase(_profileState.WorkspaceName);
                        this.SendChangeWorkspaceRequest(modeNameNext, workspaceNameNext, isSameWorkspace ? _profileState.TouchPageName : workspaceNext.TouchPageNames[0], touchPageName, isSameWorkspace ? _profileState.WheelPageName : workspaceNext.WheelPageNames[0]);
                    }
                }
                else if (actionName.EqualsNoCase("__GenericAction_ChangeEncoderPage"))
                {
                    if (TrySplitPageChangeParameter(out var modeNameNext, out var workspaceNameNext, out var touchPageName) &&
                        this.ApplicationProfile.TryGetWorkspace20(modeNameNext, workspaceNameNext, out var workspaceNext))
                    {
                        var isSameWorkspace = workspaceNext.Name.EqualsNoCase(_profileState.WorkspaceName);
                        this.SendChangeWorkspaceRequest(modeNameNext, workspaceNameNext, isSameWorkspace ? _profileState.TouchPageName : workspaceNext.TouchPageNames[0], isSameWorkspace ? _profileState.EncoderPageName : workspaceNext.EncoderPageNames[0], touchPageName);
                    }
                }
                else if (actionName.EqualsNoCase("__GenericAction_NextPage"))
                {
                    this.SendChangePageRequest("TouchPage", 1);
                }
                else if (actionName.EqualsNoCase("__GenericAction_PrevPage"))
                {
                    this.SendChangePageRequest("TouchPage", -1);
                }
                else if (actionName.EqualsNoCase("__GenericAction_NextEncoderPage"))
                {
                    this.SendChangePageRequest("EncoderPage", 1);
                }
                else if (actionName.EqualsNoCase("__GenericAction_PrevEncoderPage"))
                {
                    this.SendChangePageRequest("EncoderPage", -1);
                }
                else if (actionName.EqualsNoCase("__GenericAction_NextWheelPage"))
                {
                    this.SendChangePageRequest("WheelPage", 1);
                }
                else if (actionName.EqualsNoCase("__GenericAction_PrevWheelPage"))
                {
                    this.SendChangePageRequest("WheelPage", -1);
                }
                else if (actionName.EqualsNoCase("__GenericAction_GoBack"))
                {
                    this.SendGoBackRequest();
                }
                else
                {
                    // Modifier, adjustment, command and folder actions have no effect in sync
                    // mode. They are swallowed and reported as handled.
                    switch (actionString.ActionName)
                    {
                        case CommonStrings.FunctionButtonActionName:
                        case CommonStrings.ShiftButtonActionName:
                        case CommonStrings.AdjustmentActionName:
                        case CommonStrings.CommandActionName:
                        case CommonStrings.AdjustmentFolderActionName:
                        case CommonStrings.CommandFolderActionName:
                            return true;
                    }

                    this.SendAction(actionString);
                }

                return true;
            }

            this.SendAction(actionString);
            return true;
        }

        /// <summary>
        /// The tool for the current wheel page, or null when the device has no wheel or the page
        /// has no tool.
        /// </summary>
        public WheelTool WheelTool
        {
            get =>_wheelTool;
            private set => this._wheelTool = value;
        }

        public string WheelToolPageName
        {
            get => this._wheelToolPageName;
            private set => this._wheelToolPageName = value;
        }

        /// <summary>
        /// Set from the tool's LockOnStart whenever the tool changes.
        /// </summary>
        public bool WheelToolLocked
        {
            get => this._lockWheelTool;
            private set => this._lockWheelTool = value;
        }

        /// <summary>
        /// Unhooks and stops every tool, then empties the map.
        /// </summary>
        private void DeleteWheelTools()
        {
            foreach (var tool in _wheelTools.Values)
            {
                this.RemoveWheelTool(tool);
            }

            this._wheelTools.Clear();
        }

        /// <summary>
        /// Makes the tool map match the current wheel pages. Tools for removed pages are unhooked,
        /// tools are added for new pages, each tool gets its page's parameters, and the active tool
        /// is reselected if its page is gone. Devices without a wheel keep no tools.
        /// </summary>
        private void UpdateWheelTools()
        {
            if (!this._device.HasWheel)
            {
                return;
            }

            var wheelPages = _profileState.GetWheelPages();

            List<string> toBeRemoved = new List<string>();
            // Keys are collected and removed after the loop, so the map is not modified while it
            // is being enumerated.
            foreach (var value in this._wheelTools)
            {
                if (wheelPages.Any(wheelPage => wheelPage.Name.Equals(value.Key)))
                {
                    continue;
                }

                this.RemoveWheelTool(value.Value);
                toBeRemoved.Add(value.Key);
            }

            foreach (var remove in toBeRemoved)
            {
                this._wheelTools.Remove(remove);
            }

            foreach (var page in wheelPages)
            {
                if (page == null || this._wheelTools.ContainsKey(page.Name))
                {
                    continue;
                }

                this.AddWheelTool(page);
            }

            foreach (var value in this._wheelTools)
            {
                var page = wheelPages.FirstOrDefault(wheelPage => wheelPage.Name.Equals(value.Key));
                if (page == null)
                {
                    continue;
                }

                var wheelTool = value.Value;
                if (wheelTool == null)
                {
                    continue;
                }

                wheelTool.UpdateParameters(page.Parameters);
            }

            // Reselects only when no tool page is set or the set page has no tool. Otherwise the
            // running tool keeps going.
            if (String.IsNullOrEmpty(this.WheelToolPageName) || !_wheelTools.ContainsKey(this.WheelToolPageName))
            {
                this.ChangeWheelTool();
            }
        }

        /// <summary>
        /// The plugin manager builds the tool from the native plugin's template for this page. When
        /// no tool is returned, no map entry is added.
        /// </summary>
        private void AddWheelTool(ProfileLayoutWheelPage page)
        {
            var wheelTool = _evteFen.PluginManager.CreateWheelTool(this.ApplicationProfile.NativePluginName, page.TemplateName, page.Parameters, this.ApplicationProfile, this);
            if (wheelTool != null)
            {
                wheelTool.ExecuteRequest += this.OnWheelToolExecuteRequest;
                wheelTool.VibrateRequest += this.OnWheelToolVibrateRequest;
                wheelTool.DrawRequest += this.OnWheelToolDrawRequest;
                _wheelTools.Add(page.Name, wheelTool);
            }
        }

        /// <summary>
        /// Stops the tool and detaches the handlers. Removing it from the map is left to the
        /// caller.
        /// </summary>
        private void RemoveWheelTool(WheelTool wheelTool)
        {
            wheelTool.Stop();
            wheelTool.ExecuteRequest -= this.OnWheelToolExecuteRequest;
            wheelTool.VibrateRequest -= this.OnWheelToolVibrateRequest;
            wheelTool.DrawRequest -= this.OnWheelToolDrawRequest;
        }

        /// <summary>
        /// Activates the tool for the state's current wheel page. It returns false when there is no
        /// wheel or the page did not change, and otherwise reports whether a tool is now active.
        /// </summary>
        private bool ChangeWheelTool()
        {
            if (!this._device.HasWheel)
            {
                return false;
            }

            if (this.WheelToolPageName.EqualsNoCase(_profileState.WheelPageName))
            {
                return false;
            }

            this.StopWheelTool();
            {
                // The page name is stored before RequestDraw, so the nested ChangeWheelTool call
                // made through the Wheel flag finds the page unchanged and returns at once.
                this.WheelToolPageName = _profileState.WheelPageName;
                this.WheelTool = _wheelTools.GetValue(this.WheelToolPageName, null);
                if (this.WheelTool is null)
                {
                    this.WheelToolPageName = null;
                }
                else
                {
                    this.WheelToolLocked = _wheelTool.LockOnStart;
                    // The wheel is redrawn before the tool starts.
                    this.RequestDraw(DrawFlagSet.Wheel, "ChangeWheelTool");
                    _wheelTool.Start();
                }
            }
            return this._wheelTool != null;
        }

        /// <summary>
        /// Clearing the page name makes the next ChangeWheelTool reselect even when the page is the
        /// same.
        /// </summary>
        private void StopWheelTool()
        {
            if (this.WheelTool is not null)
            {
                this.WheelTool.Stop();
                this.WheelTool = null;
                this.WheelToolPageName = null;
            }
        }

        /// <summary>
        /// A tool's execute request becomes an action with the tool's value change.
        /// </summary>
        private void OnWheelToolExecuteRequest(object sender, WheelToolExecuteRequestEventArgs e) => this.SendAction(e.ActionName, e.ValueDiff);

        /// <summary>
        /// The tool's template name labels the redraw request. A request without a tool sender
        /// falls back to the handler's name.
        /// </summary>
        private void OnWheelToolDrawRequest(object sender, WheelToolDrawRequestEventArgs e) =>
        this.RequestDraw(DrawFlagSet.Wheel, (sender as WheelTool)?.TemplateName ?? "OnWheelToolDrawRequest");

        private void OnWheelToolVibrateRequest(object sender, WheelToolVibrateRequestEventArgs e) => this.Vibrate(e.WaveformIndex);
    }
}
