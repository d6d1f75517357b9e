/*
 * Exposes plugin, message-center, action-editor and profile-action operations to WebSocket
 * clients, and forwards plugin events back to them. Each request handler reads its parameters from
 * the WebSocketRequest and hands the work to evteFen's PluginManager, its PluginInstaller or the
 * application profile, returning that result as the response. The event handlers either broadcast
 * with SendEvent or target the client whose id the event carries, so installation progress reaches
 * only the requester. The editedActionName field tracks the one action editor treated as open; the
 * editor start and finish reports and OnConfigurationWindowStopped keep it current. Copying
 * profile actions runs through a JsonProfileWriter in one of two modes, by group or by a list of
 * names.
 */
#nullable disable
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Microsoft.Win32;
using Newtonsoft.Json;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace EvteFen
{
    public partial class ZalbevanWebSocketServer
    {
        [WebSocketServerMethod]
        private object RemoveAllMessageCenterItems(WebSocketRequest request)
        {
            // The whole message center is cleared whatever the request holds, and the call reports
            // true without checking anything.
            evteFen.MessageCenter.Clear();
            return true;
        }

        [WebSocketServerMethod]
        private object RemoveMessageCenterItem(WebSocketRequest request)
        {
            // The id is required, and RemoveItem's own result is passed back, so the client learns
            // whether an item with that id was removed.
            var messageCenterItemId = request.GetRequiredParameterString(ServiceStrings.Id);
            return evteFen.MessageCenter.RemoveItem(messageCenterItemId);
        }

        [WebSocketServerMethod]
        private object GetPlugins(WebSocketRequest request)
        {
            // Only plugins for the request's device type are listed; because LINQ OrderBy is
            // stable, each group keeps the order PluginManager returned.
            var deviceType = request.GetDeviceType();

            // Enabled plugins come first in the returned list, followed by disabled ones (GetPlugins holds both).
            return evteFen.PluginManager.GetPlugins(deviceType).OrderBy(plugin => plugin is DisabledPlugin).Select(plugin => new PluginInfoModel(plugin, evteFen)).ToList();
        }

        [WebSocketServerMethod]
        private object EnablePlugin(WebSocketRequest request)
        {
            // The plugin name comes from the request, and EnablePlugin's result is returned
            // unchanged.
            var pluginName = request.GetPluginName();
            return evteFen.PluginManager.EnablePlugin(pluginName);
        }

        [WebSocketServerMethod]
        private object GetDynamicButtonPages(WebSocketRequest request)
        {
            // GetPlugin resolves the target plugin from the request, and the mode name then
            // selects which of its button pages count as visible.
            var plugin = GetPlugin(request);
            var modeName = request.GetModeName();
            return plugin.DynamicButtonPages.GetVisiblePages(modeName);
        }

        [WebSocketServerMethod]
        private object GetDynamicEncoderPages(WebSocketRequest request)
        {
            // Works like the button-page handler but reads the plugin's encoder pages.
            var plugin = GetPlugin(request);
            var modeName = request.GetModeName();
            return plugin.DynamicEncoderPages.GetVisiblePages(modeName);
        }

        private void OnPluginAdjustmentValueChanged(object sender, PluginAdjustmentValueChangedEventArgs args)
        {
            // No client id is passed, so adjustment value changes go to every connected client.
            this.SendEvent(ServiceStrings.OnPluginAdjustmentValueChanged, args);
        }

        private void OnParsePluginPackageFileRequest(object sender, ParsePluginPackageFileRequestEventArgs args)
        {
            this.SendEvent(ServiceStrings.OnParsePluginPackageFileRequest, args);
        }

        private void OnInstallPluginFromMarketplaceRequest(object sender, InstallPluginFromMarketplaceRequestEventArgs args)
        {
            // The event carries the id of the client that asked for the marketplace install, and
            // only that client receives it.
            this.SendEvent(args.ClientId, ServiceStrings.OnInstallPluginFromMarketplaceRequest, args);
        }

        [WebSocketServerMethod]
        private object InstallPluginFromMarketplace(WebSocketRequest request)
        {
            // The login check comes before any parameter is read, so marketplace work is not
            // started when it fails.
            this.RequireLogin();

            var cloudPluginId = request.GetRequiredParameterString(ServiceStrings.CloudPluginId);
            return evteFen.PluginManager.PluginInstaller.InstallPluginFromMarketplace(request.ClientId, cloudPluginId);
        }

        [WebSocketServerMethod]
        private object InstallPluginsFromMarketplace(WebSocketRequest request)
        {
            this.RequireLogin();

            // The ids come from the request's data array rather than a named parameter; the client
            // id lets installer events find their way back to this caller.
            var cloudPluginIds = request.GetDataAsStringArray();
            return evteFen.PluginManager.PluginInstaller.InstallPluginsFromMarketplace(request.ClientId, cloudPluginIds);
        }

        [WebSocketServerMethod]
        private object CancelPluginInstallationFromMarketplace(WebSocketRequest request)
        {
            this.RequireLogin();

            // Cancellation is keyed only by the client id, so it applies to whatever marketplace
            // installation that client started.
            return evteFen.PluginManager.PluginInstaller.CancelPluginInstallationFromMarketplace(request.ClientId);
        }

        [WebSocketServerMethod]
        private object ParsePluginPackageFile(WebSocketRequest request)
        {
            // Unlike the marketplace handlers, the file-based handlers make no login check; the
            // path is passed as given with the client id.
            var filePath = request.GetFileName();
            return evteFen.PluginManager.PluginInstaller.ParsePluginPackageFile(request.ClientId, filePath);
        }

        [WebSocketServerMethod]
        private object InstallPluginFromFile(WebSocketRequest request)
        {
            var filePath = request.GetFileName();
            // Installs from the same kind of file path that ParsePluginPackageFile inspects, again
            // tagged with the requesting client.
            return evteFen.PluginManager.PluginInstaller.InstallPluginFromFile(request.ClientId, filePath);
        }

        [WebSocketServerMethod]
        private object UninstallPlugin(WebSocketRequest request)
        {
            var pluginName = request.GetPluginName();
            // The client id goes with the uninstall so resulting installer events can be routed to
            // this caller.
            return evteFen.PluginManager.PluginInstaller.UninstallPlugin(request.ClientId, pluginName);
        }

        private void OnPluginInstallationStarted(object sender, PluginInstallerInstallationStartedEventArgs args)
        {
            // Installation start and finish notices are sent only to the client named in the event
            // args.
            this.SendEvent(args.ClientId, ServiceStrings.OnPluginInstallationStarted, args);
        }

        private void OnPluginInstallationFinished(object sender, PluginInstallerInstallationFinishedEventArgs args)
        {
            this.SendEvent(args.ClientId, ServiceStrings.OnPluginInstallationFinished, args);
        }

        private void OnPluginLoaded(object sender, PluginLoadedEventArgs args)
        {
            // The event supplies only a name, so the plugin is looked up again to build a full
            // PluginInfoModel; the anonymous object gives clients the name and the model side by
            // side.
            var plugin = this.evteFen.PluginManager.GetPlugin(args.PluginName);
            var pluginInfo = new { pluginName = args.PluginName, pluginInfo = new PluginInfoModel(plugin, this.evteFen) };
            this.SendEvent(ServiceStrings.OnPluginLoaded, pluginInfo);
        }

        private void OnPluginUnloaded(object sender, PluginUnloadedEventArgs args)
        {
            // Unload events are broadcast with their args unchanged, unlike the load event, which
            // is enriched.
            this.SendEvent(ServiceStrings.OnPluginUnloaded, args);
        }

        [WebSocketServerMethod]
        private object GetPluginsForInstalledApplications(WebSocketRequest request)
        {
            // At most one device type is taken from the request, and it is passed on along with
            // the client id.
            var deviceType = request.GetSingleDeviceTypeOrNone();
            return evteFen.PluginManager.PluginInstaller.GetPluginsForInstalledApplications(request.ClientId, deviceType);
        }

        [WebSocketServerMethod]
        private object GetPluginsForMarketplacePackages(WebSocketRequest request)
        {
            var deviceType = request.GetSingleDeviceTypeOrNone();
            // Package ids are read from the request data and checked against the given device
            // type.
            var packageIds = request.GetDataAsPackageIdArray();
            return evteFen.PluginManager.PluginInstaller.GetPluginsForMarketplacePackages(request.ClientId, deviceType, packageIds);
        }

        [WebSocketServerMethod]
        private object StartPluginApplicationsCheck(WebSocketRequest request)
        {
            // A missing or empty plugin name selects package mode: an empty string behaves the
            // same as an absent parameter.
            var pluginName = request.GetParameterString(ServiceStrings.PluginName, null);
            if (!string.IsNullOrEmpty(pluginName))
            {
                // With a plugin name, the check of applications to close runs for that installed
                // plugin.
                return evteFen.PluginManager.PluginInstaller.ApplicationsToClose.Start(request.ClientId, pluginName);
            }

            var packageIds = request.GetDataAsPackageIdArray();
            // Otherwise the check runs for the listed packages; in both cases results reach the
            // client through OnPluginApplicationsToCloseListChanged.
            return evteFen.PluginManager.PluginInstaller.ApplicationsToClose.Start(request.ClientId, packageIds);
        }

        [WebSocketServerMethod]
        private object CancelPluginApplicationsCheck(WebSocketRequest request)
        {
            // Cancel's outcome is not inspected; the request always reports true.
            evteFen.PluginManager.PluginInstaller.ApplicationsToClose.Cancel(request.ClientId);
            return true;
        }

        private void OnPluginApplicationsToCloseListChanged(object sender, PluginApplicationsToCloseEventArgs args)
        {
            // Updated lists of applications to close go only to the client that started the check.
            this.SendEvent(args.ClientId, ServiceStrings.OnPluginApplicationsToCloseListChanged, args);
        }
        [WebSocketServerMethod]
        private object GetPluginColors(WebSocketRequest request)
        {
            var pluginName = request.GetPluginName();
            return evteFen.PluginManager.GetPluginColors(pluginName);
        }

        [WebSocketServerMethod]
        private object SetPluginColors(WebSocketRequest request)
        {
            var pluginName = request.GetPluginName();
            // All three pixel counts are required unsigned values; a missing one fails the request
            // before any color is changed.
            var pixelCount = request.GetRequiredParameterUInt32(ServiceStrings.PixelCount);
            var debossRimPixelCount = request.GetRequiredParameterUInt32(ServiceStrings.DebossRimPixelCount);
            var bezelPixelCount = request.GetRequiredParameterUInt32(ServiceStrings.BezelPixelCount);
            // When PluginManager rejects the new colors the client gets null, and no redraw is
            // started.
            if (!this.evteFen.PluginManager.SetPluginColors(pluginName, pixelCount, debossRimPixelCount, bezelPixelCount))
            {
                return null;
            }

            // After a successful change the devices are asked to redraw, and the stored colors are
            // read back so the reply shows the state actually kept.
            this.RedrawPluginColors(pluginName);
            return this.evteFen.PluginManager.GetPluginColors(pluginName);
        }

        [WebSocketServerMethod]
        private object ResetPluginColors(WebSocketRequest request)
        {
            var pluginName = request.GetPluginName();
            // Same flow as setting colors: a failed reset returns null and skips both the redraw
            // and the read-back.
            if (!this.evteFen.PluginManager.ResetPluginColors(pluginName))
            {
                return null;
            }

            this.RedrawPluginColors(pluginName);
            return this.evteFen.PluginManager.GetPluginColors(pluginName);
        }

        private void RedrawPluginColors(string pluginName)
        {
            // The redraw runs as a fire-and-forget task, so the color request returns at once;
            // LongRunning fits because the task blocks its thread while sleeping.
            Helpers.StartNewTask(delegate
            {
                // The 250 ms pause happens before the trigger message, so the devices are told to
                // redraw only after that delay.
                Thread.Sleep(250);
                // The plugin name is inserted directly between the quotes of the name attribute in
                // the message sent to every device.
                ZalbevanDeviceHandler.SendMessageToAllDevices($"ForceTriggerPlugin <name='{pluginName}'>", TraceLevel.Verbose);
            }, TaskCreationOptions.LongRunning);
        }

        [WebSocketServerMethod]
        private object ReportProfileActionEditorStarted(WebSocketRequest request)
        {
            var actionName = request.GetActionName();
            // Only one editor is tracked. If editor A is open and editor B starts, A is reported
            // finished with closeRequired false, a warning is logged, and B becomes the current
            // editor.
            if (!String.IsNullOrEmpty(editedActionName))
            {
                Tracer.Warning($"Action editor event {ServiceStrings.ProfileActionEditorStarted} for action '{editedActionName}' will get automatically stopped since actions editor '{actionName}' got started.");
                evteFen.PluginManager.InvokeActionEditorFinishedEvent(editedActionName, false);
            }
            editedActionName = actionName;
            // The new name is stored before the started event fires, and that event's result
            // becomes the response.
            return evteFen.PluginManager.InvokeActionEditorStartedEvent(actionName, null);
        }

        [WebSocketServerMethod]
        private object ReportProfileActionEditorFinished(WebSocketRequest request)
        {
            var actionName = request.GetActionName();
            // CloseRequired is optional and defaults to false.
            var closeRequired = request.GetParameterBoolean(ServiceStrings.CloseRequired, false);
            if (!String.IsNullOrEmpty(editedActionName))
            {
                // The names are compared case-insensitively. Only a match clears the tracked
                // editor and raises the finished event; any other name is logged and ignored.
                if (editedActionName.EqualsNoCase(actionName))
                {
                    editedActionName = null;
                    evteFen.PluginManager.InvokeActionEditorFinishedEvent(actionName, closeRequired);
                    return true;
                }
                Tracer.Warning($"Action editor '{actionName}' finish event ignored. Current action editor is '{editedActionName}'.");
            }
            else
            {
                Tracer.Warning($"Action editor '{actionName}' finish event ignored. There is no current action editor.");
            }
            // Ignored finish reports return false and leave editedActionName as it was.
            return false;
        }

        private void OnConfigurationWindowStopped(object sender, EventArgs e)
        {
            // Closing the configuration window clears the tracked editor without raising a
            // finished event for it.
            editedActionName = null;
        }

        [WebSocketServerMethod]
        private object ReportProfileActionControlValueChanged(WebSocketRequest request)
        {
            var actionName = request.GetActionName();
            // The control states arrive as the request data, and the control name says which
            // control changed; all three go straight to PluginManager.
            var states = request.GetDataAsActionEditorControlStates();
            var controlName = request.GetControlName();
            return evteFen.PluginManager.InvokeActionEditorControlValueChangedEvent(actionName, states, controlName);
        }

        [WebSocketServerMethod]
        private object GetProfileActionListboxItems(WebSocketRequest request)
        {
            var actionName = request.GetActionName();
            // Uses the same inputs as a value change, but asks the plugin for the items of the
            // named listbox.
            var states = request.GetDataAsActionEditorControlStates();
            var controlName = request.GetControlName();
            return evteFen.PluginManager.InvokeActionEditorListboxItemsRequestedEvent(actionName, states, controlName);
        }

        [WebSocketServerMethod]
        private object GetProfileActionControlsState(WebSocketRequest request)
        {
            var actionName = request.GetActionName();
            // No control name is read here; the states of all controls are sent to ask for the
            // editor's control state.
            var states = request.GetDataAsActionEditorControlStates();
            return evteFen.PluginManager.InvokeActionEditorControlsStateRequestedEvent(actionName, states);
        }

        [WebSocketServerMethod]
        private object GetProfileActionControlPropertyValue(WebSocketRequest request)
        {
            var actionName = request.GetActionName();
            var controlName = request.GetControlName();
            // The control value is passed along with the control and property names, so the
            // property lookup can depend on the control's current value.
            var controlValue = request.GetControlValue();
            var propertyName = request.GetPropertyName();
            return evteFen.PluginManager.GetActionEditorControlPropertyValue(actionName, controlName, controlValue, propertyName);
        }

        [WebSocketServerMethod]
        private object GetFontNames(WebSocketRequest request)
        {
            // The font names are wrapped in an object under a value property instead of being
            // returned as a bare list.
            return new { value = BitmapFonts.GetFontNames() };
        }

        [WebSocketServerMethod]
        private object SetProfileActionControlPropertyValue(WebSocketRequest request)
        {
            var actionName = request.GetActionName();
            var controlName = request.GetControlName();
            var controlValue = request.GetControlValue();
            var propertyName = request.GetPropertyName();
            // Like the getter, but it also carries the new property value; PluginManager's result
            // is returned.
            var propertyValue = request.GetPropertyValue();
            return evteFen.PluginManager.SetActionEditorControlPropertyValue(actionName, controlName, controlValue, propertyName, propertyValue);
        }

        private void OnActionEditorListboxItemsChanged(object sender, PluginActionEditorListboxItemsChangedEventArgs args)
        {
            this.SendEvent(ServiceStrings.OnActionEditorListboxItemsChanged, args);
        }

        private void OnActionEditorControlsInvalidated(object sender, PluginActionEditorControlsInvalidatedEventArgs args)
        {
            this.SendEvent(ServiceStrings.OnActionEditorControlsInvalidated, args);
        }

        private void OnActionEditorControlValueChanged(object sender, PluginActionEditorControlValueChangedEventArgs args)
        {
            this.SendEvent(ServiceStrings.OnActionEditorControlValueChanged, args);
        }

        private void OnActionEditorControlPropertyValueChanged(object sender, PluginActionEditorControlPropertyValueChangedEventArgs args)
        {
            this.SendEvent(ServiceStrings.OnActionEditorControlPropertyValueChanged, args);
        }

        [WebSocketServerMethod]
        private object GetProfileActions(WebSocketRequest request)
        {
            // The collector itself is the response; it gathers the profile's actions for the given
            // super group.
            var profile = GetApplicationProfile(request);
            var superGroupName = request.GetSuperGroupName();
            return new ProfileActionCollector(evteFen, profile, superGroupName);
        }

        [WebSocketServerMethod]
        private object CreateProfileAction(WebSocketRequest request)
        {
            var profile = GetApplicationProfile(request);
            // The template action name picks the plugin action that the new profile action is
            // built from.
            var actionPluginName = request.GetTemplateActionName();
            var displayName = request.GetDisplayName();
            var description = request.GetDescription();
            var actionGroupName = request.GetGroupName();
            var actionSuperGroupName = request.GetOptionalSuperGroupName();
            var actionParameters = request.GetDataAsActionParameters();

            // Get the type of the action group editor template because we have to create a new action instance from it
            var templateActionInstance = this.evteFen.PluginManager.GetPluginAction(actionPluginName);
            // The request is rejected with an error code if the template is missing, is not a
            // profile action, or has a profile action type other than the action-editor type
            // (compared case-insensitively).
            if (templateActionInstance == null || !templateActionInstance.IsProfileAction || !templateActionInstance.ProfileActionType.EqualsNoCase(PluginAction.ActionEditorProfileActionType))
            {
                throw new RequestException(ServiceStrings.ActionEditorPluginInvalidTemplateAction, ZalbevanErrorCodes.ActionEditorPluginTemplateActionCreateSupport);
            }

            // The profile creates the action from the template, and the returned actions are
            // converted to models for the reply.
            var actions = profile.CreateProfileAction(templateActionInstance, actionPluginName, displayName, description, actionGroupName, actionSuperGroupName, actionParameters);
            return this.CreateProfileActionModels(actions);
        }

        [WebSocketServerMethod]
        private object DeleteProfileAction(WebSocketRequest request)
        {
            var profile = GetApplicationProfile(request);
            var actionName = request.GetActionName();
            // The profile's own delete result is returned unchanged.
            return profile.DeleteProfileAction(actionName);
        }

        [WebSocketServerMethod]
        private object ModifyProfileAction(WebSocketRequest request)
        {
            var profile = GetApplicationProfile(request);
            var actionName = request.GetActionName();
            // Display name and description default to null, the group name is optional, and the
            // group index defaults to -1 when it is not sent.
            var displayName = request.GetParameterString(ServiceStrings.DisplayName, null);
            var description = request.GetParameterString(ServiceStrings.Description, null);
            var actionGroupName = request.GetOptionalGroupName();
            var newGroupIndex = request.GetParameterInt32(ServiceStrings.ActionGroupIndex, -1);
            // Action parameters are parsed only when the request has data; otherwise null is
            // passed.
            var actionParameters = request.Data != null ? request.GetDataAsActionParameters() : null;

            var actions = profile.ModifyProfileAction(actionName, displayName, description, actionGroupName, newGroupIndex, actionParameters);
            return CreateProfileActionModels(actions);
        }

        [WebSocketServerMethod]
        private object MoveProfileAction(WebSocketRequest request)
        {
            var profile = GetApplicationProfile(request);
            var actionName = request.GetActionName();
            var actionGroupName = request.GetGroupName();
            // Moving passes only a target group, with null as the last argument.
            var actions = profile.MoveProfileAction(actionName, actionGroupName, null);
            return CreateProfileActionModels(actions);
        }

        private IEnumerable<ProfileActionModel> CreateProfileActionModels(IEnumerable<ApplicationProfileAction> actions)
        {
            // A null result yields null. Otherwise the models come from a lazy Select, so each is
            // built only when the response is enumerated.
            return actions == null ? null : actions.Select(action => new ProfileActionModel(action));
        }

        [WebSocketServerMethod]
        private object CopyProfileActions(WebSocketRequest request)
        {
            var profile = GetApplicationProfile(request);
            var operation = request.GetCopyPasteOperation();
            var actionNames = request.GetDataAsStringArray();
            // A null or empty name list is refused with an error before any writer is created.
            if (actionNames == null || actionNames.Length == 0)
            {
                throw new RequestException(ServiceStrings.ActionListIsNull, ZalbevanErrorCodes.ActionEditorCopyPasteOperationParameterNull);
            }
            return CopyProfileActions(profile, null, null, actionNames, operation);
        }

        [WebSocketServerMethod]
        private object CopyProfileActionGroup(WebSocketRequest request)
        {
            var profile = GetApplicationProfile(request);
            var actionSuperGroupName = request.GetSuperGroupName();
            var actionGroupName = request.GetGroupName();
            var operation = request.GetCopyPasteOperation();
            // The super group must be non-empty, but the group name only has to be non-null, so an
            // empty group name is accepted.
            if (String.IsNullOrEmpty(actionSuperGroupName) || actionGroupName == null)
            {
                throw new RequestException(ServiceStrings.ActionGroupNameIsNull, ZalbevanErrorCodes.ActionEditorCopyPasteOperationParameterNull);
            }
            return CopyProfileActions(profile, actionSuperGroupName, actionGroupName, null, operation);
        }

        private bool CopyProfileActions(ApplicationProfile profile, string actionSuperGroupName, string actionGroupName, string[] actionNames, ProfileActionCopyPasteOperation operation)
        {
            // The using block disposes the writer on every path, including the early false
            // returns.
            using (var copyPaste = new JsonProfileWriter())
            {
                // If the writer cannot be created for this operation and profile, nothing is
                // copied and false is returned.
                if (!copyPaste.Create(operation, actionGroupName, new ApplicationProfileInfo(profile)))
                {
                    return false;
                }

                // The writer helpers receive this by ref and may change it as they write entries.
                // Group mode starts it at the group name, while name-list mode starts it empty.
                var currentGroupName = "";

                // Group mode writes matching macro commands, macro adjustments, profile commands,
                // profile adjustments, then profile actions, so the output follows that order
                // rather than the profile's own order.
                if (actionNames == null && actionSuperGroupName != null && actionGroupName != null)
                {
                    // Only actions within the specified super group and group
                    currentGroupName = actionGroupName;
                    foreach (var macroCommand in profile.MacroCommands.Where(x => ApplicationProfileActionGroup.IsInSuperGroupAndGroup(x, actionSuperGroupName, actionGroupName)))
                    {
                        WriteProfileMacroAction(macroCommand, profile, copyPaste, ref currentGroupName);
                    }
                    foreach (var macroAdjustment in profile.MacroAdjustments.Where(x => ApplicationProfileActionGroup.IsInSuperGroupAndGroup(x, actionSuperGroupName, actionGroupName)))
                    {
                        WriteProfileMacroAction(macroAdjustment, profile, copyPaste, ref currentGroupName);
                    }
                    foreach (var action in profile.ProfileCommands.Where(x => ApplicationProfileActionGroup.IsInSuperGroupAndGroup(x, actionSuperGroupName, actionGroupName)))
                    {
                        WriteProfileActionEntry(action, profile, copyPaste, ref currentGroupName);
                    }
                    foreach (var action in profile.ProfileAdjustments.Where(x => ApplicationProfileActionGroup.IsInSuperGroupAndGroup(x, actionSuperGroupName, actionGroupName)))
                    {
                        WriteProfileActionEntry(action, profile, copyPaste, ref currentGroupName);
                    }
                    foreach (var action in profile.ProfileActions.Where(x => ApplicationProfileActionGroup.IsInSuperGroupAndGroup(x, actionSuperGroupName, actionGroupName)))
                    {
                        WriteApplicationProfileAction(action, profile, copyPaste, ref currentGroupName);
                    }
                }
                else if (actionSuperGroupName == null && actionGroupName == null && actionNames != null && actionNames.Length > 0)
                {
                    // Only actions that are listed in actionNames
                    foreach (var actionName in actionNames)
                    {
                        // Each name is parsed so macro actions can be found by their action
                        // parameter instead of by the full name.
                        var actionString = new ActionString(actionName);
                        var isMacroAction = ServiceStrings.IsMacroAction(actionString);
                        if (isMacroAction)
                        {
                            // A macro action that cannot be found is skipped without a warning,
                            // unlike the unmatched names handled below.
                            if (profile.TryGetMacroAction(actionString.ActionParameter, out var macroAction))
                            {
                                WriteProfileMacroAction(macroAction, profile, copyPaste, ref currentGroupName);
                            }
                            continue;
                        }
                        // Commands and adjustments are tried before profile actions, so a name
                        // found in both is written as a command or adjustment.
                        if (profile.TryGetProfileCommandOrAdjustment(actionName, out var action))
                        {
                            WriteProfileActionEntry(action, profile, copyPaste, ref currentGroupName);
                        }
                        else if (profile.TryGetProfileAction(actionName, out var profileAction))
                        {
                            WriteApplicationProfileAction(profileAction, profile, copyPaste, ref currentGroupName);
                        }
                        else
                        {
                            // Unknown names are logged and skipped, and the rest of the list is
                            // still copied.
                            Tracer.Warning($"Action '{actionName}' not found.");
                        }
                    }
                }
                else
                {
                    // This branch is reached when the arguments fit neither mode, such as a group
                    // name together with a name list; it logs and returns false.
                    Tracer.Error("Invalid parameters for CopyProfileActions.");
                    return false;
                }

                // Close finishes the writer, and its result becomes the result of the copy.
                return copyPaste.Close();
            }
        }
    }
}
