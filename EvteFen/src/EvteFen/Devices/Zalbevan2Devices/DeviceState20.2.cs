/*
 * Runs one Zalbevan2 device. Button, encoder and touch events from the device are put on three
 * background queues, and the queue handlers turn them into profile actions, plugin event dispatch,
 * keyboard input, or page and workspace changes. All drawing goes to a renderer through
 * RequestDraw and RequestButtonDraw with DrawFlags; both skip the request when no profile state is
 * set or the device is in wizard mode. UpdateDynamicPages fills plugin-supplied touch and encoder
 * pages on a fresh clone of the profile state and copies the result back under a lock. In sync
 * mode, navigation is sent out as sync requests instead of being applied locally.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Zalbevan.Devices.Zalbevan2Devices;

// ReSharper disable RedundantStringInterpolation
namespace EvteFen.Devices.Zalbevan2Devices;

[DebuggerDisplay("Type '{_device.Type}' ID '{_device.DeviceId}' SN '{_device.SerialNumber}'")]
public partial class DeviceState20 : DeviceState
{
    /// <summary>
    /// The base ProfileState cast to ProfileState20. It is null when no state is set or the state
    /// is another type, which is why most handlers return early on null.
    /// </summary>
    private ProfileState20 _profileState => this.ProfileState as ProfileState20;

    /// <summary>
    /// The DeviceInfo cast to Zalbevan2Device. It is null if the cast fails, and IsValid checks for
    /// that before start, stop and profile-state changes.
    /// </summary>
    private readonly Zalbevan2Device _device;
    
    // BitmapImage cache and all bitmap processing background queues
    public BitmapImageCache ImageCache => this._imageCache;
    /// <summary>
    /// Cached bitmaps are cleared on a profile-state or language change, and single entries are
    /// removed per action or per plugin before a redraw is requested.
    /// </summary>
    private readonly BitmapImageCache _imageCache = new BitmapImageCache();
    /// <summary>
    /// Loaded from per-serial-number settings in OnStart and saved by SetImageRotation. It is
    /// passed to every renderer draw request and also used to remap wheel touch coordinates.
    /// </summary>
    private BitmapRotation _imageRotation;
    /// <summary>
    /// True while LED colours pushed by SetOwnerDrawLedColors are in effect, until
    /// ResetOwnerDrawLedColors clears it.
    /// </summary>
    private Boolean _ownerDrawLeds;
    private readonly Zalbevan2Renderer _renderer;
    /// <summary>
    /// The function-button flags are set and cleared only on the Zalbevan20 path of
    /// ProcessSystemButtons. They select alternate page actions, button-bar keys and modifier ids.
    /// </summary>
    private Boolean _function1Pressed;
    private Boolean _function2Pressed;
    /// <summary>
    /// While the button bar is visible, or _buttonBarUsed is set, Button0 to Button7 send keyboard
    /// input instead of their profile actions.
    /// </summary>
    private Boolean _buttonBarVisible;
    /// <summary>
    /// Flipped after each button-bar event that is handled without a function button held. The Menu
    /// release handler reads it to decide whether to hide the bar.
    /// </summary>
    private Boolean _buttonBarUsed;
    /// <summary>
    /// Set by a Menu long press, so that the following Menu release hides a visible button bar.
    /// </summary>
    private Boolean _menuLongPressed;
    private readonly BackgroundQueue<DeviceButtonEventArgs> _buttonEventQueue;
    /// <summary>
    /// Set when a Button0 long press toggles the application lock, so that the release ending that
    /// long press does not also call GoBack.
    /// </summary>
    private Boolean _lockButtonHandled;
    private readonly BackgroundQueue<DeviceEncoderEventArgs> _encoderEventQueue;
    private readonly BackgroundQueue<DeviceTouchEventArgs> _touchEventQueue;
    /// <summary>
    /// Index of the touch button currently held on the touch screen, or -1 when none is held.
    /// </summary>
    private Int32 _pressedTouchButtonIndex = -1;

    /// <summary>
    /// The queues and renderer are only built here. OnStart starts them and subscribes to the
    /// device events, and each queue name carries the device id.
    /// </summary>
    public DeviceState20(INativeApi nativeApi, EvteFen evteFen, DeviceInfo deviceInfo, DeviceMode deviceMode) : base(nativeApi, evteFen, deviceInfo, deviceMode)
    {
        this._device = deviceInfo as Zalbevan2Device;
        this._encoderEventQueue = new BackgroundQueue<DeviceEncoderEventArgs>(this.ProcessEncoderEvent, "DSEV ID " + this.DeviceInfo.DeviceId);
        this._renderer = new Zalbevan2Renderer(_evteFen, this._device);
        this._touchEventQueue = new BackgroundQueue<DeviceTouchEventArgs>(this.ProcessTouchEvent, "DSTV ID " + this.DeviceInfo.DeviceId);
        this._buttonEventQueue = new BackgroundQueue<DeviceButtonEventArgs>(this.ProcessButtonEvent, "DSBV ID " + this.DeviceInfo.DeviceId);
    }

    /// <summary>
    /// Resolves the application for this device type and returns null when it is missing or
    /// disabled. It falls back to the application's default profile when the named profile is not
    /// found, and returns null when neither exists.
    /// </summary>
    public ProfileState AddProfileState(string applicationName, string profileName, string modeName, string workspaceName, string touchPageName, string encoderPageName, string wheelPageName)
    {
        var application = _evteFen.ProfileManager.GetApplication(this._device.Type, applicationName);
        if (application == null || !application.IsEnabled)
            return null;

        var profile = application.GetProfile(profileName) ?? application.GetDefaultProfile();
        if (profile == null)
            return null;

        var profileState = this.GetProfileState(application, modeName, profile) as ProfileState20;
        // The touch, encoder and wheel page names are applied only when the workspace change is
        // accepted. Otherwise the state is returned with its previous workspace and pages.
        if (profileState.ChangeWorkspace(workspaceName, out _))
        {
            profileState.ChangeTouchPage(touchPageName);
            profileState.ChangeEncoderPage(encoderPageName);
            profileState.ChangeWheelPage(wheelPageName);
        }

        return profileState;
    }

    /// <summary>
    /// The renderer and the three queues are started before the device events are subscribed, so
    /// the queues are already running when the first event is enqueued. The image cache starts
    /// last.
    /// </summary>
    protected override void OnStart()
    {
        if (!this.IsValid())
            return;

        // The rotation is stored per device serial number, and 0 is used when no setting exists.
        this._imageRotation = (BitmapRotation)ZalbevanSettings.Instance.Get(this.DeviceInfo.SerialNumberString, 0, "BitmapRotation");

        this._renderer.Start();
        this._buttonEventQueue.Start();
        this._encoderEventQueue.Start();
        this._touchEventQueue.Start();
        this._device.ButtonEvent += this.OnButtonEvent;
        this._device.EncoderEvent += this.OnEncoderEvent;
        this._device.TouchEvent += this.OnTouchEvent;
        this.ImageCache.Start();
    }

    /// <summary>
    /// Runs in roughly the reverse order of OnStart: the device events are unsubscribed before the
    /// queues stop, then the wheel tools are stopped and removed, and the renderer stops last.
    /// </summary>
    protected override void OnStop()
    {
        if (!this.IsValid())
            return;

        this.ImageCache.Stop();

        this._device.ButtonEvent -= this.OnButtonEvent;
        this._device.EncoderEvent -= this.OnEncoderEvent;
        this._device.TouchEvent -= this.OnTouchEvent;
        this._buttonEventQueue.Stop();
        this._encoderEventQueue.Stop();
        this._touchEventQueue.Stop();
        this.StopWheelTool();
        this.DeleteWheelTools();
        this._renderer.Stop();
    }

    /// <summary>
    /// Only passes the wizard flag on to the renderer, and always accepts the mode change.
    /// </summary>
    protected override Boolean OnDeviceModeChanged(DeviceMode newDeviceMode, DeviceMode oldDeviceMode)
    {
        this._renderer.SetWizardMode(newDeviceMode == DeviceMode.Wizard);
        return true;
    }

    /// <summary>
    /// The dynamic pages are rebuilt before the full draw, so the redraw shows the plugins' current
    /// action lists.
    /// </summary>
    protected override void OnRedrawDevice()
    {
        this.UpdateDynamicPages();
        this.RequestDraw(DrawFlags.All, "OnRedrawDevice");
    }

    protected override void OnClearImageCache() => this.ImageCache.Clear();

    protected override void OnResetDevice() => this._device.ClearDevice();

    /// <summary>
    /// Guards the lifecycle handlers against a DeviceInfo that was not a Zalbevan2Device.
    /// </summary>
    private Boolean IsValid()
    {
        if (this._device != null)
            return true;

        Tracer.Error("HidDevice == null");
        return false;
    }

    /// <summary>
    /// The image cache is cleared so bitmaps cached for the previous state are not reused. The
    /// renderer is then given the new state, the dynamic pages are rebuilt for it, and everything
    /// is redrawn.
    /// </summary>
    protected override void OnProfileStateChanged(ProfileState profileState)
    {
        if (!this.IsValid())
            return;

        this.ImageCache.Clear();

        this._renderer.SetProfileState(this, this._profileState);
        this.UpdateDynamicPages();
        this.RequestDraw(DrawFlags.All, "OnProfileStateChanged");
    }

    /// <summary>
    /// A waveform index of -1 is the default passed by every caller in this class, except the
    /// wheel-tool vibrate request.
    /// </summary>
    private void Vibrate(Int32 waveformIndex = -1) => this._device.Vibrate(waveformIndex);

    public int GetImageRotation() => (int)this._imageRotation;

    /// <summary>
    /// A negative argument steps to the next rotation, and any value above Rotation270 wraps to 0.
    /// For example, passing -1 while at Rotation270 gives a value above Rotation270, so the
    /// rotation becomes 0. The setting is saved and an Images redraw requested only when the value
    /// actually changes.
    /// </summary>
    public void SetImageRotation(int imageRotation)
    {
        if (imageRotation < 0)
            imageRotation = (Int32)this._imageRotation + 1;
        if (imageRotation > (Int32)BitmapRotation.Rotation270)
            imageRotation = 0;

        if (imageRotation != (Int32)this._imageRotation)
        {
            this._imageRotation = (BitmapRotation)imageRotation;
            ZalbevanSettings.Instance.Set(this.DeviceInfo.SerialNumberString, (int)this._imageRotation, "BitmapRotation");

            this.RequestDraw(DrawFlags.Images, "Set rotation");
        }
    }

    /// <summary>
    /// Forwards a dynamic folder's request to the generic plugin as an action with the given action
    /// name, parameter and diff.
    /// </summary>
    private void OnDynamicFolderExecuteGenericActionRequest(Object _, ExecuteGenericActionRequestEventArgs args) => this.SendAction(new ActionString(CommonStrings.GenericPluginName, args.ActionName, args.ActionParameter), args.Diff);

    public Boolean OwnerDrawLeds
    {
        get => this._ownerDrawLeds;
        private set => this._ownerDrawLeds = value;
    }

    /// <summary>
    /// Colours go to consecutive control codes starting at Button0, one per array element. For
    /// example, three colours set Button0, Button0+1 and Button0+2. The flag is set before the
    /// colours are sent.
    /// </summary>
    public void SetOwnerDrawLedColors(UInt32[] colors)
    {
        this.OwnerDrawLeds = true;

        var sender = this._device.CreateRgbSender();
        var code = Zalbevan2DeviceControlCode.Button0;
        foreach (var color in colors)
        {
            sender.AddOne(code, color);
            code++;
        }

        sender.SendAll(true);
    }

    /// <summary>
    /// Clears the owner-drawn flag and requests a Buttons draw, so the renderer repaints the LEDs.
    /// </summary>
    public void ResetOwnerDrawLedColors()
    {
        this.OwnerDrawLeds = false;
        this.RequestDraw(DrawFlags.Buttons, "OwnerDrawn Leds turned off, full redraw");
    }

    protected override void OnShowOverlay(String primaryText, BitmapImage primaryIcon, String secondaryText, ZalbevanOverlaySecondaryIcon secondaryIcon, String actionName, ProfileState profileState) => this._evteFen.Overlay.Show(primaryText, primaryIcon, secondaryText, secondaryIcon, actionName, profileState);

    #region --- Draw
    
    /// <summary>
    /// Width90 selects a touch-button draw; any other size is treated as an encoder-button draw.
    /// The request is dropped when there is no profile state or the device is in wizard mode.
    /// </summary>
    private void RequestButtonDraw(PluginImageSize imageSize, String actionName, Boolean isAdjustment, String reason)
    {
        if (this.ApplicationProfile == null || _profileState == null)
        {
            Tracer.Verbose($"{StringResources.Lookup(85769)}{imageSize}{StringResources.Lookup(85879)}");
            return;
        }

        if (this.DeviceMode.IsWizardMode())
        {
            Tracer.Verbose($"{StringResources.Lookup(85769)}{imageSize}{StringResources.Lookup(85879)}");
            return;
        }
        
        if (PluginImageSize.Width90 == imageSize)
            this._renderer.RequestTouchButtonDraw(this._imageRotation, actionName, isAdjustment);
        else
            this._renderer.RequestEncoderButtonDraw(this._imageRotation, actionName, isAdjustment);
    }

    /// <summary>
    /// This is the single gate for renderer draws. It refuses without a profile state or in wizard
    /// mode, may replace the encoder page with the adjustment page, pushes the current state to the
    /// renderer, and switches the wheel tool when the wheel page is part of the request.
    /// </summary>
    private void RequestDraw(DrawFlags flags, String reason)
    {
        if (this.ApplicationProfile == null || _profileState == null)
        {
            Tracer.Verbose("Invalid device state");
            return;
        }

        if (this.DeviceMode.IsWizardMode())
        {
            Tracer.Verbose("Invalid device state");
            return;
        }

        // When the adjustment page is drawn instead, the EncoderPage bit is removed so the
        // renderer does not paint the encoder page over it. If EncoderPage was the only bit, flags
        // become None and the renderer call below is skipped.
        if (ShouldDrawAdjustmentPage() && this.DrawTouchButtonAdjustmentPage())
            flags &= ~DrawFlags.EncoderPage;
        if (flags != DrawFlags.None)
        {
            // The renderer gets the current state before each draw, because UpdateDynamicPages and
            // page changes change the state in place.
            this._renderer.UpdateProfileState(this, _profileState);
            var isTopProfileState = this.IsTopProfileState();
            this._renderer.RequestDraw(this._imageRotation, this.IsFunctionPressed(), this._buttonBarVisible, isTopProfileState, flags, reason);
        }

        // The wheel tool is switched after the draw request. ChangeWheelTool then issues its own
        // WheelToolChanged draw when it finds a tool for the new page.
        if (DrawFlags.WheelPage == (flags & DrawFlags.WheelPage))
            this.ChangeWheelTool();

        // Reads the flags as passed in, because it is called before the EncoderPage bit is
        // cleared.
        Boolean ShouldDrawAdjustmentPage()
        {
            if (!flags.HasFlag(DrawFlags.EncoderPage))
                return false;

            // The adjustment page is drawn only on Zalbevan50 layouts.
            if (!ProfileLayout20Extensions.IsZalbevan50Device(this.ApplicationProfile))
                return false;

            if (this.AlwaysShowLiveSEncoderPage)
                return true;

            // Without the always-show setting, the adjustment page replaces the encoder page only
            // when the touch page is not redrawn in the same request. For example, flags with
            // EncoderPage but no TouchPage return true here.
            return !flags.HasFlag(DrawFlags.TouchPage);
        }
    }

    /// <summary>Erases display contents and requests drawing of new full screenshot.</summary>
    public void RequestScreenshot() => this.RequestDraw(DrawFlags.Screenshot, "RequestScreenshot");
    
    /// <summary>
    /// The element type is cast to ProfileLayout20ItemType. Each branch updates the named element
    /// in the profile state and adds redraw flags only when the update reports a change. A type
    /// that matches no branch leaves the flags at None, and RequestDraw then draws nothing.
    /// </summary>
    protected override void OnApplicationProfileLayoutModified(Object elementType, String elementName)
    {
        if (elementType == null || String.IsNullOrEmpty(elementName))
            return;

        var redrawFlags = DrawFlags.None;
        var itemType = (ProfileLayout20ItemType)elementType;

        // Exact matches are checked before the HasFlag tests, so a combined flag value reaches
        // only the first branch it satisfies.
        if (ProfileLayout20ItemType.Workspace == itemType)
        {
            this.UpdateDynamicPages();
            if (this._profileState.UpdateWorkspace(elementName))
                redrawFlags |= DrawFlags.All;
        }
        else if (ProfileLayout20ItemType.TouchPage == itemType)
        {
            this.UpdateDynamicPages();
            if (this._profileState.UpdateTouchPage(elementName))
                redrawFlags |= DrawFlags.TouchPage;
        }
        else if (ProfileLayout20ItemType.EncoderPage == itemType)
        {
            this.UpdateDynamicPages();
            // On Zalbevan50 layouts the adjustment page is drawn at once, before the encoder page
            // itself is updated.
            this.DrawTouchButtonAdjustmentPage();
            if (this._profileState.UpdateEncoderPage(elementName))
                redrawFlags |= DrawFlags.EncoderPage;
        }
        else if (ProfileLayout20ItemType.WheelPage == itemType)
        {
            this.UpdateDynamicPages();
            if (this._profileState.UpdateWheelPage(elementName))
                redrawFlags |= DrawFlags.WheelPage;
        }
        else if (itemType.HasFlag(ProfileLayout20ItemType.RoundPage) || itemType.HasFlag(ProfileLayout20ItemType.SquarePage))
        {
            // Round and square pages carry only LED state, so only the LEDs are refreshed.
            this._profileState.UpdateLeds();
            redrawFlags |= DrawFlags.Leds;
        }
        else if (itemType.HasFlag(ProfileLayout20ItemType.Action))
        {
            // An action change is handled as an image change for that action name, which requests
            // its own draws, so the method returns before the final RequestDraw.
            this.OnPluginActionImageChanged(elementName, false);
            return;
        }
        else if (ProfileLayout20ItemType.TouchPageButton == itemType)
        {
            // An item type that contains the Action bit is caught by the branch above and never
            // reaches this one.
            this._profileState.UpdateLeds();
            this.UpdateDynamicPages();
            redrawFlags |= DrawFlags.All;
        }

        this.RequestDraw(redrawFlags, nameof(OnApplicationProfileLayoutModified));
    }

    protected override void OnPluginActionImageChanged(String actionName, Boolean affectsAllParameters)
    {
        // Nothing is redrawn over a Bluetooth connection or without a profile state.
        if (this._device.IsBluetoothConnection || this._profileState == null)
            return;

        // The parsed form is used only to test whether the name is already in
        // adjustment-as-command form.
        var actionString = new ActionString(actionName);

        // Check if this is an action of current top level profile state
        RedrawImage(actionName, affectsAllParameters);

        // Check if this is an "adjustment" action and convert it to command action
        if (!ServiceStrings.IsAdjustmentAsCommand(actionString))
        {
            // The adjustment-as-command name is redrawn too, so buttons bound to that form of the
            // action show the new image.
            actionName = ServiceHelpers.CreateAdjustmentAsCommandActionName(actionName);
            RedrawImage(actionName, false);
        }

        // Redraws the action itself and then every profile action that uses it as its template.
        void RedrawImage(String name, Boolean isAdjustment)
        {
            this.RequestRedraw(name, isAdjustment);

            // Redraw profile actions using this template
            if (this.ApplicationProfile != null)
                foreach (var action in this.ApplicationProfile.GetProfileActionsForTemplate(name))
                    this.RequestRedraw(action.Name, false);
        }
    }

    /// <summary>
    /// Drops the cached image, tells an adjustment-as-command state about the change, and then
    /// issues one draw request for each place the action is shown. One action can therefore cause
    /// several requests, for example a touch button and an LED page.
    /// </summary>
    private void RequestRedraw(String actionName, Boolean isAdjustment)
    {
        this.ImageCache.RemoveImage(actionName, isAdjustment);

        var asCommandManager = this._profileState as ProfileState20AdjustmentAsCommand;
        if (asCommandManager != null)
            asCommandManager.OnPluginActionImageChanged(actionName);

        // The `?.` with `== true` treats a missing page as "action not present". The same pattern
        // is used for the pages below.
        if (this._profileState.GetTouchPage()?.HasAction(DeviceControlActionType.Press, actionName, isAdjustment) == true)
            this.RequestButtonDraw(PluginImageSize.Width90, actionName, isAdjustment, $"RequestDraw: '{actionName}' IsAdjustment: '{isAdjustment}'");

        // On Zalbevan50 devices the encoder touch button is drawn directly; the generic
        // encoder-button request runs only when that direct draw did not happen.
        if (this._profileState.GetEncoderPage()?.HasAction(actionName, isAdjustment) == true && !this.DrawEncoderTouchButton(actionName))
            this.RequestButtonDraw(PluginImageSize.Width60, actionName, isAdjustment, $"RequestDraw: '{actionName}' IsAdjustment: '{isAdjustment}'");

        // Round and square pages have no per-button draw here, so any match redraws all button
        // LEDs.
        if (this._profileState.GetRoundPage()?.HasAction(actionName, isAdjustment) == true || this._profileState.GetSquarePage()?.HasAction(actionName, isAdjustment) == true)
            this.RequestDraw(DrawFlags.Buttons, $"RequestDraw: '{actionName}' IsAdjustment: '{isAdjustment}'");

        var toolGeneric = this.WheelTool as WheelToolGeneric;
        // Only generic wheel tools that list the action are redrawn, and tools of type
        // WheelToolAnalogClock are left out.
        if (toolGeneric != null && toolGeneric.HasAction(actionName) && !(this.WheelTool is WheelToolAnalogClock))
            this.RequestDraw(DrawFlags.WheelPage, $"RequestDraw: '{actionName}' IsAdjustment: '{isAdjustment}'");
    }

    /// <summary>
    /// Only the encoder page is checked, using the plain (non-adjustment) form of the name. The
    /// changed value is drawn straight on the encoder touch button when that is possible.
    /// </summary>
    protected override void OnPluginAdjustmentValueChanged(String actionName)
    {
        this.ImageCache.RemoveImage(actionName);

        if (this._profileState?.GetEncoderPage()?.HasAction(actionName, false) == true && !this.DrawEncoderTouchButton(actionName))
            this.RequestButtonDraw(PluginImageSize.Width60, actionName, false, $"Touchstrip button action '{actionName}' value changed, redraw");
    }

    /// <summary>
    /// Scans the touch page names and then the encoder page names of the current workspace. Each
    /// scan stops at its first page built from the given plugin page. The pages are rebuilt and
    /// redrawn only if at least one page matched.
    /// </summary>
    protected override void OnPluginDynamicPageActionsChanged(String dynamicPagePluginName, String dynamicPageName)
    {
        if (this._profileState == null)
            return;

        var redrawFlags = DrawFlags.None;
        foreach (var touchPageName in this._profileState.GetWorkspace().TouchPageNames)
        {
            if (this._profileState.GetTouchPage(touchPageName).IsDynamicPage(dynamicPagePluginName, dynamicPageName))
            {
                redrawFlags |= DrawFlags.TouchPage;
                break;
            }
        }

        foreach (var encoderPageName in this._profileState.GetWorkspace().EncoderPageNames)
        {
            if (this._profileState.GetEncoderPage(encoderPageName).IsDynamicPage(dynamicPagePluginName, dynamicPageName))
            {
                redrawFlags |= DrawFlags.EncoderPage;
                break;
            }
        }

        if (redrawFlags != DrawFlags.None)
        {
            this.UpdateDynamicPages();
            this.RequestDraw(redrawFlags, $"Plugin '{dynamicPagePluginName}' DynamicPageName '{dynamicPageName}' actions list changed");
        }
    }

    protected override void OnPluginDynamicFolderActionNamesChanged(String pluginName, String dynamicFolderName, DeviceControlType deviceControlTypes)
    {
        var profileState = this._profileState as ProfileState20DynamicFolder;
        // Only applies while the current state is a dynamic folder whose name matches, compared
        // without regard to case.
        if (profileState == null || !profileState.DynamicFolder.Name.EqualsNoCase(dynamicFolderName))
            return;

        var redrawFlags = DrawFlags.None;

        // Button and encoder flags can both be set, in which case both page sets are rebuilt and
        // both redrawn in one request.
        if (deviceControlTypes.HasFlag(DeviceControlType.BUTTON))
        {
            profileState.UpdateTouchPages();
            redrawFlags |= DrawFlags.TouchPage;
        }

        if (deviceControlTypes.HasFlag(DeviceControlType.ENCODER))
        {
            profileState.UpdateEncoderPages();
            redrawFlags |= DrawFlags.EncoderPage;
        }

        if (redrawFlags == DrawFlags.None)
            return;

        this.RequestDraw(redrawFlags, $"Plugin '{pluginName}' dynamic folder '{dynamicFolderName}' actions list changed");
    }

    /// <summary>
    /// Loading, unloading and status changes all redraw only the images of that plugin's actions.
    /// </summary>
    protected override void OnPluginLoaded(String pluginName) => this.RedrawPluginImages(pluginName);
    protected override void OnPluginUnloaded(String pluginName) => this.RedrawPluginImages(pluginName);
    protected override void OnPluginStatusChanged(PluginStatusMessage pluginStatusMessage) => this.RedrawPluginImages(pluginStatusMessage.PluginName);

    /// <summary>
    /// Removes the plugin's cached images and then requests draws only for controls on the current
    /// touch and encoder pages whose action belongs to the plugin. Touch buttons are redrawn by
    /// index and encoder buttons by action name.
    /// </summary>
    private void RedrawPluginImages(String pluginName)
    {
        if (this._profileState == null)
            return;

        this.ImageCache.RemoveImagesForPlugin(pluginName);

        var touchPage = this._profileState.GetTouchPage();
        for (var i = 0; i < touchPage.Controls.Length; i++)
            if (ServiceStrings.HasPluginName(new ActionString(touchPage.Controls[i].PressAction), pluginName))
                this._renderer.RequestTouchButtonDraw(this._imageRotation, i, false);

        var encoderPage = this._profileState.GetEncoderPage();
        for (var k = 0; k < encoderPage.Controls.Length; k++)
        {
            var control = encoderPage.Controls[k];
            // An encoder is matched by its rotate action, and by its press action only when the
            // rotate action is null.
            var encoderActionName = control.RotateAction ?? control.PressAction;
            if (ServiceStrings.HasPluginName(new ActionString(encoderActionName), pluginName))
                this._renderer.RequestEncoderButtonDraw(this._imageRotation, encoderActionName, false);
        }
    }

    /// <summary>
    /// Any change to a plugin's action list redraws everything, whichever kind of action was
    /// modified.
    /// </summary>
    protected override void OnPluginActionsChanged(String pluginName, Boolean commandsModified, Boolean adjustmentsModified) => this.RequestDraw(DrawFlags.All, $"Plugin '{pluginName}' actions list changed");

    protected override void OnPluginLanguageChanged()
    {
        // The cache is emptied so images are built again after a language change, then all images
        // are redrawn.
        this.ImageCache.Clear();
        this.RequestDraw(DrawFlags.Images, "Language changed, full redraw");
    }

    /// <summary>
    /// Locking or unlocking the application changes only LED state.
    /// </summary>
    protected override void OnApplicationLockChanged() => this.RequestDraw(DrawFlags.Leds, "Application lock/unlock, full redraw");

    /// <summary>
    /// Each adjustment now used by the contextual wheel is redrawn as an image change, with
    /// affectsAllParameters false.
    /// </summary>
    protected override void OnContextualWheelAdjustmentChanged(List<String> actionNames)
    {
        foreach (var actionName in actionNames)
            this.OnPluginActionImageChanged(actionName, false);
    }

    #endregion

    #region --- LCD brightness
    
    /// <summary>
    /// The renderer owns the brightness value; this state only forwards reads and writes.
    /// </summary>
    public Int32 GetLedBrightness() => this._renderer.GetLedBrightness();

    public void SetLedBrightness(Int32 percents)
    {
        // Setting the current value again, for example 50 when it is already 50, does nothing and
        // does not redraw.
        if (percents == this.GetLedBrightness())
            return;

        this._renderer.SetLedBrightness(percents);
        this.RequestDraw(DrawFlags.Buttons, $"LcdBrightness: {percents}");
    }
    
    #endregion

    #region --- Dynamic Pages
    
    /// <summary>
    /// Rebuilds the dynamic pages. It records the current workspace and pages, builds a new
    /// ProfileState20 from the same application, mode, profile and layout mode, fills each dynamic
    /// touch and encoder page with plugin actions and adds overflow pages, then restores the
    /// current pages. The result is copied into the live state under a lock. The wheel tool is
    /// stopped during the rebuild and restarted afterwards.
    /// </summary>
    private void UpdateDynamicPages()
    {
        var topWorkspace = _profileState.WorkspaceName;
        // The deep copies keep the names and dynamic identity of the current pages, for use after
        // the clone has replaced the layout.
        var topBtnPage = this._profileState.GetTouchPage().CreateDeepCopy(true);
        var topEncPage = this._profileState.GetEncoderPage().CreateDeepCopy(true);
        var topWheelPage = this._profileState.GetWheelPage().CreateDeepCopy(true);

        ProfileState20 cloned = null;
        // The live state object is the lock, and the same lock guards the copy back near the end
        // of this method.
        lock (this._profileState)
            cloned = new ProfileState20(this._evteFen, this._profileState.Application, this._profileState.ModeName, this._profileState.Profile, this._profileState.LayoutMode);

        // Stopped here and restarted only after UpdateWheelTools has matched the tools to the new
        // wheel pages.
        this.WheelTool?.Stop();

        ProfileLayoutMode20 layout = cloned.GetLayoutMode();
        // If the current workspace name is not in the cloned layout, the home workspace is filled
        // instead.
        ProfileLayoutWorkspace20 workspace = layout.GetWorkspace(topWorkspace) ?? layout.GetHomeWorkspace();

        {
            // pos is where the next search for a dynamic page begins. Overflow pages carry the
            // same dynamic name and plugin name, so IsDynamicPage2 is true for them as well. pos
            // is moved past each source page and each inserted overflow page so generated pages
            // are not filled again.
            var pos = 0;
            while (pos < workspace.TouchPageNames.Count)
            {
                // Update Touch Pages

                var plIndex = workspace.TouchPageNames.FindIndex(pos, (String name) => IsDynamicPage2(layout.GetTouchPage(name)));
                // No dynamic pages remain after pos.
                if (plIndex < 0)
                    break;
                pos = plIndex + 1;

                var touchPageName = workspace.TouchPageNames[plIndex];
                var touchPage = layout.GetTouchPage(touchPageName);

                // A page whose plugin supplies no button page is left as it is.
                if (this._evteFen.PluginManager.TryGetDynamicButtonPage(touchPage.DynamicPagePluginName, touchPage.DynamicPageName, out var dynamicPage))
                {
                    // Ends up as the last control whose press action is the go-back action, or -1.
                    // It is passed to every overflow page this source page creates.
                    var back_index = -1;
                    for (var i = 0; i < touchPage.Controls.Length; i++)
                    {
                        var pressAction = touchPage.Controls[i].PressAction;
                        if (!String.IsNullOrEmpty(pressAction) && new ActionString(pressAction).ActionName.EqualsNoCase("GoBackProfileActionName"))
                            back_index = i;
                    }

                    var actions = dynamicPage.GetActionNames(DeviceControlActionType.Press);
                    var newPage = touchPage;
                    var pageNum = 0;
                    var actionNum = 0;
                    // Each action goes into the next control with an empty press action, skipping
                    // controls that already have one. For example, with 4 controls where control 1
                    // is filled and 5 actions, actions go to controls 0, 2 and 3. Overflow page 1
                    // is then created, and the last two actions go into its first empty controls.
                    foreach (var action in actions)
                    {
                        while (true)
                        {
                            if (actionNum >= newPage.Controls.Length)
                            {
                                // An overflow page has the same number of controls and the same
                                // display name and dynamic identity as its source page. It is
                                // numbered 1, 2 and so on in creation order.
                                newPage = new ProfileLayoutButtonPage(touchPage.Controls.Length, touchPage.DisplayName, touchPage.DynamicPageName, touchPage.DynamicPagePluginName, back_index);
                                pageNum++;
                                newPage.DynamicPageNumber = pageNum;
                                layout.TouchPages.Add(newPage);
                                // Inserting at pos keeps the overflow pages right after their
                                // source page, in order. pos then moves past the inserted name.
                                workspace.TouchPageNames.InsertOrAdd(pos, newPage.Name);
                                actionNum = 0;

                                pos++;
                            }

                            // Only an empty control takes the action; otherwise the next control
                            // is tried.
                            if (String.IsNullOrEmpty(newPage.Controls[actionNum].PressAction))
                            {
                                newPage.Controls[actionNum].PressAction = action;
                                break;
                            }

                            actionNum++;
                        }
                    }
                }
            }
        }

        {
            var pos = 0;
            while (pos < workspace.EncoderPageNames.Count)
            {
                // Update Encoder Pages
                var plIndex = workspace.EncoderPageNames.FindIndex(pos, (String name) => IsDynamicPage2(layout.GetEncoderPage(name)));
                // Same filling as for touch pages, but each encoder control takes a matching pair
                // of rotate and press actions.
                if (plIndex < 0)
                    break;
                pos = plIndex + 1;

                var encoderPageName = workspace.EncoderPageNames[plIndex];
                var encoderPage = layout.GetEncoderPage(encoderPageName);

                if (this._evteFen.PluginManager.TryGetDynamicEncoderPage(encoderPage.DynamicPagePluginName, encoderPage.DynamicPageName, out var dynamicPage))
                {
                    // Arrays are taken so that the rotate and press actions can be paired by
                    // index.
                    var turnActions = dynamicPage.GetActionNames(DeviceControlActionType.Rotate).ToArray();
                    var pushActions = dynamicPage.GetActionNames(DeviceControlActionType.Press).ToArray();

                    // With unequal counts the actions cannot be paired, so a warning is logged and
                    // the page is left unfilled.
                    if (turnActions.Length != pushActions.Length)
                    {
                        Tracer.Warning($"Encoder plugin page '{dynamicPage}' returned different amount of Turn and Push actions ({turnActions.Length} vs {pushActions.Length}).");
                    }
                    else
                    {
                        var newPage = encoderPage;
                        var pageNum = 0;
                        var controlNum = 0;
                        var actionNum = 0;
                        // A control counts as free only when both its rotate and press actions are
                        // empty. For example, 3 pairs on a page with 2 empty controls fill both
                        // controls, and overflow page 1 takes the third pair.
                        while (actionNum < turnActions.Length)
                        {
                            while (true)
                            {
                                if (controlNum >= newPage.Controls.Length)
                                {
                                    newPage = new ProfileLayoutEncoderPage(encoderPage.Controls.Length, encoderPage.DisplayName, encoderPage.DynamicPageName, encoderPage.DynamicPagePluginName);
                                    pageNum++;
                                    newPage.DynamicPageNumber = pageNum;
                                    layout.EncoderPages.Add(newPage);
                                    workspace.EncoderPageNames.InsertOrAdd(pos, newPage.Name);
                                    controlNum = 0;

                                    pos++;
                                }

                                if (String.IsNullOrEmpty(newPage.Controls[controlNum].RotateAction) && String.IsNullOrEmpty(newPage.Controls[controlNum].PressAction))
                                {
                                    newPage.Controls[controlNum].RotateAction = turnActions[actionNum];
                                    newPage.Controls[controlNum].PressAction = pushActions[actionNum];
                                    break;
                                }

                                controlNum++;
                            }

                            actionNum++;
                        }
                    }
                }
            }
        }

        // Set pages back
        cloned.SetWorkspace(topWorkspace);

        // First tries the old touch page name. If the clone did not switch to that name and the
        // old page was dynamic, it looks for the page with the same dynamic name, plugin and page
        // number.
        cloned.ChangeTouchPage(topBtnPage.Name);
        if (!cloned.TouchPageName.EqualsNoCase(topBtnPage.Name) && IsDynamicPage2(topBtnPage))
        {
            foreach (var page in layout.TouchPages)
            {
                if (IsSameDynamicPage(topBtnPage, page))
                {
                    cloned.ChangeTouchPage(page.Name);
                    break;
                }
            }
        }

        // Same recovery for the encoder page, matched by dynamic identity when the name lookup
        // fails.
        cloned.ChangeEncoderPage(topEncPage.Name);
        if (!cloned.EncoderPageName.EqualsNoCase(topEncPage.Name) && IsDynamicPage2(topEncPage))
        {
            foreach (var page in layout.EncoderPages)
            {
                if (IsSameDynamicPage(topEncPage, page))
                {
                    cloned.ChangeEncoderPage(page.Name);
                    break;
                }
            }
        }

        // Wheel pages are never dynamic here, so the name alone is restored.
        cloned.ChangeWheelPage(topWheelPage.Name);

        // The filled clone replaces the live state's contents under the same lock used to read it
        // above.
        lock (this._profileState)
            this._profileState.CopyFrom(cloned);

        // The wheel tools are matched to the state's wheel pages before the active tool is started
        // again.
        this.UpdateWheelTools();
        this.WheelTool?.Start();
    }

    /// <summary>
    /// A page counts as dynamic only when it is not null and both its dynamic page name and plugin
    /// name are non-empty.
    /// </summary>
    internal static Boolean IsDynamicPage2<T>(ProfileLayoutPage<T> page) where T : ProfileLayoutControl
        => page != null && !String.IsNullOrEmpty(page.DynamicPageName) && !String.IsNullOrEmpty(page.DynamicPagePluginName);

    /// <summary>
    /// Two pages match when both are non-null, their dynamic page names and plugin names are equal
    /// ignoring case, and their page numbers are equal. A source page and its overflow page 1
    /// therefore differ only by number.
    /// </summary>
    internal static Boolean IsSameDynamicPage<T>(ProfileLayoutPage<T> page, ProfileLayoutPage<T> otherPage) where T : ProfileLayoutControl
    {
        if (page == null || otherPage == null)
            return false;

        return page.DynamicPageName.EqualsNoCase(otherPage.DynamicPageName)
            && page.DynamicPagePluginName.EqualsNoCase(otherPage.DynamicPagePluginName)
            && page.DynamicPageNumber == otherPage.DynamicPageNumber;
    }

    #endregion

    #region --- Button events

    /// <summary>
    /// Either function button is enough to select the alternate (function) actions.
    /// </summary>
    private Boolean IsFunctionPressed() => this._function1Pressed || this._function2Pressed;

    /// <summary>
    /// Only enqueues the event; ProcessButtonEvent handles it when the queue delivers it.
    /// </summary>
    private void OnButtonEvent(Object _, DeviceButtonEventArgs args) => this._buttonEventQueue.Enqueue(args);

    /// <summary>
    /// Button pipeline: a press resets the screen saver even when the event is ignored afterwards,
    /// and sync mode is handed off. System buttons then get first claim. After that, the action is
    /// looked up, the pad and encoder feedback is drawn, and the event goes to the generic-action
    /// rewrite, then the plugins. Only a plain press falls back to SendAction.
    /// </summary>
    private void ProcessButtonEvent(DeviceButtonEventArgs args)
    {
        var isPressEvent = args.IsPress();
        if (isPressEvent)
            this.ResetScreenSaver();

        if (this._profileState == null)
            return;

        if (this.DeviceMode.IsWizardMode())
            return;

        if (this.DeviceMode.IsSyncMode())
        {
            this.ProcessButtonEventInSyncMode(args);
            return;
        }

        var code = (Zalbevan2DeviceControlCode)args.ControlId;

        if (this.ProcessSystemButtons(code, args.EventType))
            return;

        if (isPressEvent)
            this.DrawEncoderTouchButton(code, true);

        if (!this.GetButtonAction(code, out var actionName, out var actionString))
            return;

        // Only Zalbevan60 draws pressed and released pad states; pad position is the offset from
        // Pad01.
        if (args.DidButtonStateChange() && this.DeviceInfo.Type.IsZalbevan60())
        {
            // The pad index is the offset from Pad01. For example, Pad01 gives 0 and Pad01+3 gives
            // 3.
            var pos = (Int32)code - (Int32)Zalbevan2DeviceControlCode.Pad01;
            this._renderer.RequestTouchButtonDraw(this._imageRotation, pos, isPressEvent);
        }

        // A long press shows the action-info overlay; for an encoder it shows the rotate action
        // instead of the press action.
        if (args.IsLongPress())
        {
            if (Zalbevan2DeviceControlCodeExtensions.IsEncoder(code))
            {
                var index = Zalbevan2DeviceControlCodeExtensions.GetEncoderIndex(code);
                actionName = this._profileState.GetEncoderPage()?.GetRotateAction(index, this.IsFunctionPressed());
            }

            this.ShowActionInfoOverlay(actionName, null);
        }

        // May replace actionString through ref, so the steps below use the rewritten action.
        if (this.TryExecuteGenericAction(args.IsPress(), args.IsLongPress(), args.IsRepeatPress(), args.IsRelease(), ref actionString))
            return;

        // Telemetry counts only the initial press, never the long press, repeat or release of the
        // same button.
        if (args.EventType == DeviceButtonEventType.Press)
            ServiceTelemetrySender.RegisterButtonClick(this.DeviceInfo, actionString, args.ControlId, this.ApplicationProfile.ApplicationName, this.ApplicationProfile.Name, -1);

        // The event carries the function-button modifier ids, so plugins can tell
        // function-modified presses apart.
        var buttonEvent = new DeviceButtonEvent2(args.TimeStamp, args.DeviceType, args.DeviceId, args.ControlId, this.GetModifierIds(), args.EventType, args.PressDuration);
        if (this.TryProcessButtonEvent(actionString, buttonEvent))
            return;

        // If no plugin took the event, only a press sends the action; long press, repeat and
        // release do not.
        if (args.IsPress())
            this.SendAction(actionString, 0);
    }

    /// <summary>
    /// Maps the control code to its page type and index, and takes that control's press action for
    /// the current function state. An unknown code logs a warning. An invalid or no-action string
    /// returns false with a null actionString, so callers only get usable actions.
    /// </summary>
    private Boolean GetButtonAction(Zalbevan2DeviceControlCode code, out String actionName, out ActionString actionString)
    {
        if (Zalbevan2DeviceControlCodeExtensions.IsEncoder(code))
            actionName = this._profileState.GetEncoderPage()?.GetPressAction(Zalbevan2DeviceControlCodeExtensions.GetEncoderIndex(code), this.IsFunctionPressed());
        else if (Zalbevan2DeviceControlCodeExtensions.IsRoundButton(code))
            actionName = this._profileState.GetRoundPage()?.GetPressAction(Zalbevan2DeviceControlCodeExtensions.GetRoundButtonIndex(code), this.IsFunctionPressed());
        else if (Zalbevan2DeviceControlCodeExtensions.IsSquareButton(code))
            actionName = this._profileState.GetSquarePage()?.GetPressAction(Zalbevan2DeviceControlCodeExtensions.GetSquareButtonIndex(code), this.IsFunctionPressed());
        else if (Zalbevan2DeviceControlCodeExtensions.IsPadButton(code))
            actionName = this._profileState.GetTouchPage()?.GetPressAction(Zalbevan2DeviceControlCodeExtensions.GetPadButtonIndex(code), this.IsFunctionPressed());
        else
        {
            actionName = null;
            actionString = null;
            Tracer.Warning($"{StringResources.Lookup(89726)}{code}");
            return false;
        }

        actionString = new ActionString(actionName);
        if (!actionString.IsValid || actionString.IsNoAction())
        {
            actionString = null;
            return false;
        }

        return true;
    }
  
    /// <summary>
    /// Returns true when the button was used for a system function and must not run its profile
    /// action. Repeat presses are never claimed. The Zalbevan20 path handles Menu, the function
    /// buttons, button-bar keys and the first round buttons.
    /// </summary>
    private Boolean ProcessSystemButtons(Zalbevan2DeviceControlCode code, DeviceButtonEventType eventType)
    {
        if (eventType.IsRepeatPress())
            return false;

        var isPress = eventType.IsPress();
        var isLongPress = eventType.IsLongPress();
        var isRelease = eventType.IsRelease();

        // Devices other than Zalbevan20 only use Button0: a long press toggles the
        // default-application lock and a release goes back.
        if (!this._device.Type.IsZalbevan20())
        {
            // On these devices, every other button passes straight on to the normal path.
            if (Zalbevan2DeviceControlCode.Button0 != code)
                return false;

            // The long press toggles between locking the default application and unlocking.
            if (isLongPress)
            {
                if (!_evteFen.StateManager.IsDefaultApplicationLocked(this._device.Type))
                    _evteFen.StateManager.LockDefaultApplication(this._device.Type);
                else
                    _evteFen.StateManager.UnlockApplication(this._device.Type);

                this._lockButtonHandled = true;
                return true;
            }

            // On Zalbevan50, Button0 is only used for the lock; its short press passes on as a
            // normal button.
            if (this._device.Type.IsZalbevan50())
                return false;

            // The release that ends a lock long press only clears the flag. A normal press and
            // release of Button0 calls GoBack.
            if (isRelease)
            {
                if (this._lockButtonHandled)
                    this._lockButtonHandled = false;
                else
                    this.GoBack();

                return true;
            }

            return false;
        }

        // Claimed here and remembered, so the later Menu release can close the button bar.
        if (isLongPress && Zalbevan2DeviceControlCode.Menu == code)
        {
            this._menuLongPressed = true;
            return true;
        }

        // Function state follows the physical button: a press sets the flag and a release clears
        // it. The change redraws the LEDs.
        if (eventType.DidButtonStateChange())
        {
            if (Zalbevan2DeviceControlCode.Function1 == code)
            {
                this._function1Pressed = isPress;
                this.UpdateFunctionButtons();
                this.RequestDraw(DrawFlags.Leds, StringResources.Lookup(89651));
                return true;
            }

            if (Zalbevan2DeviceControlCode.Function2 == code)
            {
                this._function2Pressed = isPress;
                this.UpdateFunctionButtons();
                this.RequestDraw(DrawFlags.Leds, StringResources.Lookup(89801));
                return true;
            }
        }

        if (this._buttonBarVisible || this._buttonBarUsed)
        {
            // Button0 to Button7 give offsets 0 to 7.
            if (code >= Zalbevan2DeviceControlCode.Button0 && code <= Zalbevan2DeviceControlCode.Button7)
            {
                var offset = (Int32)code - (Int32)Zalbevan2DeviceControlCode.Button0;
                // With Function1 held the button sends F1 plus the offset, so Button3 sends F4.
                // With Function2 held it sends F9 plus the offset, so Button7 sends F16. These
                // cases return before _buttonBarUsed is flipped.
                if (this._function1Pressed)
                {
                    SendKeyboardShortcut(VirtualKeyCode.VK_F1 + offset);
                    return true;
                }

                if (this._function2Pressed)
                {
                    SendKeyboardShortcut(VirtualKeyCode.VK_F9 + offset);
                    return true;
                }

                // Without a function button the offset picks a fixed key. Escape, Tab, Apps and
                // Enter are sent as shortcuts on press. Control, Shift, Alt (VK_MENU) and the left
                // Windows key are sent down on press and up on release, so they stay held while
                // the button is held.
                switch (offset)
                {
                    case 0:
                        SendKeyboardShortcut(VirtualKeyCode.VK_ESCAPE);
                        break;
                    case 1:
                        SendKeyboardEvent(VirtualKeyCode.VK_CONTROL);
                        break;
                    case 2:
                        SendKeyboardEvent(VirtualKeyCode.VK_SHIFT);
                        break;
                    case 3:
                        SendKeyboardEvent(VirtualKeyCode.VK_MENU);
                        break;
                    case 4:
                        SendKeyboardEvent(VirtualKeyCode.VK_LWIN);
                        break;
                    case 5:
                        SendKeyboardShortcut(VirtualKeyCode.VK_TAB);
                        break;
                    case 6:
                        // The Apps key is sent only on Windows. On other systems nothing is sent,
                        // but the button is still claimed.
                        if (Helpers.IsWindows())
                            SendKeyboardShortcut(VirtualKeyCode.VK_APPS);
                        break;
                    case 7:
                        SendKeyboardShortcut(VirtualKeyCode.VK_RETURN);
                        break;
                }

                // Flipped after every handled button-bar event that reaches this point, whatever
                // its type.
                this._buttonBarUsed = !this._buttonBarUsed;
                return true;
            }
        }

        // A Menu event that is not a press and not a long press, which returned above, hides the
        // visible bar when it was used or Menu was long-pressed. Otherwise the Menu event passes
        // on to the normal path.
        if (!isPress && Zalbevan2DeviceControlCode.Menu == code)
        {
            if (this._buttonBarVisible && (this._buttonBarUsed || this._menuLongPressed))
            {
                this._buttonBarVisible = false;
                this._menuLongPressed = false;
                this.RequestDraw(DrawFlags.Leds, "Button bar status changed");
                return true;
            }

            return false;
        }

        // The remaining system buttons act only on press.
        if (!isPress)
            return false;

        // Round buttons are addressed by their offset from RoundButton01. Offsets 0, 2 and 3 are
        // claimed, and all others pass on.
        switch ((Int32)code - (Int32)Zalbevan2DeviceControlCode.RoundButton01)
        {
            case 0:
                // Function1 locks the default application, Function2 toggles
                // follow-active-application mode, and with neither held the button goes back.
                if (this._function1Pressed)
                    this._evteFen.StateManager.LockDefaultApplication(this._device.Type);
                else if (this._function2Pressed)
                {
                    var active = _evteFen.StateManager.GetFollowActiveApplicationMode(this._device.Type);
                    _evteFen.StateManager.SetFollowActiveApplicationMode(this._device.Type, !active);
                }
                else
                    this.GoBack();

                return true;
            case 2:
                // With a function button held, it opens or closes the button-bar folder; otherwise
                // it only shows or hides the bar.
                if (this.IsFunctionPressed())
                    ToggleButtonBarFolder();
                else
                    SetButtonBarVisible(!this._buttonBarVisible);
                return true;
            case 3:
                // Sends Backspace with a function button held and Space without one.
                SendKeyboardShortcut(this.IsFunctionPressed() ? VirtualKeyCode.VK_BACK : VirtualKeyCode.VK_SPACE);
                return true;
            default:
                return false;
        }

        // Sends key down on press and key up on release. Other event types send nothing.
        void SendKeyboardEvent(VirtualKeyCode key)
        {
            if (isPress)
                _nativeMethods.SendKeyboardEvent(true, key, ModifierKey.None);
            else if (isRelease)
                _nativeMethods.SendKeyboardEvent(false, key, ModifierKey.None);
        }

        // Shortcuts are sent only on press, so releases and long presses send nothing.
        void SendKeyboardShortcut(VirtualKeyCode key)
        {
            if (isPress)
                _nativeMethods.SendKeyboardShortcut(key, ModifierKey.None);
        }

        // Redraws the LEDs only when the visibility actually changes.
        void SetButtonBarVisible(Boolean visible)
        {
            if (this._buttonBarVisible != visible)
            {
                this._buttonBarVisible = visible;
                this.RequestDraw(DrawFlags.Leds, StringResources.Lookup(71776));
            }
        }

        // If the current state is the folder whose name is the looked-up resource string, it hides
        // the bar and goes back out of the folder. Otherwise it shows the bar and asks the generic
        // plugin to open that folder.
        void ToggleButtonBarFolder()
        {
            var folderState = this._profileState as ProfileState20Folder;
            if (folderState != null && folderState.CommandFolder.Name.EqualsNoCase(StringResources.Lookup(71688)))
            {
                SetButtonBarVisible(false);
                this.GoBack();
                return;
            }

            SetButtonBarVisible(true);
            this.SendAction(new ActionString(CommonStrings.GenericPluginName, StringResources.Lookup(71738), StringResources.Lookup(71688)), 0);
        }
    }

    /// <summary>
    /// Function1 adds bit 1 and Function2 adds an embedded value, combined with OR. With both held
    /// the result is 1 OR that value, and with neither it is 0.
    /// </summary>
    private Int32 GetModifierIds() => (this._function1Pressed ? 1 : 0) | (this._function2Pressed ? EmbeddedData.GetIntValue(9) : 0);

    #endregion

    #region --- Encoder events
    
    /// <summary>
    /// Only enqueues the event; ProcessEncoderEvent handles it when the queue delivers it.
    /// </summary>
    private void OnEncoderEvent(Object _, DeviceEncoderEventArgs args) => this._encoderEventQueue.Enqueue(args);

    /// <summary>
    /// Every rotation resets the screen saver. The wheel uses the contextual-wheel adjustment when
    /// there is one and otherwise feeds the active wheel tool. Other encoders use the rotate action
    /// at their index on the encoder page. The action goes to the plugins first, and is sent with
    /// the click count as its diff only if they do not handle it.
    /// </summary>
    private void ProcessEncoderEvent(DeviceEncoderEventArgs args)
    {
        this.ResetScreenSaver();

        if (this._profileState == null)
            return;

        if (this.DeviceMode.IsWizardMode())
            return;

        var encoderEvent = new DeviceEncoderEvent(args.TimeStamp, args.DeviceType, args.DeviceId, args.ControlId, this.GetModifierIds(), args.Clicks);
        var code = (Zalbevan2DeviceControlCode)args.ControlId;

        String encoderActionName = null;
        var adjustmentIndex = -1;
        if (code == Zalbevan2DeviceControlCode.Wheel)
        {
            // With no contextual adjustment, the wheel belongs to the wheel tool, which gets the
            // raw encoder event. The telemetry and the encoder-button draw below are skipped in
            // that case.
            if (!this._evteFen.ContextualWheel.TryGetAdjustment(out var adjustmentName, out adjustmentIndex))
            {
                this.WheelTool?.ProcessEncoderEvent(encoderEvent);
                return;
            }

            encoderActionName = adjustmentName;
        }
        else
        {
            // adjustmentIndex stays -1 for ordinary encoders and is passed on to SendAction as it
            // is.
            encoderActionName = this._profileState.GetEncoderPage()?.GetRotateAction(Zalbevan2DeviceControlCodeExtensions.GetEncoderIndex(code), this.IsFunctionPressed());
        }

        if (encoderActionName != null)
        {
            var actionString = new ActionString(encoderActionName);
            ServiceTelemetrySender.RegisterEncoderRotation(this.DeviceInfo, actionString, args.ControlId, args.Clicks, this.ApplicationProfile.ApplicationName, this.ApplicationProfile.Name, -1);
            if (!this.TryProcessEncoderEvent(actionString, encoderEvent))
                this.SendAction(actionString, args.Clicks, adjustmentIndex);
        }

        // Draws the encoder touch button as not pressed after each rotation. On Zalbevan50 layouts
        // only Encoder1 and Encoder2 are drawn.
        this.DrawEncoderTouchButton(code, false);
    }
  
    #endregion

    #region --- Touch events
    
    /// <summary>
    /// Only enqueues the event; ProcessTouchEvent handles it when the queue delivers it.
    /// </summary>
    private void OnTouchEvent(Object _, DeviceTouchEventArgs args) => this._touchEventQueue.Enqueue(args);

    /// <summary>
    /// Touch pipeline: the screen saver is reset only on TouchUp. Wheel coordinates are remapped
    /// for the rotation, and sync mode is handed off. The wheel is handled next. For the touch
    /// screen, swipes change pages and a double tap sends the encoder press action. A touch on a
    /// button has its event type adjusted for press tracking and is then dispatched by type.
    /// </summary>
    private void ProcessTouchEvent(DeviceTouchEventArgs args)
    {
        var eventType = args.EventType;
        if (eventType == DeviceTouchEventType.TouchUp)
            this.ResetScreenSaver();

        if (this._profileState == null)
            return;

        if (this.DeviceMode.IsWizardMode())
            return;

        // Built from the raw device coordinates. The remapped values below are used only for local
        // decisions and for sync mode.
        var touchEvent = new DeviceTouchEvent(args.TimeStamp, args.DeviceType, args.DeviceId, args.ControlId, this.GetModifierIds(), eventType, args.FingerNumber, args.X, args.Y, args.DeltaX, args.DeltaY);
        var code = (Zalbevan2DeviceControlCode)args.ControlId;
        var x = args.X;
        var y = args.Y;
        var deltaX = args.DeltaX;
        var deltaY = args.DeltaY;

        // Only the wheel surface follows the image rotation, and size is the edge length used to
        // mirror coordinates. At Rotation90, (x, y) becomes (y, size − x). For example, (10, 20)
        // becomes (20, size − 10), and the deltas are rotated the same way.
        if (code == Zalbevan2DeviceControlCode.Wheel && this._imageRotation != BitmapRotation.Rotation0)
        {
            var size = EmbeddedData.GetIntValue(86);
            switch (this._imageRotation)
            {
                case BitmapRotation.Rotation90:
                    x = args.Y;
                    y = size - args.X;
                    deltaX = args.DeltaY;
                    deltaY = -args.DeltaX;
                    break;
                case BitmapRotation.Rotation180:
                    x = size - args.X;
                    y = size - args.Y;
                    deltaX = -args.DeltaX;
                    deltaY = -args.DeltaY;
                    break;
                case BitmapRotation.Rotation270:
                    x = size - args.Y;
                    y = args.X;
                    deltaX = -args.DeltaY;
                    deltaY = args.DeltaX;
                    break;
            }
        }

        if (this.DeviceMode.IsSyncMode())
        {
            this.OnTouchEventInSyncMode(code, eventType, x, y, deltaX, deltaY, touchEvent);
            return;
        }

        if (code == Zalbevan2DeviceControlCode.Wheel)
        {
            // A horizontal swipe changes the wheel page by the negated horizontal delta, unless
            // the tool is locked and no function button is held. A successful change switches the
            // tool and vibrates.
            if (eventType == DeviceTouchEventType.Swipe && (!this.WheelToolLocked || this.IsFunctionPressed()))
            {
                if (this._profileState.ChangeWheelPage(-deltaX))
                {
                    this.ChangeWheelTool();
                    this.Vibrate(-1);
                }

                return;
            }

            // A locked tool with a function button held ignores every event except vertical
            // swipes. Horizontal swipes were already taken above.
            if (this.WheelToolLocked && this.IsFunctionPressed() && eventType != DeviceTouchEventType.VerticalSwipe)
                return;

            this.WheelTool?.ProcessTouchEvent(touchEvent);
            return;
        }

        if (code != Zalbevan2DeviceControlCode.TouchScreen)
            return;

        // The device's own TouchDown is ignored. The press state is instead derived from Touch
        // events in the tracking below.
        if (eventType == DeviceTouchEventType.TouchDown)
            return;

        // A held button gets its TouchUp before the touch page changes under it.
        if (eventType == DeviceTouchEventType.Swipe)
        {
            ReleasePressedTouchButton();
            if (this._profileState.ChangeTouchPage(-deltaX))
            {
                this.RequestDraw(DrawFlags.TouchPageChanged, StringResources.Lookup(87039));
                this.SendStateChangedEvent();
            }

            return;
        }

        // A vertical swipe changes the encoder page. On Zalbevan50 layouts the adjustment page is
        // drawn instead of the encoder-page draw, and it is redrawn even when the page did not
        // change.
        if (eventType == DeviceTouchEventType.VerticalSwipe)
        {
            ReleasePressedTouchButton();
            if (this._profileState.ChangeEncoderPage(-deltaY))
            {
                if (!this.DrawTouchButtonAdjustmentPage())
                    this.RequestDraw(DrawFlags.EncoderPageChanged, StringResources.Lookup(87102));

                this.SendStateChangedEvent();
                return;
            }

            this.DrawTouchButtonAdjustmentPage();
            return;
        }

        // A double tap on an encoder area sends that encoder's press action and vibrates. It then
        // continues, so a touch button at the same point is still handled below.
        if (eventType == DeviceTouchEventType.DoubleTap)
        {
            var encoderPressActionName = this._profileState.GetEncoderPressActionName(x, y);
            if (!String.IsNullOrEmpty(encoderPressActionName))
            {
                this.SendAction(encoderPressActionName, 0);
                this.Vibrate(-1);
            }
        }

        // Touches that are not on a touch button stop here.
        if (!this._profileState.TryGetTouchButtonIndex(x, y, out var index))
            return;

        // Press tracking: the first Touch on a button becomes TouchDown and records its index. For
        // example, a finger that lands on button 2 gives TouchDown for 2. Sliding to button 5
        // sends TouchUp to button 2 and TouchDown to 5. Lifting gives TouchUp and resets the index
        // to -1. Touch on the same button stays Touch.
        if (eventType == DeviceTouchEventType.Touch || eventType == DeviceTouchEventType.TouchUp)
        {
            if (this._pressedTouchButtonIndex >= 0)
            {
                if (eventType == DeviceTouchEventType.TouchUp)
                {
                    this._pressedTouchButtonIndex = -1;
                }
                else if (this._pressedTouchButtonIndex != index)
                {
                    SendTouchEventToPressedButton(DeviceTouchEventType.TouchUp);
                    this._pressedTouchButtonIndex = index;
                    if (eventType == DeviceTouchEventType.Touch)
                        eventType = DeviceTouchEventType.TouchDown;
                }
            }
            else
            {
                this._pressedTouchButtonIndex = index;
                if (eventType == DeviceTouchEventType.Touch)
                    eventType = DeviceTouchEventType.TouchDown;
            }
        }

        // The event is rebuilt only when its type changed. It keeps the raw coordinates and
        // deltas.
        if (eventType != args.EventType)
            touchEvent = new DeviceTouchEvent(args.TimeStamp, args.DeviceType, args.DeviceId, args.ControlId, this.GetModifierIds(), eventType, args.FingerNumber, args.X, args.Y, args.DeltaX, args.DeltaY);

        var actionString = GetTouchButtonActionString();
        // Telemetry is keyed to the device's original Touch type, before any conversion to
        // TouchDown.
        if (args.EventType == DeviceTouchEventType.Touch)
            ServiceTelemetrySender.RegisterButtonClick(this.DeviceInfo, actionString, args.ControlId, this.ApplicationProfile.ApplicationName, this.ApplicationProfile.Name, -1);

        // Can replace actionString by ref; TouchUp counts as the release, and touch never reports
        // repeats.
        if (this.TryExecuteGenericAction(eventType.IsPress(), eventType.IsLongPress(), false, eventType.IsTouchUp(), ref actionString))
            return;

        // Continued contact on the same button goes only to the plugins and sends no action.
        if (eventType == DeviceTouchEventType.Touch)
        {
            if (!this.ShouldIgnoreTouchEvent(index))
                TryProcessTouchButtonAction(actionString);
            return;
        }

        // TouchDown draws the button pressed and offers the event to the plugins. If they do not
        // handle it and the button has an action, the device vibrates; the action itself is not
        // sent on touch-down.
        if (eventType == DeviceTouchEventType.TouchDown)
        {
            if (this.ShouldIgnoreTouchEvent(index))
                return;

            this._renderer.RequestTouchButtonDraw(this._imageRotation, index, true);
            if (!TryProcessTouchButtonAction(actionString) && actionString != null)
                this.Vibrate(-1);
            return;
        }

        // TouchUp draws the button released and offers the event to the plugins, without any
        // fallback action.
        if (eventType == DeviceTouchEventType.TouchUp)
        {
            if (this.ShouldIgnoreTouchEvent(index))
                return;

            this._renderer.RequestTouchButtonDraw(this._imageRotation, index, false);
            TryProcessTouchButtonAction(actionString);
            return;
        }

        // Taps go to the plugins first and are sent as an action only when unhandled and the
        // button has one.
        if (eventType == DeviceTouchEventType.Tap || eventType == DeviceTouchEventType.DoubleTap)
        {
            if (this.ShouldIgnoreTouchEvent(index))
                return;

            if (!TryProcessTouchButtonAction(actionString) && actionString != null)
                this.SendAction(actionString, 0);
            return;
        }

        // If no plugin takes the long press, it shows the button's press action, or else the
        // encoder press action at the point, together with the encoder rotate action there.
        if (eventType == DeviceTouchEventType.LongPress)
        {
            if (this.ShouldIgnoreTouchEvent(index))
                return;

            if (!TryProcessTouchButtonAction(actionString))
                this.ShowActionInfoOverlay(GetTouchButtonPressAction() ?? this._profileState.GetEncoderPressActionName(x, y), this._profileState.GetEncoderRotateActionName(x, y));
            return;
        }

        // Any other event type goes only to the plugins.
        if (this.ShouldIgnoreTouchEvent(index))
            return;

        TryProcessTouchButtonAction(actionString);

        // Sends TouchUp to the held button and clears the tracked index.
        void ReleasePressedTouchButton()
        {
            if (this._pressedTouchButtonIndex >= 0)
            {
                SendTouchEventToPressedButton(DeviceTouchEventType.TouchUp);
                this._pressedTouchButtonIndex = -1;
            }
        }

        // The synthetic event uses the TouchScreen control id, no modifiers, and the current
        // event's coordinates. Nothing is sent if the held button has no press action.
        void SendTouchEventToPressedButton(DeviceTouchEventType type)
        {
            if (!this._profileState.TryGetTouchButton(this._pressedTouchButtonIndex, out var button))
                return;

            if (String.IsNullOrEmpty(button.PressAction))
                return;

            var pressedEvent = new DeviceTouchEvent(args.TimeStamp, args.DeviceType, args.DeviceId, (Int32)Zalbevan2DeviceControlCode.TouchScreen, 0, type, args.FingerNumber, args.X, args.Y, args.DeltaX, args.DeltaY);
            this.TryProcessTouchEvent(new ActionString(button.PressAction), pressedEvent);
        }

        // Looks up the press action of the touched button, or null when the index has no button.
        String GetTouchButtonPressAction() => this._profileState.TryGetTouchButton(index, out var button) ? button.PressAction : null;

        ActionString GetTouchButtonActionString()
        {
            var pressAction = GetTouchButtonPressAction();
            // A no-action string becomes null, so TryProcessTouchButtonAction falls back to the
            // encoder press action at the point.
            return ActionString.IsNoAction(pressAction) ? null : new ActionString(pressAction);
        }

        // Offers touchEvent, which may have been rebuilt above, to the plugins. With no button
        // action, the encoder press action at x, y is used. Returns false when there is no action
        // at all.
        Boolean TryProcessTouchButtonAction(ActionString buttonAction)
        {
            if (buttonAction == null)
                buttonAction = this._profileState.GetEncoderPressActionString(x, y);

            if (buttonAction != null)
                return this.TryProcessTouchEvent(buttonAction, touchEvent);

            return false;
        }
    }

    /// <summary>
    /// Only applies on Zalbevan50 layouts with the always-show setting active. There, position 0
    /// and one position taken from embedded data are ignored, and all other positions are handled
    /// normally.
    /// </summary>
    private Boolean ShouldIgnoreTouchEvent(Int32 touchPagePos)
    {
        if (ProfileLayout20Extensions.IsZalbevan50Device(this.ApplicationProfile))
        {
            if (this.AlwaysShowLiveSEncoderPage)
            {
                if (0 == touchPagePos)
                    return true;

                return EmbeddedData.GetIntValue(19) == touchPagePos;
            }
        }

        return false;
    }

    /// <summary>
    /// Builds the overlay text with the encoder action on the first line and the local action below
    /// it. The image is taken from the last named action. For example, a local action shown as
    /// "Play" and an encoder action shown as "Volume" give "Volume\nPlay" with the encoder action's
    /// image. When both are no-action nothing is shown.
    /// </summary>
    private void ShowActionInfoOverlay(String localString, String encoderString = null)
    {
        var actionName = "";
        var text = "";

        if (!ActionString.IsNoAction(localString))
        {
            actionName = localString;
            text = GetActionDisplayName();
        }

        if (!ActionString.IsNoAction(encoderString))
        {
            actionName = encoderString;
            if (!String.IsNullOrEmpty(text))
                text = "\n" + text;

            text = GetActionDisplayName() + text;
        }

        if (String.IsNullOrEmpty(text))
            return;

        // The image is sized for a touch button, whichever control the action came from.
        var buttonPressImage = ApplicationProfileImages.GetActionImageAndResize(this._evteFen, this._profileState, actionName, PluginImageSize.Width90);
        this.ShowOverlay(text, buttonPressImage, null, ZalbevanOverlaySecondaryIcon.Info, null, null);

        // Reads the captured actionName at call time, so each call names whichever action was
        // assigned just before it. A profile action's display name is preferred, and otherwise the
        // display name is looked up with a default string.
        String GetActionDisplayName()
        {
            if (this.TryGetProfileAction(new ActionString(actionName), out var profileAction))
                return profileAction.DisplayName;

            return ApplicationProfileImages.GetActionDisplayName(this._evteFen, this.ApplicationProfile, actionName, PluginImageSize.None, StringResources.Lookup(71909));
        }
    }

    /// <summary>
    /// Acts only on generic-plugin actions during a press, long press, repeat or release. On a long
    /// press it swaps the folder actions for their open-folder forms through ref, and the caller
    /// continues with the swapped action.
    /// </summary>
    private Boolean TryExecuteGenericAction(Boolean isPress, Boolean isLongPress, Boolean isRepeatPress, Boolean isRelease, ref ActionString actionString)
    {
        if (actionString == null || !ServiceStrings.IsGenericPlugin(actionString))
            return false;

        if (!isPress && !isLongPress && !isRepeatPress && !isRelease)
            return false;

        if (isLongPress)
        {
            if (actionString.ActionName.Equals("CommandFolderProfileActionName"))
                actionString = new ActionString(actionString.PluginName, "OpenFolderProfileActionName", null);
            else if (actionString.ActionName.Equals("EncoderAdjustmentFolderProfileActionName"))
                actionString = new ActionString(actionString.PluginName, "OpenEncoderAdjustmentFolderProfileActionName", null);
        }

        return false;
    }
    #endregion

    #region --- Encoder buttons

    /// <summary>
    /// The renderer draws encoder touch buttons and the adjustment page itself only on Zalbevan50
    /// layouts outside wizard mode.
    /// </summary>
    private Boolean IsLiveSDeviceDrawing()
    {
        if (ProfileLayout20Extensions.IsZalbevan50Device(this.ApplicationProfile))
            return this.DeviceMode.IsWizardMode() != true;

        return false;
    }

    /// <summary>
    /// When Encoder button was pressed and always show LiveS page is enabled, forces loading of encoder page for LiveS button draw
    /// </summary>
    public Boolean AlwaysShowLiveSEncoderPage
    {
        // The setting applies only to the top profile state. Inside a pushed state such as a
        // folder it reads as false.
        get
        {
            var alwaysShow = ZalbevanSettings.Instance.GetAlwaysShowEncoderPage();
            if (alwaysShow)
                return this.IsTopProfileState();
            return false;
        }
    }

    /// <summary>Draws Encoder Touch Button from plugin</summary>
    /// <param name="actionName">Action name</param>
    private Boolean DrawEncoderTouchButton(String actionName)
    {
        // Checks the rotate action of encoder 0 and then encoder 1. It returns true as soon as one
        // matches and is drawn, so callers can skip the generic encoder-button request.
        if (!this.IsLiveSDeviceDrawing())
            return false;

        var encoderPage = this._profileState?.GetEncoderPage();
        if (encoderPage != null)
        {
            if (this.DrawEncoderRotateButton(0, actionName, encoderPage))
                return true;

            return this.DrawEncoderRotateButton(1, actionName, encoderPage);
        }

        return false;
    }

    /// <summary>Draws Encoder Touch Button for encoder from plugin</summary>
    /// <param name="encoder">Index of encoder to redraw</param>
    /// <param name="actionName">Action name</param>
    /// <param name="encoderPage">Current encoder profile page</param>
    /// <returns>'true' if draw was issued, 'false' otherwise</returns>
    private Boolean DrawEncoderRotateButton(Int32 encoder, String actionName, ProfileLayoutEncoderPage encoderPage)
    {
        // Only the rotate action is compared, ignoring case; a press-only match does not draw
        // here.
        if (encoderPage.GetAction(encoder, DeviceControlActionType.Rotate).EqualsNoCase(actionName))
        {
            this._renderer.DrawEncoderTouchButton(this._imageRotation, encoder, false);
            return true;
        }

        return false;
    }

    /// <summary>Draws Encoder Touch Button for LiveS</summary>
    /// <param name="code">Encoder type</param>
    /// <param name="isPressed">Show as pressed button, when encoder is in rotating mode</param>
    private Boolean DrawEncoderTouchButton(Zalbevan2DeviceControlCode code, Boolean isPressed)
    {
        // Encoder1 maps to index 0 and Encoder2 to index 1. Other codes, and devices other than
        // Zalbevan50, return false without drawing.
        if (this.IsLiveSDeviceDrawing())
        {
            if (Zalbevan2DeviceControlCode.Encoder1 == code || Zalbevan2DeviceControlCode.Encoder2 == code)
            {
                this._renderer.DrawEncoderTouchButton(this._imageRotation, (Int32)code - (Int32)Zalbevan2DeviceControlCode.Encoder1, isPressed);
                return true;
            }
        }

        return false;
    }
    #endregion

    #region --- Touchstrip action rotary switching

    /// <summary>Draws Touch Button adjustment page</summary>
    private Boolean DrawTouchButtonAdjustmentPage()
    {
        // Returns true whenever the page was drawn, which tells RequestDraw and the swipe handler
        // to skip the normal encoder-page draw.
        if (IsLiveSDeviceDrawing())
        {
            this._renderer.DrawTouchButtonAdjustmentPage(this._imageRotation);
            return true;
        }

        return false;
    }
    #endregion

    #region --- DynamicFolder

    /// <summary>
    /// Tries to build an adjustment-as-command state for the adjustment. If that works it is pushed
    /// on top of the current state and its images are drawn; otherwise nothing changes.
    /// </summary>
    protected override void OnContextualWheelAdjustmentFallback(String adjustmentName)
    {
        ProfileState20AdjustmentAsCommand atcManager;
        if (!ProfileState20AdjustmentAsCommand.TryCreate(_evteFen, this, adjustmentName, out atcManager))
            return;

        this.PushProfileState(atcManager);
        RequestDraw(DrawFlags.Images, "Contextual wheel in touchstrip dynamic folder");
    }
    
    #endregion

    #region --- Profile state

    /// <summary>
    /// Outside sync mode it reports success without doing anything. In sync mode it applies the
    /// application and mode first and then the workspace and pages.
    /// </summary>
    public Boolean Synchronize(SupportedApplication application, String profileName, String modeName, String workspaceName, String touchPageName, String encoderPageName, String wheelPageName)
    {
        if (!this.DeviceMode.IsSyncMode())
            return true;

        this.OnApplicationStateChanged(application, modeName);
        return this.ChangeWorkspace(modeName, workspaceName, touchPageName, encoderPageName, wheelPageName);
    }

    public Boolean ChangeWorkspace(String applicationName, String profileName, String modeName, String workspaceName, String touchPageName, String encoderPageName, String wheelPageName)
    {
        // Refuses unless the application, profile and mode all match the current ones, ignoring
        // case. A null current value counts as a mismatch.
        if (this.Application?.Name.EqualsNoCase(applicationName) != true ||
            this.ApplicationProfile?.Name.EqualsNoCase(profileName) != true ||
            this.ModeName?.EqualsNoCase(modeName) != true)
            return false;

        return this.ChangeWorkspace(this.ModeName, workspaceName, touchPageName, encoderPageName, wheelPageName);
    }

    /// <summary>
    /// In the same mode the workspace and pages change in place, and LEDs are always added to the
    /// redraw. If nothing changed it returns false. For another mode, the native plugin must know
    /// the mode. The state for that mode is then fetched or created, set up and activated, and the
    /// plugin is switched to the mode.
    /// </summary>
    private Boolean ChangeWorkspace(String modeName, String workspaceName, String touchPageName = null, String encoderPageName = null, String wheelPageName = null)
    {
        // The workspace's activation actions run on a long-running task, so sending them does not
        // block the caller. The action list is read before the task starts, and empty entries are
        // skipped.
        void ExecuteActivateActions(ProfileState20 state)
        {
            var activationActions = state.GetWorkspace().ActivationActions;
            Helpers.StartNewTask(() =>
            {
                foreach (var action in activationActions)
                {
                    if (String.IsNullOrEmpty(action))
                        continue;

                    this.SendAction(new ActionString(action), 0);
                }
            }, TaskCreationOptions.LongRunning);
        }

        if (modeName.IsNullOrEmpty() || workspaceName.IsNullOrEmpty())
            return false;

        if (this._profileState.IsSameMode(modeName))
        {
            var redrawFlags = this.ChangeWorkspace(this._profileState, workspaceName, out var workspaceChanged, touchPageName, encoderPageName, wheelPageName);
            if (redrawFlags == DrawFlags.None)
                return false;

            redrawFlags |= DrawFlags.Leds;

            // A changed workspace needs its dynamic pages rebuilt and its activation actions run
            // before the draw; a page-only change just redraws.
            if (workspaceChanged)
            {
                this.UpdateDynamicPages();
                ExecuteActivateActions(this._profileState);
                this.RequestDraw(redrawFlags, $"Change workspace {modeName}:{workspaceName}");
            }
            else
            {
                this.RequestDraw(redrawFlags, $"Change workspace {modeName}:{workspaceName}");
            }

            this.SendStateChangedEvent();
            return true;
        }

        var plugin = this._evteFen.PluginManager.GetPlugin(this.Application.NativePluginName);
        if (plugin?.GetModeOrSubMode(modeName) == null)
            return false;

        ProfileState20 profileState = this.GetProfileState(this.Application, modeName, null) as ProfileState20;
        this.ChangeWorkspace(profileState, workspaceName, out _, touchPageName, encoderPageName, wheelPageName);
        if (plugin != null)
            plugin.SetCurrentMode(modeName);

        ExecuteActivateActions(profileState);
        return true;
    }

    /// <summary>
    /// Returns None when the workspace name is rejected. An actual workspace switch gives All. Each
    /// non-empty page name that is applied adds its own flag; for example, a touch-page change in
    /// the same workspace gives TouchPage. A wheel-page change also switches the wheel tool.
    /// </summary>
    private DrawFlags ChangeWorkspace(ProfileState20 profileState, String workspaceName, out Boolean workspaceChanged, String touchPageName = null, String encoderPageName = null, String wheelPageName = null)
    {
        if (!profileState.ChangeWorkspace(workspaceName, out workspaceChanged))
            return DrawFlags.None;

        var redrawFlags = workspaceChanged ? DrawFlags.All : DrawFlags.None;

        if (!String.IsNullOrEmpty(touchPageName) && profileState.ChangeTouchPage(touchPageName))
            redrawFlags |= DrawFlags.TouchPage;
        if (!String.IsNullOrEmpty(encoderPageName) && profileState.ChangeEncoderPage(encoderPageName))
            redrawFlags |= DrawFlags.EncoderPage;
        if (!String.IsNullOrEmpty(wheelPageName) && profileState.ChangeWheelPage(wheelPageName))
            redrawFlags |= DrawFlags.WheelPage;

        if (DrawFlags.WheelPage == (redrawFlags & DrawFlags.WheelPage))
            this.ChangeWheelTool();

        return redrawFlags;
    }

    /// <summary>
    /// Steps back one level at a time: leave a pushed folder state, else reset the workspace's
    /// pages, else go to the home workspace, else unlock a locked default application. Each step
    /// runs only if the ones before it changed nothing.
    /// </summary>
    private void GoBack()
    {
        if (this.PopProfileState())
        {
            this.RequestDraw(DrawFlags.Folder, "GoBack to upper folder");
            this.SendStateChangedEvent();
            return;
        }

        if (this.ResetWorkspace())
            return;

        String homeWorkspaceName = this._profileState.GetLayoutMode().GetHomeWorkspaceName();
        if (this.ChangeWorkspace(this.ModeName, homeWorkspaceName))
            return;

        if (this._evteFen.StateManager.IsDefaultApplicationLocked(this._device.Type))
            this._evteFen.StateManager.UnlockApplication(this._device.Type);
    }

    /// <summary>Resets workspace pages to default state.</summary>
    /// <returns>'true' if state was actually changed, 'false' otherwise</returns>
    private Boolean ResetWorkspace()
    {
        // The state reports which parts it reset, and that value doubles as the redraw flags. None
        // means the pages were already in their reset state.
        DrawFlags reset = this._profileState.ResetWorkspace();
        if (DrawFlags.None == reset)
            return false;

        this.RequestDraw(reset, "ResetWorkspace");
        this.SendStateChangedEvent();
        return true;
    }

    /// <summary>
    /// In sync mode, changes are sent as requests with the device type, application, profile and
    /// the full target mode, workspace and page names, instead of being applied here.
    /// </summary>
    private void SendChangeWorkspaceRequest(String modeName, String workspaceName, String touchPageName, String encoderPageName, String wheelPageName) => this.SendSyncRequestEvent(new DeviceState20SyncRequestEventArgs(StringResources.Lookup(78501), this.DeviceInfo.Type, this.Application.Name, this.ApplicationProfile.Name, modeName, workspaceName, touchPageName, encoderPageName, wheelPageName));

    /// <summary>
    /// The sync form of the GoBack steps. If the current pages differ from the workspace's first
    /// pages, it asks for those first pages. Otherwise, outside the home workspace, it asks for the
    /// home workspace with its first pages. It sends nothing when the layout lookups fail or both
    /// already hold.
    /// </summary>
    private void SendGoBackRequest()
    {
        if (!ProfileLayout20Extensions.TryGetLayoutMode20(this.ApplicationProfile, this._profileState.ModeName, out var layoutMode))
            return;

        if (!layoutMode.TryGetWorkspace(this._profileState.WorkspaceName, out var workspace))
            return;

        if (!layoutMode.TryGetHomeWorkspace(out var homeWorkspace))
            return;

        if (!this._profileState.TouchPageName.EqualsNoCase(workspace.TouchPageNames[0]) ||
            !this._profileState.EncoderPageName.EqualsNoCase(workspace.EncoderPageNames[0]) ||
            !this._profileState.WheelPageName.EqualsNoCase(workspace.WheelPageNames[0]))
        {
            this.SendChangeWorkspaceRequest(layoutMode.ModeName, workspace.Name, workspace.TouchPageNames[0], workspace.EncoderPageNames[0], workspace.WheelPageNames[0]);
            return;
        }

        if (!this._profileState.WorkspaceName.EqualsNoCase(homeWorkspace.Name))
            this.SendChangeWorkspaceRequest(layoutMode.ModeName, homeWorkspace.Name, homeWorkspace.TouchPageNames[0], homeWorkspace.EncoderPageNames[0], homeWorkspace.WheelPageNames[0]);
    }

    /// <summary>
    /// Moves one page in the chosen list. Only the sign of delta counts, so +5 acts like +1. The
    /// other page names stay as they are. An unrecognised page type sends nothing.
    /// </summary>
    private void SendChangePageRequest(String pageType, Int32 delta)
    {
        if (!ProfileLayout20Extensions.TryGetWorkspace20(this.ApplicationProfile, this._profileState.ModeName, this._profileState.WorkspaceName, out var localWorkspace))
            return;

        var touchPageName = this._profileState.TouchPageName;
        var encoderPageName = this._profileState.EncoderPageName;
        var wheelPageName = this._profileState.WheelPageName;

        if (pageType == StringResources.Lookup(79840))
            touchPageName = GetNextPageName(localWorkspace.TouchPageNames, touchPageName);
        else if (pageType == StringResources.Lookup(79827))
            encoderPageName = GetNextPageName(localWorkspace.EncoderPageNames, encoderPageName);
        else if (pageType == StringResources.Lookup(78878))
            wheelPageName = GetNextPageName(localWorkspace.WheelPageNames, wheelPageName);
        else
            return;

        this.SendChangeWorkspaceRequest(this._profileState.ModeName, this._profileState.WorkspaceName, touchPageName, encoderPageName, wheelPageName);

        // Wraps at both ends. For example, with 3 pages, index 2 plus 1 gives 0 and index 0 minus
        // 1 gives 2.
        String GetNextPageName(List<String> pageNames, String pageName)
        {
            var index = pageNames.IndexOfNoCase(pageName) + Math.Sign(delta);
            index = index < 0 ? pageNames.Count - 1 : index >= pageNames.Count ? 0 : index;
            return pageNames[index];
        }
    }

    #endregion

    #region --- Sync mode

    /// <summary>This is button handler for devices drawn by Server. Everything that is not drawn by Service.</summary>
    private void ProcessButtonEventInSyncMode(DeviceButtonEventArgs args)
    {
        // Sync-mode buttons skip the system-button handling. A press of the back button sends a
        // go-back request; otherwise the action goes to the plugins with the same long-press
        // folder rewrite. A press falls back to SendActionInSyncMode.
        if (args.DidButtonStateChange() && this.DeviceInfo.Type.IsZalbevan60())
        {
            var pos = args.ControlId - (Int32)Zalbevan2DeviceControlCode.Pad01;
            this._renderer.RequestTouchButtonDraw(this._imageRotation, pos, args.IsPress());
        }

        var code = (Zalbevan2DeviceControlCode)args.ControlId;
        if (args.IsPress())
        {
            // The back button is RoundButton01 on wheel devices and Button0 on others except
            // Zalbevan50.
            var isBackButton = this._device.HasWheel
                ? Zalbevan2DeviceControlCode.RoundButton01 == code
                : !this._device.Type.IsZalbevan50() && Zalbevan2DeviceControlCode.Button0 == code;

            // The back button sends only the request and runs no profile action.
            if (isBackButton)
            {
                this.SendGoBackRequest();
                return;
            }

            this.DrawEncoderTouchButton(code, true);
        }

        if (!this.GetButtonAction(code, out _, out var actionString))
            return;

        if (ServiceStrings.IsGenericPlugin(actionString) && args.IsLongPress())
        {
            if (actionString.ActionName.Equals("CommandFolderProfileActionName"))
                actionString = new ActionString(actionString.PluginName, "OpenFolderProfileActionName", null);
            else if (actionString.ActionName.Equals("EncoderAdjustmentFolderProfileActionName"))
                actionString = new ActionString(actionString.PluginName, "OpenEncoderAdjustmentFolderProfileActionName", null);
        }

        var deviceButtonEvent = new DeviceButtonEvent2(args.TimeStamp, args.DeviceType, args.DeviceId, args.ControlId, this.GetModifierIds(), args.EventType, args.PressDuration);

        if (this._evteFen.PluginManager.TryProcessButtonEvent(actionString, deviceButtonEvent))
            return;

        if (args.IsPress())
            this.SendActionInSyncMode(actionString);
    }

    /// <summary>
    /// Sync-mode touch: swipes become page-change requests, and a vertical swipe first draws the
    /// adjustment page. Touch buttons have no press tracking here, so Touch itself draws the
    /// pressed state. Taps fall back to sending the action, and then the encoder press action at
    /// the point.
    /// </summary>
    private void OnTouchEventInSyncMode(Zalbevan2DeviceControlCode touchControl, DeviceTouchEventType eventType, Int32 x, Int32 y, Int32 deltaX, Int32 deltaY, DeviceTouchEvent e)
    {
        if (touchControl == Zalbevan2DeviceControlCode.Wheel)
        {
            // Same lock rules as the local wheel handler, but the page change is requested instead
            // of applied.
            if (eventType == DeviceTouchEventType.Swipe && (!this.WheelToolLocked || this.IsFunctionPressed()))
            {
                this.SendChangePageRequest(StringResources.Lookup(68309), -deltaX);
                return;
            }

            if (this.WheelToolLocked && this.IsFunctionPressed() && eventType != DeviceTouchEventType.VerticalSwipe)
                return;

            this.WheelTool?.ProcessTouchEvent(e);
            return;
        }

        if (touchControl != Zalbevan2DeviceControlCode.TouchScreen)
            return;

        if (eventType == DeviceTouchEventType.Swipe)
        {
            this.SendChangePageRequest(StringResources.Lookup(68324), -deltaX);
            return;
        }

        if (eventType == DeviceTouchEventType.VerticalSwipe)
        {
            this.DrawTouchButtonAdjustmentPage();
            this.SendChangePageRequest(StringResources.Lookup(68339), -deltaY);
            return;
        }

        if (!this._profileState.TryGetTouchButtonIndex(x, y, out var pos))
            return;

        // The action is read from the point, not from the button index.
        var actionString = this._profileState.GetTouchButtonActionString(x, y);

        if (eventType == DeviceTouchEventType.Touch)
        {
            if (this.ShouldIgnoreTouchEvent(pos))
                return;

            this._renderer.RequestTouchButtonDraw(this._imageRotation, pos, true);
            // Vibrates only when the button has an action that no plugin handled.
            if (TryExecuteTouchButtonAction(actionString) || actionString == null)
                return;

            this.Vibrate(-1);
            return;
        }

        if (eventType == DeviceTouchEventType.TouchUp)
        {
            if (this.ShouldIgnoreTouchEvent(pos))
                return;

            this._renderer.RequestTouchButtonDraw(this._imageRotation, pos, false);
            TryExecuteTouchButtonAction(actionString);
            return;
        }

        if (eventType == DeviceTouchEventType.Tap || eventType == DeviceTouchEventType.DoubleTap)
        {
            if (this.ShouldIgnoreTouchEvent(pos))
                return;

            // SendActionInSyncMode returns false only for a null or non-action string, so the
            // encoder press action at the point is tried only then.
            if (TryExecuteTouchButtonAction(actionString) || this.SendActionInSyncMode(actionString))
                return;

            actionString = this._profileState?.GetEncoderPressActionString(x, y);
            this.SendActionInSyncMode(actionString);
            return;
        }

        if (this.ShouldIgnoreTouchEvent(pos))
            return;

        TryExecuteTouchButtonAction(actionString);

        // With no button action, the encoder press action at x, y is used. Returns false when
        // neither exists.
        Boolean TryExecuteTouchButtonAction(ActionString buttonAction)
        {
            if (buttonAction == null)
                buttonAction = this._profileState?.GetEncoderPressActionString(x, y);

            if (buttonAction != null)
                return this._evteFen.PluginManager.TryProcessTouchEvent(buttonAction, e);

            return false;
        }
    }

    /// <summary>This is action handler for devices drawn by Server. Everything that is not drawn by Service.</summary>
    private Boolean SendActionInSyncMode(ActionString a)
    {
        // Generic navigation actions are turned into sync requests instead of changing local
        // state, and a listed set of generic actions is swallowed. Everything else is sent through
        // SendAction. It returns false only for a null or non-action string.
        if (a is null)
            return false;

        if (!a.IsAction())
            return false;

        if (ServiceStrings.IsGenericPlugin(a))
        {
            var actionName = a.ActionName;
            // Outside the top profile state, page up and page down are sent as ordinary actions
            // instead of page-change requests.
            if (!this.IsTopProfileState())
            {
                if (actionName.EqualsNoCase("PageDownProfileActionName") || actionName.EqualsNoCase("PageUpProfileActionName"))
                {
                    this.SendAction(a, 0);
                    return true;
                }
            }

            var handled = true;
            // Each recognised generic action sends its request and counts as handled even when a
            // lookup fails and nothing is sent.
            if (actionName.EqualsNoCase("ChangeWorkspaceProfileActionName"))
            {
                // The parameter names a mode, and the request targets that mode's home workspace
                // with its first pages.
                if (ProfileLayout20Extensions.TryGetLayoutMode20(this.ApplicationProfile, a.ActionParameter, out var layoutMode) && layoutMode.TryGetHomeWorkspace(out var homeWorkspace))
                    this.SendChangeWorkspaceRequest(layoutMode.ModeName, homeWorkspace.Name, homeWorkspace.TouchPageNames[0], homeWorkspace.EncoderPageNames[0], homeWorkspace.WheelPageNames[0]);
            }
            else if (actionName.EqualsNoCase("StepToWorkspaceProfileActionName"))
            {
                // The parameter holds a mode and workspace; the request targets that workspace's
                // first pages.
                if (GenericActions.TrySplitWorkspaceChangeParameter(a.ActionParameter, out var modeName, out var workspaceName) && ProfileLayout20Extensions.TryGetWorkspace20(this.ApplicationProfile, modeName, workspaceName, out var workspace))
                    this.SendChangeWorkspaceRequest(modeName, workspaceName, workspace.TouchPageNames[0], workspace.EncoderPageNames[0], workspace.WheelPageNames[0]);
            }
            else if (actionName.EqualsNoCase("StepWorkspaceBackProfileActionName"))
            {
                // The parameter supplies the touch page. Within the current workspace the current
                // encoder and wheel pages are kept; in another workspace its first pages are used.
                // The next two branches do the same for the encoder page and the wheel page.
                if (TrySplitPageChangeParameter(out var modeName, out var workspaceName, out var touchPageName) && ProfileLayout20Extensions.TryGetWorkspace20(this.ApplicationProfile, modeName, workspaceName, out var workspace))
                {
                    var sameWorkspace = workspace.Name.EqualsNoCase(this._profileState.WorkspaceName);
                    this.SendChangeWorkspaceRequest(modeName, workspaceName, touchPageName, sameWorkspace ? this._profileState.EncoderPageName : workspace.EncoderPageNames[0], sameWorkspace ? this._profileState.WheelPageName : workspace.WheelPageNames[0]);
                }
            }
            else if (actionName.EqualsNoCase("StepWorkspaceAheadProfileActionName"))
            {
                if (TrySplitPageChangeParameter(out var modeName, out var workspaceName, out var encoderPageName) && ProfileLayout20Extensions.TryGetWorkspace20(this.ApplicationProfile, modeName, workspaceName, out var workspace))
                {
                    var sameWorkspace = workspace.Name.EqualsNoCase(this._profileState.WorkspaceName);
                    this.SendChangeWorkspaceRequest(modeName, workspaceName, sameWorkspace ? this._profileState.TouchPageName : workspace.TouchPageNames[0], encoderPageName, sameWorkspace ? this._profileState.WheelPageName : workspace.WheelPageNames[0]);
                }
            }
            else if (actionName.EqualsNoCase("StepWorkspaceNextProfileActionName"))
            {
                if (TrySplitPageChangeParameter(out var modeName, out var workspaceName, out var wheelPageName) && ProfileLayout20Extensions.TryGetWorkspace20(this.ApplicationProfile, modeName, workspaceName, out var workspace))
                {
                    var sameWorkspace = workspace.Name.EqualsNoCase(this._profileState.WorkspaceName);
                    this.SendChangeWorkspaceRequest(modeName, workspaceName, sameWorkspace ? this._profileState.TouchPageName : workspace.TouchPageNames[0], sameWorkspace ? this._profileState.EncoderPageName : workspace.EncoderPageNames[0], wheelPageName);
                }
            }
            else if (actionName.EqualsNoCase("PageDownProfileActionName"))
                this.SendChangePageRequest(StringResources.Lookup(65938), 1);
            else if (actionName.EqualsNoCase("PageUpProfileActionName"))
                this.SendChangePageRequest(StringResources.Lookup(65938), -1);
            else if (actionName.EqualsNoCase("PageLeftProfileActionName"))
                this.SendChangePageRequest(StringResources.Lookup(65953), 1);
            else if (actionName.EqualsNoCase("PageRightProfileActionName"))
                this.SendChangePageRequest(StringResources.Lookup(65953), -1);
            else if (actionName.EqualsNoCase("PageWheelDownProfileActionName"))
                this.SendChangePageRequest(StringResources.Lookup(65614), 1);
            else if (actionName.EqualsNoCase("PageWheelUpProfileActionName"))
                this.SendChangePageRequest(StringResources.Lookup(65614), -1);
            else if (actionName.EqualsNoCase("GoBackProfileActionName"))
                this.SendGoBackRequest();
            else
                handled = false;

            // Only unrecognised generic actions go on to the checks below.
            if (handled)
                return true;
        }

        if (ServiceStrings.IsGenericPlugin(a))
        {
            var s = a.ActionName;
            // These generic actions are consumed in sync mode without sending anything.
            if (s == "GoToHomeWorkspaceProfileActionName" ||
                s == "NextPageProfileActionName" ||
                s == "ShowNoSyncWarningMessageProfileActionName" ||
                s == "GoToPreviousWorkspaceProfileActionName" ||
                s == "PreviousPageProfileActionName" ||
                s == "GoBackProfileActionName")
                return true;
        }

        // Any other action, generic or not, is sent as an ordinary action with a diff of 0.
        this.SendAction(a, 0);
        return true;

        // Splits the action parameter into mode, workspace and page name, with the current
        // workspace name passed in for the split.
        Boolean TrySplitPageChangeParameter(out String modeName, out String workspaceName, out String pageName)
            => GenericActions.TrySplitPageChangeParameter(a.ActionParameter, this._profileState.WorkspaceName, out modeName, out workspaceName, out pageName);
    }
    #endregion
}
