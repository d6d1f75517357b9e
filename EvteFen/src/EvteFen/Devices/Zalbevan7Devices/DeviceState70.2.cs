/*
 * Drives the touch buttons of one device. It keeps a draw engine running or paused according to
 * whether the device is streaming and whether the state is asleep, and it turns profile, plugin,
 * language and layout events into cache removals and redraw requests. It also maps button events
 * to page changes, a lock mode and plugin actions. Device events are subscribed in OnStart and
 * removed in OnStop. Every redraw goes through RequestPageRedraw or RequestButtonRedraw, which
 * drop the request while dormant or not visible, so waking or becoming visible must redraw the
 * whole page. Profile states form a stack, and pushing or popping a dynamic folder state also
 * activates or deactivates its folder.
 */
namespace EvteFen.Devices.Zalbevan7Devices
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using EvteFen = global::Zalbevan.EvteFen;

    // Zalbevan7 device feature state functionality
    public class DeviceState70 : DeviceState7
    {
        // Fields

        private readonly Zalbevan70Device _device70;
        /// <summary>
        /// Built in the constructor with TryCreateActionImage as its image callback, so images are
        /// only built when the engine asks for them.
        /// </summary>
        private readonly DeviceState70DrawEngine _drawEngine70;

        /// <summary>
        /// Mirrors IsStreaming on the device. It is set in OnStart and in OnDeviceStateChanged, and
        /// while it is false every redraw request is dropped.
        /// </summary>
        private bool _isVisible;
        /// <summary>
        /// True from OnGoToSleep until OnWakeUp. While set, redraws and all button events are
        /// ignored, and standby is not overridden.
        /// </summary>
        private bool _dormant;

        // Pressed state of the buttons, used when drawing button images
        private readonly BitArray _buttonPressImages = new BitArray(140);

        /// <summary>
        /// Set by a long press on Logo in normal mode when the current application is not the
        /// default one, and cleared by a later Logo release. While set, PageSwitch wraps from the
        /// last touch page to the first.
        /// </summary>
        private bool _uxLockMode;
        /// <summary>
        /// Set after a long press on an adjustment-as-command button, so that the release that
        /// follows is swallowed instead of also sending the action.
        /// </summary>
        private bool _runningAdjustmentAsCommand;

        // Buttons whose release is ignored after a long press
        private readonly BitArray _pageStarterButtons = new BitArray(141);

        // Methods

        public DeviceState70(INativeApi nativeApi, EvteFen evteFen, DeviceInfo deviceInfo, DeviceMode deviceMode) : base(nativeApi, evteFen, deviceInfo, deviceMode)
        {
            // This check runs after the base constructor has already been given evteFen.
            evteFen.CheckNullArgument(nameof(evteFen));

            // The class expects Device to be a Zalbevan70Device. `as` yields null otherwise, and
            // the first dereference in OnStart would throw.
            _device70 = this.Device as Zalbevan70Device;

            // Reads the touch image format from settings and falls back to HighQualityJpeg when it
            // is not set.
            var imageFormat = ZalbevanSettings.Instance.Get<BitmapImageFormat>(SettingsKeys.Deck70TouchButtonImageFormat, BitmapImageFormat.HighQualityJpeg, "BitmapImageFormat to use for touch button images, internal setting");

            _drawEngine70 = new DeviceState70DrawEngine(_device70, imageFormat, TryCreateActionImage, evteFen.AnimatedImageManager);
        }

        protected override void OnStart()
        {
            // Base start runs first, so the profile state it sets up exists before any redraw
            // below is requested.
            base.OnStart();

            // Both subscriptions are undone in OnStop in the same pairing.
            _device70.KeepAliveTimedOut += OnKeepAliveTimedOut;

            _device70.DeviceStateChanged += OnDeviceStateChanged;

            // The engine starts paused and is resumed only if the device is already streaming, so
            // nothing is drawn for a device that is not showing it.
            _drawEngine70.StartPaused();

            _isVisible = _device70.IsStreaming();

            if (_isVisible)
            {
                _drawEngine70.Resume();
            }

            // DFU mode is left before application mode is requested.
            if (_device70.IsDfuMode())
            {
                _device70.ExitDfuMode();
            }

            // The state-change handler is already subscribed, so if the device raises
            // DeviceStateChanged after this request, OnDeviceStateChanged resumes drawing and
            // redraws the page.
            if (!_device70.IsStreaming())
            {
                _device70.SetDeviceState(Zalbevan70DeviceState.ApplicationMode);
            }
        }

        /// <summary>
        /// Handlers are removed before the engine stops, so a late device event cannot resume a
        /// stopped engine.
        /// </summary>
        protected override void OnStop()
        {
            _device70.KeepAliveTimedOut -= OnKeepAliveTimedOut;
            _device70.DeviceStateChanged -= OnDeviceStateChanged;
            _drawEngine70.Stop();
            base.OnStop();
        }

        /// <summary>
        /// Goes through the gated page redraw, so nothing happens while dormant, invisible or
        /// without a touch page.
        /// </summary>
        protected override void OnRedrawDevice()
        {
            this.RequestPageRedraw("OnRedrawDevice");
        }

        protected override void OnClearImageCache()
        {
            _drawEngine70.ImageCache.Clear();
        }

        protected override void OnResetDevice()
        {
        }

        /// <summary>
        /// A keep-alive timeout leads to a full page redraw.
        /// </summary>
        private void OnKeepAliveTimedOut(Object sender, DeviceKeepAliveTimeoutEventArgs e)
        {
            this.RequestPageRedraw("OnKeepAliveTimedOut");
        }

        private void OnDeviceStateChanged(Object sender, Zalbevan70DeviceStateChangedEventArgs e)
        {
            // Visibility is read again from the device on every state change rather than taken
            // from the event arguments.
            _isVisible = _device70.IsStreaming();

            if (_isVisible)
            {
                // The redraw is requested after _isVisible becomes true, so the gate in
                // RequestPageRedraw lets it through.
                RequestPageRedraw("OnDeviceStateChanged");
                _drawEngine70.Resume();
            }
            else
            {
                _drawEngine70.Pause();
            }

            // While awake, a device that drops into standby is put back into application mode.
            // While dormant, standby is left as it is.
            if (_dormant || !_device70.IsStandby())
            {
                return;
            }

            _device70.SetDeviceState(Zalbevan70DeviceState.ApplicationMode);
        }

        protected override void OnProfileStateChanged(ProfileState profileState)
        {
            // Clear the cache so that all the images get redrawn.
            _drawEngine70.ImageCache.Clear();
            this.RequestPageRedraw(nameof(this.OnProfileStateChanged));
        }

        protected override void OnPluginLanguageChanged()
        {
            // Clears the whole cache, not only the images of one action, so every touch image is
            // rebuilt on the redraw.
            _drawEngine70.ImageCache.Clear();
            this.RequestPageRedraw(nameof(this.OnPluginLanguageChanged));
        }

        protected override void OnApplicationProfileLayoutModified(Object elementType, String elementName)
        {
            var itemType = (ProfileLayout70ItemTypes)elementType;
            // A plugin action image change returns early without a page redraw, because
            // OnPluginActionImageChanged already redraws the buttons bound to that action.
            if(itemType.HasFlag(ProfileLayout70ItemTypes.PluginActionImage))
            {
                this.OnPluginActionImageChanged(elementName, false);
                return;
            }

            if(itemType.HasFlag(ProfileLayout70ItemTypes.AdjustmentAsCommandImage))
            {
                // The adjustment-as-command name takes the parameter
                // "{ModeName}/{WorkspaceName}/{elementName}". For example, mode "Edit", workspace
                // "Main" and element "Zoom" give "Edit/Main/Zoom". Unlike the branch above, this
                // one falls through to a full page redraw.
                this.OnPluginActionImageChanged(ActionString.ToString(ServiceStrings.AdjustmentAsCommand, $"{this.ProfileState7.ModeName}/{this.ProfileState7.WorkspaceName}/{elementName}"), false);
            }

            this.RequestPageRedraw($"{nameof(this.OnApplicationProfileLayoutModified)}  elementType={elementType} elementName={elementName}");
        }

        protected override void OnPluginAdjustmentValueChanged(String actionName)
        {
            // Only the cached image of this exact action name is removed before the buttons
            // showing it are redrawn.
            _drawEngine70.ImageCache.RemoveImage(actionName);
            this.RedrawActionImage(actionName);
        }

        protected override void OnPluginActionImageChanged(String actionName, Boolean affectsAllParameters)
        {
            // Removes the cached image, for all parameter variants when allParameters is true. It
            // then redraws the touch buttons bound to the action, using the name without its
            // parameter in the all-parameters case, and finally redraws every profile action made
            // from this action as a template.
            void RedrawImage(String action, Boolean allParameters)
            {
                _drawEngine70.ImageCache.RemoveImage(action, allParameters);
                if (allParameters)
                {
                    var actionNoParameter = ActionString.WithNoParameter(action);
                    this.RedrawActionImage(actionNoParameter);
                }
                else
                {
                    this.RedrawActionImage(action);
                }
                // ApplicationProfile can be null, in which case template instances are skipped.
                if (this.ApplicationProfile is not null)
                {
                    // For each template action invalidate the image of the corresponding instance
                    foreach (var instanceAction in this.ApplicationProfile.GetProfileActionsForTemplate(action))
                    {
                        this.RedrawActionImage(instanceAction.Name);
                    }
                }
            }

            // An active adjustment-as-command state is told about the change before any cached
            // image is removed.
            if (this.ProfileState7 is ProfileState70AdjustmentAsCommand adjustmentAsCommand)
            {
                adjustmentAsCommand.OnPluginActionImageChanged(actionName);
            }

            var actionStr = new ActionString(actionName);
            RedrawImage(actionName, affectsAllParameters);
            // When the action is not itself an adjustment-as-command action, its
            // adjustment-as-command wrapper name is invalidated too, always for the single
            // parameter variant only.
            if (!ServiceStrings.IsAdjustmentAsCommand(actionStr))
            {
                actionName = ServiceHelpers.CreateAdjustmentAsCommandActionName(actionName);
                RedrawImage(actionName, false);
            }
        }

        protected override void OnContextualWheelAdjustmentChanged(List<String> actionNames)
        {
            // Each contextual wheel action is treated as a single-parameter image change.
            actionNames.ForEach(action => this.OnPluginActionImageChanged(action, false));
        }

        protected override void OnPluginDynamicFolderActionNamesChanged(String pluginName, String dynamicFolderName, DeviceControlType deviceControlTypes)
        {
            // Acts only when the top profile state is a dynamic folder whose name matches,
            // ignoring case. Touch pages are rebuilt before the redraw so the redraw sees the new
            // action names.
            if (this.ProfileState is ProfileState70DynamicFolder dynamicFolderProfileState && dynamicFolderProfileState.DynamicFolder.Name.EqualsNoCase(dynamicFolderName))
            {
                dynamicFolderProfileState.UpdateTouchPages();
                this.RequestPageRedraw(nameof(this.OnPluginDynamicFolderActionNamesChanged));
            }
        }

        protected override void OnPluginLoaded(String pluginName)
        {
            this.RedrawPluginImages(pluginName, nameof(this.OnPluginLoaded));
        }

        protected override void OnPluginUnloaded(String pluginName)
        {
            this.RedrawPluginImages(pluginName, nameof(this.OnPluginUnloaded));
        }

        protected override void OnPluginStatusChanged(PluginStatusMessage pluginStatusMessage)
        {
            this.RedrawPluginImages(pluginStatusMessage.PluginName, nameof(this.OnPluginStatusChanged));
        }

        /// <summary>
        /// Cache entries of the plugin are always removed. Buttons are redrawn only for controls on
        /// the current touch page whose press action names that plugin, and when there is no
        /// profile state or touch page only the cache is cleared.
        /// </summary>
        private void RedrawPluginImages(String pluginName, String reason)
        {
            // Removes all images belonging to the plugin from the cache
            _drawEngine70.ImageCache.RemoveImagesForPlugin(pluginName);

            // Finds buttons that use the plugin
            if (this.ProfileState7?.TryGetPage(ProfileLayoutWorkspace7PageType.Touch, out var page) is true)
            {
                foreach (var control in page.Controls)
                {
                    if (ServiceStrings.HasPluginName(new ActionString(control.PressAction), pluginName))
                    {
                        this.RequestButtonRedraw(control.ControlId, reason);
                    }
                }
            }
        }

        /// <summary>
        /// Redraws each touch control bound to the action in the current profile state. Without a
        /// profile state nothing happens.
        /// </summary>
        private void RedrawActionImage(String actionName)
        {
            if (this.ProfileState7 is null)
            {
                return;
            }
            var controls = this.ProfileState7.GetActionControls(ProfileLayoutWorkspace7PageType.Touch, actionName);
            foreach (var control in controls)
            {
                this.RequestButtonRedraw(control.ControlId, $"Redraw action image (A) for {actionName}");
            }
        }

        /// <summary>
        /// The gates run in order: dormant, invisible, no profile state, no touch page. A request
        /// dropped by any gate is not queued, which is why OnWakeUp and OnDeviceStateChanged
        /// request a new page redraw.
        /// </summary>
        private void RequestPageRedraw(String reason)
        {
            if (_dormant)
            {
                return;
            }

            if (!_isVisible)
            {
                return;
            }

            if (this.ProfileState7 is null)
            {
                return;
            }

            if (this.ProfileState7.TryGetPage(ProfileLayoutWorkspace7PageType.Touch, out var page) is false)
            {
                return;
            }

            // One press action per control, in the order of page.Controls, and that is what the
            // engine is given to draw.
            var actionNames = page.Controls.Select(control => control.PressAction).ToArray();

            // The press bitmap is passed along so held buttons are drawn with their pressed image.
            _drawEngine70.RequestPageRedraw(actionNames, _buttonPressImages, reason, Application.Name);
        }

        /// <summary>
        /// Has the same dormant and visibility gates as the page redraw, but it needs no profile
        /// state because it works by control id.
        /// </summary>
        private void RequestButtonRedraw(Int32 controlId, String reason)
        {
            if (_dormant)
            {
                return;
            }

            if (!_isVisible)
            {
                return;
            }

            _drawEngine70.RequestButtonRedraw(controlId, _buttonPressImages, reason, Application.Name);
        }

        /// <summary>
        /// Used as the draw engine's image callback. It succeeds when an image was built and
        /// reports failure when CreateActionImage gives null.
        /// </summary>
        private Boolean TryCreateActionImage(String actionName, PluginImageSize imageSize, BitmapRotation rotation, ActionImageBuilderFlags flags, out BitmapImage image)
        {
            image = ApplicationProfileImages.CreateActionImage(_evteFen, this, actionName, imageSize, rotation, flags);
            return image is not null;
        }

        // Handlers / implementations

        protected override void OnButtonEvent(DeviceButtonEvent2 deviceButtonEvent)
        {
            // Pops the profile state only when the top state is an adjustment-as-command state.
            // Otherwise it reports false and nothing changes.
            Boolean PopUp()
            {
                if (this.ProfileState7 is ProfileState70AdjustmentAsCommand)
                {
                    return this.PopProfileState();
                }

                return false;
            }

            // Tries a pop first, and only if nothing was popped it moves the touch page by step. A
            // redraw is requested when either succeeded, and false means neither did, for example
            // step 1 when ChangePage refuses to move.
            Boolean PopUpOrChangePage(Int32 step)
            {
                if (!PopUp() && !this.ProfileState7.ChangePage(ProfileLayoutWorkspace7PageType.Touch, step))
                {
                    return false;
                }

                this.RequestPageRedraw($"{nameof(DeviceState70)}.{nameof(PopUpOrChangePage)}({step})");
                return true;
            }

            // While dormant, events are dropped entirely, including the pressed-image bookkeeping
            // in the finally block below.
            if (_dormant || deviceButtonEvent is null)
            {
                return;
            }

            var controlId = (Zalbevan70DeviceControl)deviceButtonEvent.ControlId;

            var press = deviceButtonEvent.IsPress();
            var release = deviceButtonEvent.IsRelease();

            // Control ids above LastTouchButton take this branch for long press, lock mode and
            // page navigation, and they never reach action execution.
            if ((Int32)controlId > (Int32)Zalbevan70DeviceControl.LastTouchButton)
            {
                // A long press on any non-Logo control here marks it so its later release is
                // ignored. A long press on Logo enters lock mode only in normal mode with a
                // non-default application.
                if (deviceButtonEvent.IsLongPress())
                {
                    if (controlId != Zalbevan70DeviceControl.Logo)
                    {
                        _pageStarterButtons.Set((Int32)controlId, true);
                        return;
                    }

                    if (this.DeviceMode.IsNormalMode() && !Application.IsDefaultApplication())
                    {
                        this._uxLockMode = true;
                        _evteFen.StateManager.LockDefaultApplication(this.ApplicationProfile.DeviceType);
                    }
                    return;
                }

                // For these controls only releases act. A plain press does nothing.
                if (!release)
                {
                    return;
                }

                // A release that follows a marked long press clears the mark and does nothing
                // else.
                if (_pageStarterButtons.Get((Int32)controlId))
                {
                    _pageStarterButtons.Set((Int32)controlId, false);
                    return;
                }

                // In lock mode a Logo release leaves lock mode and unlocks the application instead
                // of navigating.
                if (this._uxLockMode && (Zalbevan70DeviceControl.Logo == controlId))
                {
                    this._uxLockMode = false;
                    _evteFen.StateManager.UnlockApplication(this.ApplicationProfile.DeviceType);
                    return;
                }

                // Otherwise a Logo release pops an adjustment-as-command state or goes back one
                // touch page.
                if (Zalbevan70DeviceControl.Logo == controlId)
                {
                    PopUpOrChangePage(-1);
                    return;
                }

                // Page change
                if ((Zalbevan70DeviceControl.PageSwitch == controlId) && !PopUpOrChangePage(1))
                {
                    // In lock mode the last page wraps around to the first page
                    if (this._uxLockMode
                        && this.ProfileState7.IsLastPage(ProfileLayoutWorkspace7PageType.Touch)
                        && this.ProfileState7.ChangePageToFirst(ProfileLayoutWorkspace7PageType.Touch))
                    {
                        this.RequestPageRedraw($"{nameof(DeviceState70)}.{nameof(this.OnButtonEvent)}(DeviceButtonEvent2)");
                    }
                }
                // Any other control above LastTouchButton, or a PageSwitch that was handled, ends
                // here.
                return;
            }

            // Execute action

            if (!this.ProfileState7.TryGetActionName(ProfileLayoutWorkspace7PageType.Touch, deviceButtonEvent.ControlId, DeviceControlActionType.Press, out var actionNameString))
            {
                // Touch buttons with no press action on the current page are ignored, and the
                // finally block does not run for them either.
                return;
            }

            if (actionNameString is null)
            {
                return;
            }

            var actionString = new ActionString(actionNameString);

            // Telemetry is sent only for the Press event type, with the current touch page index.
            if (deviceButtonEvent.EventType == DeviceButtonEventType.Press)
            {
                var pageNumber = this.ProfileState7.GetPageIndex(ProfileLayoutWorkspace7PageType.Touch);

                ServiceTelemetrySender.RegisterButtonClick(
                    this.DeviceInfo,
                    actionString,
                    deviceButtonEvent.ControlId,
                    this.ApplicationProfile.ApplicationName,
                    this.ApplicationProfile.DisplayName,
                    pageNumber
                );
            }

            // The finally block updates the pressed image even when a branch below returns early
            // or throws.
            try
            {
                // The base handler gets the first chance. If it handles the event, nothing below
                // runs except the finally block.
                if (this.TryProcessButtonEvent(actionString, deviceButtonEvent))
                {
                    return;
                }
                if (ServiceStrings.TryGetAdjustmentAsCommandActionName(actionString, out var adjustmentName))
                {
                    // Adjustment-as-command buttons fire on release rather than on press, so that
                    // a long press can send a reset instead.
                    if (release)
                    {
                        if (this._runningAdjustmentAsCommand)
                        {
                            this._runningAdjustmentAsCommand = false;
                            return;
                        }

                        // A plain release sends the action with 0 as its second argument.
                        this.SendAction(actionString, 0);
                        return;
                    }

                    // A long press with the feature flag sends the reset action only if a plugin
                    // defines it. The release is marked to be swallowed in either case.
                    if (deviceButtonEvent.IsLongPress() && Helpers.IsFeatureFlagSet(ZalbevanFeatureFlags.EnableTrue))
                    {
                        var resetActionString = new ActionString(adjustmentName).ToResetAction();
                        if (_evteFen.PluginManager.PluginActionExists(resetActionString))
                        {
                            this.SendAction(resetActionString, 0);
                        }

                        this._runningAdjustmentAsCommand = true;
                    }
                    return;
                }

                // Ordinary actions are sent on press. Their release only changes the drawn image.
                if (press)
                {
                    this.SendAction(actionString, 0);
                }
            }
            finally
            {
                // Only press and release change the bitmap, so a long press leaves the drawn state
                // as it is.
                if (press || release)
                {
                    // The control id indexes _buttonPressImages, so touch control ids must stay
                    // below its length of 140.
                    this._buttonPressImages.Set(deviceButtonEvent.ControlId, press);
                    this.RequestButtonRedraw(deviceButtonEvent.ControlId, press
                        ? $"{nameof(DeviceState70)}.{nameof(this.OnButtonEvent)}() touch button pressed display pressed image, buttonID={(Zalbevan70DeviceControl)deviceButtonEvent.ControlId} ({deviceButtonEvent.ControlId})"
                        : $"{nameof(DeviceState70)}.{nameof(this.OnButtonEvent)}() touch button released display normal image, buttonID={(Zalbevan70DeviceControl)deviceButtonEvent.ControlId} ({deviceButtonEvent.ControlId})");
                }
            }
        }

        /// <summary>
        /// Handles generic page and folder actions by name, ignoring case. It returns false for any
        /// other name so the caller treats the action as unhandled.
        /// </summary>
        protected override Boolean OnSendActionFallback(ActionString actionString, Int32 clicks)
        {
            if (actionString.ActionName.EqualsNoCase(Zalbevan.CommonStrings.DynamicFolderActivate))
            {
                // The folder is looked up by plugin name and action parameter. When none is found
                // nothing is pushed, yet the method still reports the action as handled.
                var pluginWrapperDynamicFolder = _evteFen.PluginManager.GetDynamicFolder(actionString.PluginName, actionString.ActionParameter);
                if (pluginWrapperDynamicFolder != null)
                {
                    var profileState = new ProfileState70DynamicFolder(_evteFen, this, pluginWrapperDynamicFolder);
                    this.PushProfileState(profileState);
                    this.RequestPageRedraw($"{nameof(DeviceState70)}.OnSendActionFallback({nameof(ActionString)} {nameof(actionString)})");
                }
            }
            else if (actionString.ActionName.EqualsNoCase(Zalbevan.CommonStrings.GenericPageActionGoToPage))
            {
                // page control 
                if (this.PopProfileState())
                {
                    // The pop is traced and redrawn at once, before the page name is parsed.
                    Tracer.Trace("Profile state popped on page change");
                    this.RequestPageRedraw("Pop on Page Change");
                }

                // Only the page name part of the parameter is used. If it cannot be split, only
                // the pop above, if any, takes effect.
                if (GenericActions.TrySplitPageChangeParameter(actionString.ActionParameter, null, out _, out _, out var pageName))
                {
                    if (this.ProfileState7.SetPage(ProfileLayoutWorkspace7PageType.Touch, pageName))
                    {
                        this.RequestPageRedraw($"{nameof(DeviceState70)}.{nameof(this.OnSendActionFallback)}(OnSendActionFallback())");
                    }
                }
            }
            else if (actionString.ActionName.EqualsNoCase(Zalbevan.CommonStrings.GenericPageActionGoToNextPage))
            {
                if (this.ProfileState7.ChangePage(ProfileLayoutWorkspace7PageType.Touch, 1))
                {
                    this.RequestPageRedraw("Switch to next page");
                }
            }
            else if (actionString.ActionName.EqualsNoCase(Zalbevan.CommonStrings.GenericPageActionGoToPreviousPage))
            {
                if (this.ProfileState7.ChangePage(ProfileLayoutWorkspace7PageType.Touch, -1))
                {
                    this.RequestPageRedraw("Switch to previous page");
                }
            }
            else if (actionString.ActionName.EqualsNoCase(Zalbevan.CommonStrings.GenericPageActionGoToFirstPage))
            {
                if (this.ProfileState7.ChangePageToFirst(ProfileLayoutWorkspace7PageType.Touch))
                {
                    this.RequestPageRedraw("Switch to first page");
                }
            }
            else if (actionString.ActionName.EqualsNoCase(Zalbevan.CommonStrings.GenericPageActionGoToLastPage))
            {
                if (this.ProfileState7.ChangePageToLast(ProfileLayoutWorkspace7PageType.Touch))
                {
                    this.RequestPageRedraw("Switch to last page");
                }
            }
            else if (actionString.ActionName.EqualsNoCase(Zalbevan.CommonStrings.GenericPageActionBack) || actionString.ActionName.EqualsNoCase(Zalbevan.CommonStrings.DynamicFolderBack))
            {
                // The generic back action and the dynamic folder back action share the same
                // handling.
                this.GoBack();
            }
            else
            {
                return false;
            }

            return true;
        }

        protected override void OnContextualWheelAdjustmentFallback(String adjustmentName)
        {
            // Nothing is pushed when no adjustment-as-command state can be created for the
            // adjustment.
            if (ProfileState70AdjustmentAsCommand.TryCreate(_evteFen, this, adjustmentName, out var profileState70AdjustmentAsCommand))
            {
                this.PushProfileState(profileState70AdjustmentAsCommand);
                RequestPageRedraw($"{nameof(OnContextualWheelAdjustmentFallback)}");
            }
        }

        /// <summary>
        /// Pops one profile state, redraws and raises the state-changed event. When there is
        /// nothing to pop, it unlocks the default application if it is locked.
        /// </summary>
        private void GoBack()
        {
            if (this.PopProfileState())
            {
                this.RequestPageRedraw($"{nameof(DeviceState70)}.{nameof(this.GoBack)}()");
                this.SendStateChangedEvent();
            }
            else if (_evteFen.StateManager.IsDefaultApplicationLocked(this.DeviceInfo.Type))
            {
                _evteFen.StateManager.UnlockApplication(this.DeviceInfo.Type);
            }
        }

        protected override void PushProfileState(ProfileState profileState)
        {
            // A null state is ignored before it reaches the base stack.
            if (profileState is null)
            {
                return;
            }
            base.PushProfileState(profileState);

            // The state is started only after it becomes the top of the stack.
            profileState.Start();
            if (profileState is ProfileState70DynamicFolder dynamicFolderProfileState)
            {
                // The handler is attached before Activate, so generic action requests raised
                // during activation are forwarded.
                dynamicFolderProfileState.DynamicFolder.ExecuteGenericActionRequest += this.OnDynamicFolderExecuteGenericActionRequest;
                dynamicFolderProfileState.DynamicFolder.Activate();
            }
        }

        protected override Boolean PopProfileState()
        {
            // The top state is captured before the pop, because afterwards ProfileState refers to
            // the state below.
            var topState = this.ProfileState;
            var popped = base.PopProfileState();
            if (popped)
            {
                if (topState is ProfileState70DynamicFolder dynamicFolderProfileState)
                {
                    // Teardown mirrors PushProfileState in reverse: the folder is deactivated,
                    // then unhooked, then the state is stopped.
                    dynamicFolderProfileState.DynamicFolder.Deactivate();
                    dynamicFolderProfileState.DynamicFolder.ExecuteGenericActionRequest -= this.OnDynamicFolderExecuteGenericActionRequest;
                }
                topState.Stop();
            }
            return popped;
        }

        private void OnDynamicFolderExecuteGenericActionRequest(Object sender, ExecuteGenericActionRequestEventArgs executeGenericActionRequestEventArgs)
        {
            // Forwards a folder request as an action of the generic plugin, with the request's
            // Diff as the second argument.
            this.SendAction(new ActionString(CommonStrings.GenericPluginName, executeGenericActionRequestEventArgs.ActionName, executeGenericActionRequestEventArgs.ActionParameter), executeGenericActionRequestEventArgs.Diff);
        }

        // Implementation

        public Boolean Synchronize(SupportedApplication application, String profileName, String modeName, String workspaceName, String pageName)
        {
            // Outside sync mode nothing is changed and success is reported.
            if (!this.DeviceMode.IsSyncMode())
            {
                return true;
            }

            if (!_evteFen.ProfileManager.TryGetApplicationProfile(this.DeviceInfo.Type, application?.Name, profileName, out var applicationProfile))
            {
                return false;
            }

            // False is reported when no profile state can be obtained for the application and
            // mode.
            if (this.GetProfileState(application, modeName, applicationProfile) is not ProfileState7 deckProfile)
            {
                return false;
            }

            this.OnApplicationStateChanged(application, modeName);

            // The page is set on the state just obtained. Success is reported even if no page of
            // that name exists, and then no redraw is requested.
            if (deckProfile.SetPage(ProfileLayoutWorkspace7PageType.Touch, pageName))
            {
                this.RequestPageRedraw(nameof(this.Synchronize));
            }

            return true;
        }

        protected override void OnGoToSleep()
        {
            // The flag is set before pausing, so redraws requested from here on are dropped rather
            // than queued.
            this._dormant = true;
            _drawEngine70.Pause();
        }

        protected override void OnWakeUp()
        {
            // The flag is cleared before the redraw so that the redraw passes the dormant gate,
            // though it still needs the device to be visible.
            this._dormant = false;
            this._drawEngine70.Resume();
            this.RequestPageRedraw($"{nameof(OnWakeUp)}");
        }
    }
}
