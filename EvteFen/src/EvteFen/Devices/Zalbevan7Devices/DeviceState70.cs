/*
 * Keeps a touch-screen device's display and input in step with the active profile. It turns device
 * streaming and standby changes, profile, plugin and layout changes, and button events into page
 * or single-button redraw requests on a draw engine. Redraw requests are dropped while sleeping or
 * not streaming, and those two flags are kept current by device events and the sleep and wake
 * callbacks. Button events above a control-id threshold drive paging, state popping and
 * default-application locking. Other button events are resolved to the press action on the current
 * touch page and sent. Dynamic-folder and adjustment-as-command states are pushed onto and popped
 * off a stack, with their activation and event wiring tied to push and pop. OnStart subscribes to
 * device events and starts the draw engine paused.
 */
namespace EvteFen.Devices.Zalbevan7Devices
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Collections.Immutable;
    using System.Linq;

    using Zalbevan.DevicesImpl;
    using Zalbevan.ServiceImpl;

    using LoggingExceptionHandling;
    using Newtonsoft.Json.Linq;

    public class DeviceState70 : DeviceState7
    {
        /// <summary>
        /// Used by OnStart, OnStop and the device-state handler to subscribe to events and to query
        /// streaming, standby and DFU state.
        /// </summary>
        private readonly Zalbevan70Device device;
        private readonly DeviceState70DrawEngine drawEngine;
        /// <summary>
        /// Cached from device.IsStreaming() in OnStart and on every device state change; page and
        /// button redraw requests return early while it is false.
        /// </summary>
        private bool isStreaming;
        /// <summary>
        /// Set by OnGoToSleep and cleared by OnWakeUp; while true, redraws and button events are
        /// ignored and standby is not pushed back to loading.
        /// </summary>
        private bool isSleeping;
        /// <summary>
        /// One bit per control id, set on press and cleared on release, and passed to the draw
        /// engine with every redraw request; control ids used as indexes must be below its length
        /// or BitArray throws ArgumentOutOfRangeException.
        /// </summary>
        private readonly BitArray pressedButtons;
        /// <summary>
        /// True from a long press of the control whose id equals NumericConstants.azw(146) until
        /// its release, which unlocks the default application; while true, the forward navigation
        /// control wraps from the last page to the first.
        /// </summary>
        private bool isDefaultApplicationHeld;
        /// <summary>
        /// Set when a long press on an adjustment-as-command button has been handled, so the
        /// following release sends nothing; that release clears it.
        /// </summary>
        private bool isLongPressHandled;
        /// <summary>
        /// Marks controls whose next release must be swallowed: set by long presses on the other
        /// navigation controls, and on a press when handling it left the control mapped to a
        /// different action.
        /// </summary>
        private readonly BitArray ignoredButtons;

        public DeviceState70(INativeApi nativeApi, EvteFen evteFen, DeviceInfo deviceInfo, DeviceMode deviceMode)
            : base(nativeApi, evteFen, deviceInfo, deviceMode)
        {
            this.pressedButtons = new BitArray(NumericConstants.azw(146), false);
            this.ignoredButtons = new BitArray(NumericConstants.azw(151), false);

            evteFen.CheckNullArgument(nameof(evteFen));

            // This is null when Device is not an Zalbevan70Device.
            this.device = Device as Zalbevan70Device;
            var imageFormat = ZalbevanSettings.Instance.Get(StringResources.GetString(86211), (BitmapImageFormat)NumericConstants.azw(13), StringResources.GetString(86239));
            // The draw engine calls back into TryCreateActionImage to render action images, and
            // shares the application's animated image manager.
            this.drawEngine = new DeviceState70DrawEngine(this.device, imageFormat, this.TryCreateActionImage, evteFen.AnimatedImageManager);
        }

        protected override void OnStart()
        {
            // The base class starts first, then the device events are wired before the draw engine
            // starts, so no state change is missed.
            base.OnStart();
            this.device.KeepAliveTimedOut += this.OnKeepAliveTimedOut;
            this.device.DeviceStateChanged += this.OnDeviceStateChanged;
            // Starting paused means nothing is drawn until streaming is confirmed here or by a
            // later DeviceStateChanged event.
            this.drawEngine.StartPaused();
            this.isStreaming = this.device.IsStreaming();
            if (this.isStreaming)
            {
                this.drawEngine.Resume();
            }

            if (this.device.IsDfuMode())
            {
                this.device.ExitDfuMode();
            }

            // The device is queried again instead of using isStreaming, because exiting DFU mode
            // may have changed its state.
            if (!this.device.IsStreaming())
            {
                this.device.SetDeviceState(Zalbevan70DeviceState.StreamingLoading);
            }
        }

        /// <summary>
        /// Tears down in reverse order of OnStart: events first so no handler runs against a
        /// stopped engine, and the base class last.
        /// </summary>
        protected override void OnStop()
        {
            this.device.KeepAliveTimedOut -= this.OnKeepAliveTimedOut;
            this.device.DeviceStateChanged -= this.OnDeviceStateChanged;
            this.drawEngine.Stop();
            base.OnStop();
        }

        protected override void OnRedrawDevice()
        {
            this.RequestPageRedraw(StringResources.GetString(86230));
        }

        protected override void OnClearImageCache()
        {
            // Only empties the cache; nothing is redrawn until a later redraw request.
            this.drawEngine.ImageCache.Clear();
        }

        protected override void OnResetDevice()
        {
        }

        /// <summary>
        /// A keep-alive timeout triggers a full page redraw, which is still dropped if sleeping or
        /// not streaming.
        /// </summary>
        private void OnKeepAliveTimedOut(object s, DeviceKeepAliveTimeoutEventArgs e)
        {
            this.RequestPageRedraw(StringResources.GetString(86175));
        }

        /// <summary>
        /// Refreshes the streaming flag and resumes or pauses drawing to match. If the device
        /// dropped into standby while awake, it is asked to load streaming again. For example, a
        /// standby report while awake leaves isStreaming false, pauses the engine and sets
        /// StreamingLoading; while asleep the device stays in standby.
        /// </summary>
        private void OnDeviceStateChanged(object s, Zalbevan70DeviceStateChangedEventArgs e)
        {
            // The flag must be updated before RequestPageRedraw, which returns early when it is
            // false.
            this.isStreaming = this.device.IsStreaming();
            if (this.isStreaming)
            {
                // The redraw is queued before the engine resumes, so the full page is drawn once
                // drawing restarts.
                this.RequestPageRedraw(StringResources.GetString(86098));
                this.drawEngine.Resume();
            }
            else
            {
                this.drawEngine.Pause();
            }

            if (this.isSleeping || !this.device.IsStandby())
            {
                return;
            }

            this.device.SetDeviceState(Zalbevan70DeviceState.StreamingLoading);
        }

        protected override void OnProfileStateChanged(ProfileState profileState)
        {
            // The base handler runs first so ProfileState7 already reflects the new state when the
            // page is redrawn.
            base.OnProfileStateChanged(profileState);
            this.drawEngine.ImageCache.Clear();
            this.RequestPageRedraw(StringResources.GetString(86065));
        }

        protected override void OnPluginLanguageChanged()
        {
            this.drawEngine.ImageCache.Clear();
            this.RequestPageRedraw(StringResources.GetString(86043));
        }

        /// <summary>
        /// elementType is read as layout item flags. Folder changes are handled as an image change
        /// for the element name and return without a page redraw. Adjustment changes invalidate an
        /// action built from mode, workspace and element; for example element "Foo" in mode M and
        /// workspace W gives the parameter "M/W/Foo". They then fall through to the full page
        /// redraw.
        /// </summary>
        protected override void OnApplicationProfileLayoutModified(object elementType, string elementName)
        {
            var itemTypes = (ProfileLayout70ItemTypes)elementType;
            if (itemTypes.HasFlag(ProfileLayout70ItemTypes.ActionFolder))
            {
                this.OnPluginActionImageChanged(elementName, false);
                return;
            }

            if (itemTypes.HasFlag(ProfileLayout70ItemTypes.Adjustment))
            {
                var actionName = ActionString.ToString(StringResources.GetString(88027), $"{this.ProfileState7.ModeName}/{this.ProfileState7.WorkspaceName}/{elementName}");
                this.OnPluginActionImageChanged(actionName, false);
            }

            this.RequestPageRedraw($"Application profile element {elementType} {elementName} has changed. Redrawing.");
        }

        protected override void OnPluginAdjustmentValueChanged(string actionName)
        {
            // The cached image is removed first so the redraw renders a new one instead of reusing
            // it.
            this.drawEngine.ImageCache.RemoveImage(actionName);
            this.RedrawActionImage(actionName);
        }

        /// <summary>
        /// Invalidates and redraws every touch control affected by an action image change,
        /// including template-derived profile actions. Unless the name is already an
        /// adjustment-as-command name, its adjustment-as-command counterpart is also refreshed.
        /// </summary>
        protected override void OnPluginActionImageChanged(string actionName, bool affectsAllParameters)
        {
            void RedrawImage(string name, bool allParameters)
            {
                this.drawEngine.ImageCache.RemoveImage(name, allParameters);
                if (allParameters)
                {
                    // When all parameter variants are invalidated, controls are looked up by the
                    // action name without its parameter.
                    var text = ActionString.WithNoParameter(name);
                    this.RedrawActionImage(text);
                }
                else
                {
                    this.RedrawActionImage(name);
                }

                if (this.ApplicationProfile != null)
                {
                    // Profile actions built from this name as a template show the same image, so
                    // their controls are redrawn too.
                    foreach (var actionString in this.ApplicationProfile.GetProfileActionsForTemplate(name))
                    {
                        this.RedrawActionImage(actionString.Name);
                    }
                }
            }

            // An active adjustment-as-command state is told about the change before any controls
            // are redrawn.
            if (this.ProfileState7 is ProfileState70AdjustmentAsCommand profileState70AdjustmentAsCommand)
            {
                profileState70AdjustmentAsCommand.OnPluginActionImageChanged(actionName);
            }

            var changedAction = new ActionString(actionName);
            RedrawImage(actionName, affectsAllParameters);
            if (ServiceStrings.IsAdjustmentAsCommand(changedAction))
            {
                return;
            }

            // The counterpart name is always invalidated for its single parameter, whatever
            // affectsAllParameters was.
            actionName = ServiceHelpers.CreateAdjustmentAsCommandActionName(actionName);
            RedrawImage(actionName, false);
        }

        protected override void OnContextualWheelAdjustmentChanged(List<string> actionNames)
        {
            foreach (var actionName in actionNames)
            {
                // Each changed name is treated as a single-parameter image change.
                this.OnPluginActionImageChanged(actionName, false);
            }
        }

        protected override void OnPluginDynamicFolderActionNamesChanged(string pluginName, string dynamicFolderName,
            DeviceControlType deviceControlTypes)
        {
            // Only reacts when the active state is a dynamic folder whose name matches
            // case-insensitively; other changes are ignored.
            var dynamicFolderState = this.ProfileState as ProfileState70DynamicFolder;
            if (dynamicFolderState != null && dynamicFolderState.DynamicFolder.Name.EqualsNoCase(dynamicFolderName))
            {
                dynamicFolderState.UpdateTouchPages();
                this.RequestPageRedraw(StringResources.GetString(87262));
            }
        }

        /// <summary>
        /// Plugin load, unload and status changes all go through RedrawPluginImages and differ only
        /// in the logged reason.
        /// </summary>
        protected override void OnPluginLoaded(string pluginName)
        {
            this.RedrawPluginImages(pluginName, StringResources.GetString(87184));
        }

        protected override void OnPluginUnloaded(string pluginName)
        {
            this.RedrawPluginImages(pluginName, StringResources.GetString(87159));
        }

        protected override void OnPluginStatusChanged(PluginStatusMessage pluginStatusMessage)
        {
            this.RedrawPluginImages(pluginStatusMessage.PluginName, StringResources.GetString(87078));
        }

        /// <summary>
        /// Drops the plugin's cached images, then redraws only the touch controls whose press
        /// action belongs to that plugin. With no profile state or no touch page, only the cache is
        /// cleared.
        /// </summary>
        private void RedrawPluginImages(string pluginName, string reason)
        {
            this.drawEngine.ImageCache.RemoveImagesForPlugin(pluginName);
            ProfileLayoutPage7 profileLayoutPage = null;
            if (this.ProfileState7?.TryGetPage(ProfileLayoutWorkspace7PageType.Touch, out profileLayoutPage) ?? false)
            {
                foreach (var profileLayoutControl in profileLayoutPage.Controls)
                {
                    var actionString = new ActionString(profileLayoutControl.PressAction);
                    if (ServiceStrings.HasPluginName(actionString, pluginName))
                    {
                        this.RequestButtonRedraw(profileLayoutControl.ControlId, reason);
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing without a profile state; otherwise each touch control mapped to the action
        /// gets a button redraw whose reason names the action.
        /// </summary>
        private void RedrawActionImage(string actionName)
        {
            if (this.ProfileState7 == null)
            {
                return;
            }

            foreach (var profileLayoutControl in this.ProfileState7.GetActionControls(ProfileLayoutWorkspace7PageType.Touch, actionName))
            {
                this.RequestButtonRedraw(profileLayoutControl.ControlId, StringResources.GetString(87060) + actionName + StringResources.GetString(84935));
            }
        }

        /// <summary>
        /// Collects the press action of every control on the current touch page, in control order,
        /// and hands them to the draw engine with the pressed-button bits. Returns without drawing
        /// while sleeping, not streaming, without a profile state or without a touch page.
        /// </summary>
        private void RequestPageRedraw(string reason)
        {
            if (this.isSleeping)
            {
                return;
            }

            if (!this.isStreaming || this.ProfileState7 == null)
            {
                return;
            }

            ProfileLayoutPage7 profileLayoutPage;
            if (!this.ProfileState7.TryGetPage(ProfileLayoutWorkspace7PageType.Touch, out profileLayoutPage))
            {
                return;
            }

            var array = (from control in profileLayoutPage.Controls
                                     select control.PressAction).ToArray<string>();
            this.drawEngine.RequestPageRedraw(array, this.pressedButtons, reason, Application.Name);
        }

        /// <summary>
        /// Applies the same sleep and streaming gates as a page redraw but needs no profile state,
        /// since the engine redraws by control id.
        /// </summary>
        private void RequestButtonRedraw(int controlId, string reason)
        {
            if (this.isSleeping)
            {
                return;
            }

            if (!this.isStreaming)
            {
                return;
            }

            this.drawEngine.RequestButtonRedraw(controlId, this.pressedButtons, reason, Application.Name);
        }

        /// <summary>
        /// Adapts CreateActionImage to the try pattern the draw engine expects, returning false
        /// when no image was produced.
        /// </summary>
        private bool TryCreateActionImage(string actionName, PluginImageSize imageSize, BitmapRotation rotation, ActionImageBuilderFlags flags,
            out BitmapImage image)
        {
            image = ApplicationProfileImages.CreateActionImage(this._evteFen, this, actionName, imageSize, rotation, flags);
            return image != null;
        }

        /// <summary>
        /// These three case-insensitive action names are sent on release instead of press, as
        /// decided in OnButtonEvent.
        /// </summary>
        private static bool IsDynamicFolderNavigationAction(ActionString actionString)
        {
            return actionString.ActionName.EqualsNoCase(StringResources.GetString(84932)) ||
                   actionString.ActionName.EqualsNoCase(StringResources.GetString(84655)) ||
                   actionString.ActionName.EqualsNoCase(StringResources.GetString(84614));
        }

        /// <summary>
        /// True only when a profile state exists, the control has a press action on the current
        /// touch page, and that action equals actionName ignoring case.
        /// </summary>
        private bool IsButtonMappedTo(int controlId, string actionName)
        {
            string mappedActionName;
            return this.ProfileState7 != null && this.ProfileState7.TryGetActionName(ProfileLayoutWorkspace7PageType.Touch, controlId, DeviceControlActionType.Press, out mappedActionName) && actionName.EqualsNoCase(mappedActionName);
        }

        protected override void OnButtonEvent(DeviceButtonEvent2 deviceButtonEvent)
        {
            // Pops an adjustment-as-command state if one is on top; only when that fails does it
            // change page by diff, because of the short-circuit. For example, diff -1 with such a
            // state on top pops it and stays on the same page. Either success triggers a page
            // redraw.
            bool PopUpOrChangePage(int diff)
            {
                if (PopUp() || this.ProfileState7.ChangePage(ProfileLayoutWorkspace7PageType.Touch, diff))
                {
                    this.RequestPageRedraw($"Go to page {diff} after popping the Adjustment as Command.");
                    return true;
                }

                return false;
            }

            bool PopUp()
            {
                return this.ProfileState7 is ProfileState70AdjustmentAsCommand && this.PopProfileState();
            }

            // All button events are dropped while sleeping.
            if (this.isSleeping || deviceButtonEvent == null)
            {
                return;
            }

            var controlId = deviceButtonEvent.ControlId;
            var isPress = deviceButtonEvent.IsPress();
            var isRelease = deviceButtonEvent.IsRelease();

            // Ids above this constant are fixed navigation controls handled here; every path in
            // this branch returns before the action lookup below.
            if (controlId > NumericConstants.azw(17))
            {
                // A long press on any other navigation control marks it so its release is
                // swallowed. On the NumericConstants.azw(146) control it locks the default
                // application, but only in normal mode and when the current application is not
                // already the default.
                if (deviceButtonEvent.IsLongPress())
                {
                    if (NumericConstants.azw(146) != controlId)
                    {
                        this.ignoredButtons.Set(controlId, true);
                        return;
                    }

                    if (!this.DeviceMode.IsNormalMode() || Application.IsDefaultApplication())
                    {
                        return;
                    }

                    this.isDefaultApplicationHeld = true;
                    this._evteFen.StateManager.LockDefaultApplication(this.ApplicationProfile.DeviceType);
                    return;
                }

                // Release handling, in order: swallow a marked release, unlock a held default
                // application, then page back or forward depending on the control.
                if (isRelease)
                {
                    if (this.ignoredButtons.Get(controlId))
                    {
                        this.ignoredButtons.Set(controlId, false);
                        return;
                    }

                    if (this.isDefaultApplicationHeld && NumericConstants.azw(146) == controlId)
                    {
                        this.isDefaultApplicationHeld = false;
                        this._evteFen.StateManager.UnlockApplication(this.ApplicationProfile.DeviceType);
                        return;
                    }

                    if (NumericConstants.azw(146) == controlId)
                    {
                        PopUpOrChangePage(-1);
                        return;
                    }

                    // The forward control first pops or moves one page ahead. Only when neither
                    // worked, the default application is held and the last page is showing does it
                    // wrap to the first page; on page 3 of 3, ChangePage(1) fails and the page
                    // becomes page 1.
                    if (NumericConstants.azw(90) == controlId && !PopUpOrChangePage(1)
                        && this.isDefaultApplicationHeld
                        && this.ProfileState7.IsLastPage(ProfileLayoutWorkspace7PageType.Touch)
                        && this.ProfileState7.ChangePageToFirst(ProfileLayoutWorkspace7PageType.Touch))
                    {
                        this.RequestPageRedraw(StringResources.GetString(84604));
                    }
                }

                return;
            }

            string text;
            // Controls with no press action on the current touch page are ignored entirely, so
            // their pressed bit is not updated either.
            if (!this.ProfileState7.TryGetActionName(
                    ProfileLayoutWorkspace7PageType.Touch, controlId,
                    DeviceControlActionType.Press, out text) || text == null)
            {
                return;
            }

            var actionString = new ActionString(text);
            if (deviceButtonEvent.EventType == DeviceControlEventType.Press)
            {
                // Telemetry is recorded only for plain Press events, together with the current
                // touch page index.
                var num = this.ProfileState7.GetPageIndex(ProfileLayoutWorkspace7PageType.Touch);
                ServiceTelemetrySender.RegisterButtonClick(
                    this.DeviceInfo, actionString, controlId,
                    this.ApplicationProfile.ApplicationName,
                    this.ApplicationProfile.DisplayName, num);
            }

            // The finally block also runs after the early returns inside try, so pressed bits and
            // the button redraw are updated for every mapped control.
            try
            {
                // A swallowed release still clears its pressed bit in finally; the ignore mark
                // itself is reset on the next press.
                if (isRelease && this.ignoredButtons.Get(controlId))
                {
                    return;
                }

                // Handling by the base class takes precedence; if it consumed the event, nothing
                // else is sent.
                if (this.TryProcessButtonEvent(actionString, deviceButtonEvent))
                {
                    return;
                }

                string adjustmentName;
                // Adjustment-as-command buttons send their action on release. A long press, when
                // the feature flag is set, sends the adjustment's reset action if the plugin
                // provides one, and suppresses the following release.
                if (ServiceStrings.TryGetAdjustmentAsCommandActionName(actionString, out adjustmentName))
                {
                    if (isRelease)
                    {
                        if (this.isLongPressHandled)
                        {
                            this.isLongPressHandled = false;
                            return;
                        }
                        this.SendAction(actionString, 0);
                        return;
                    }
                    else
                    {
                        if (deviceButtonEvent.IsLongPress() && Zalbevan.Helpers.IsFeatureFlagSet(StringResources.GetString(84276)))
                        {
                            var resetActionString = new ActionString(adjustmentName).ToResetAction();
                            if (this._evteFen.PluginManager.PluginActionExists(resetActionString))
                            {
                                this.SendAction(resetActionString, 0);
                            }

                            this.isLongPressHandled = true;
                        }

                        return;
                    }
                }
                else if (DeviceState70.IsDynamicFolderNavigationAction(actionString) ? isRelease : isPress)
                {
                    this.SendAction(actionString, 0);
                }
            }
            finally
            {
                if (isPress)
                {
                    // The mapping is checked after the press was processed. If the press changed
                    // what the control is mapped to, for example by changing page, the release is
                    // swallowed rather than acting on the new mapping.
                    this.ignoredButtons.Set(controlId, this.IsButtonMappedTo(controlId, text) == false);
                }

                if (isPress | isRelease)
                {
                    // Event types that are neither press nor release leave the pressed bit and the
                    // drawing unchanged.
                    this.pressedButtons.Set(controlId, isPress);
                    this.RequestButtonRedraw(controlId, isPress ? StringResources.GetString(84164) : StringResources.GetString(84171));
                }
            }
        }

        /// <summary>
        /// Handles the built-in navigation actions. It returns true whenever the name matched one
        /// of them, even if nothing changed, and false otherwise.
        /// </summary>
        protected override bool OnSendActionFallback(ActionString actionString, int clicks)
        {
            if (actionString.ActionName.EqualsNoCase(StringResources.GetString(85485)))
            {
                // The folder is found from the plugin name and action parameter; if none is found
                // nothing happens, but the action still counts as handled.
                var dynamicFolder = this._evteFen.PluginManager.GetDynamicFolder(actionString.PluginName,
                    actionString.ActionParameter);
                if (dynamicFolder != null)
                {
                    var dynamicFolderState = new ProfileState70DynamicFolder(this._evteFen, this, dynamicFolder);
                    this.PushProfileState(dynamicFolderState);
                    this.RequestPageRedraw(StringResources.GetString(85502));
                }
            }
            else if (actionString.ActionName.EqualsNoCase(StringResources.GetString(85445)))
            {
                // Any pushed state is popped first, so the named page is then selected on the
                // state that becomes active.
                if (this.PopProfileState())
                {
                    Tracer.Trace(StringResources.GetString(85421));
                    this.RequestPageRedraw(StringResources.GetString(85305));
                }

                string pluginItemName;
                string actionParameter;
                string pageName;
                if (GenericActions.TrySplitPageChangeParameter(actionString.ActionParameter, null,
                        out pluginItemName, out actionParameter, out pageName))
                {
                    if (this.ProfileState7.SetPage(ProfileLayoutWorkspace7PageType.Touch, pageName))
                    {
                        this.RequestPageRedraw(StringResources.GetString(85270));
                    }
                }
            }
            else if (actionString.ActionName.EqualsNoCase(StringResources.GetString(85222)))
            {
                // Relative, first and last page changes redraw only when the profile state reports
                // that the page actually changed.
                if (this.ProfileState7.ChangePage(ProfileLayoutWorkspace7PageType.Touch, 1))
                {
                    this.RequestPageRedraw(StringResources.GetString(85239));
                }
            }
            else if (actionString.ActionName.EqualsNoCase(StringResources.GetString(85185)))
            {
                if (this.ProfileState7.ChangePage(ProfileLayoutWorkspace7PageType.Touch, -1))
                {
                    this.RequestPageRedraw(StringResources.GetString(85054));
                }
            }
            else if (actionString.ActionName.EqualsNoCase(StringResources.GetString(82934)))
            {
                if (this.ProfileState7.ChangePageToFirst(ProfileLayoutWorkspace7PageType.Touch))
                {
                    this.RequestPageRedraw(StringResources.GetString(82884));
                }
            }
            else if (actionString.ActionName.EqualsNoCase(StringResources.GetString(82901)))
            {
                if (this.ProfileState7.ChangePageToLast(ProfileLayoutWorkspace7PageType.Touch))
                {
                    this.RequestPageRedraw(StringResources.GetString(82811));
                }
            }
            else if (
                      actionString.ActionName.EqualsNoCase(StringResources.GetString(82805)) ||
                      actionString.ActionName.EqualsNoCase(StringResources.GetString(82707)))
            {
                // Both action names share the same back behavior.
                this.GoBack();
            }
            else
            {
                return false;
            }

            return true;
        }

        protected override void OnContextualWheelAdjustmentFallback(string adjustmentName)
        {
            // A state is pushed and the page redrawn only if an adjustment-as-command state could
            // be created for this adjustment.
            if (!ProfileState70AdjustmentAsCommand.TryCreate(this._evteFen, this, adjustmentName, out var adjustmentState))
            {
                return;
            }

            this.PushProfileState(adjustmentState);
            this.RequestPageRedraw(StringResources.GetString(82534));
        }

        /// <summary>
        /// Pops one pushed state and signals the change; at the bottom of the stack, it unlocks the
        /// default application if it is locked.
        /// </summary>
        private void GoBack()
        {
            if (this.PopProfileState())
            {
                this.RequestPageRedraw(StringResources.GetString(82550));
                this.SendStateChangedEvent();
                return;
            }

            if (this._evteFen.StateManager.IsDefaultApplicationLocked(this.DeviceInfo.Type))
            {
                this._evteFen.StateManager.UnlockApplication(this.DeviceInfo.Type);
            }
        }

        /// <summary>
        /// A null state is ignored. The state is started after the base push. A dynamic folder also
        /// gets its generic-action event wired and is activated, which PopProfileState undoes.
        /// </summary>
        protected override void PushProfileState(ProfileState profileState)
        {
            if (profileState == null)
            {
                return;
            }

            base.PushProfileState(profileState);
            profileState.Start();
            var profileState70DynamicFolder = profileState as ProfileState70DynamicFolder;
            if (profileState70DynamicFolder == null)
            {
                return;
            }

            profileState70DynamicFolder.DynamicFolder.ExecuteGenericActionRequest +=
                this.OnDynamicFolderExecuteGenericActionRequest;
            profileState70DynamicFolder.DynamicFolder.Activate();
        }

        protected override bool PopProfileState()
        {
            // The top state is captured before the base pop so that the state actually removed can
            // be torn down.
            var profileState = this.ProfileState;
            var flag = base.PopProfileState();
            if (flag)
            {
                var profileState70DynamicFolder = profileState as ProfileState70DynamicFolder;
                if (profileState70DynamicFolder != null)
                {
                    profileState70DynamicFolder.DynamicFolder.Deactivate();
                    profileState70DynamicFolder.DynamicFolder.ExecuteGenericActionRequest -=
                        this.OnDynamicFolderExecuteGenericActionRequest;
                }

                // Teardown happens only when the base pop succeeded; a failed pop leaves the top
                // state running.
                profileState.Stop();
            }

            return flag;
        }

        private void OnDynamicFolderExecuteGenericActionRequest(object sender, ExecuteGenericActionRequestEventArgs e)
        {
            // Generic action requests from an active dynamic folder are sent under the generic
            // plugin name, with the request's Diff used as the click count.
            this.SendAction(new ActionString(CommonStrings.GenericPluginName, e.ActionName, e.ActionParameter), e.Diff);
        }

        /// <summary>
        /// Outside sync mode it does nothing and reports success. It returns false only when the
        /// profile cannot be found or no ProfileState7 is produced; a page name that cannot be set
        /// still returns true, just without a redraw.
        /// </summary>
        public bool Synchronize(SupportedApplication application, string profileName, string modeName,
            string ignoredInputProfileType, string pageName)
        {
            if (!this.DeviceMode.IsSyncMode())
            {
                return true;
            }

            ApplicationProfile applicationProfile;
            if (!this._evteFen.ProfileManager
                .TryGetApplicationProfile(
                    this.DeviceInfo.Type, application?.Name, profileName, out applicationProfile))
            {
                return false;
            }

            // The as-cast yields null for other state types, which is reported as failure.
            var profileState70 = this.GetProfileState(application, modeName, applicationProfile) as ProfileState7;
            if (profileState70 == null)
            {
                return false;
            }

            this.OnApplicationStateChanged(application, modeName);
            if (profileState70.SetPage(ProfileLayoutWorkspace7PageType.Touch, pageName))
            {
                this.RequestPageRedraw(StringResources.GetString(82508));
            }

            return true;
        }

        protected override void OnGoToSleep()
        {
            // Pausing the engine together with setting the flag stops all drawing until wake-up.
            this.isSleeping = true;
            this.drawEngine.Pause();
        }

        protected override void OnWakeUp()
        {
            // The flag is cleared before the redraw, because RequestPageRedraw returns early while
            // sleeping; requests made during sleep were dropped, so the whole page is redrawn.
            this.isSleeping = false;
            this.drawEngine.Resume();
            this.RequestPageRedraw(StringResources.GetString(82402));
        }
    }
}
