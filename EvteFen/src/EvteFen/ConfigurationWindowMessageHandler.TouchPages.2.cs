/*
 * Handles configuration-window requests that create, modify and delete touch pages and remap their
 * controls, choosing a profile layout type by device family. The helpers at the top resolve the
 * request's profile layout, plugin, device or device state, and throw ZalbevanException with
 * PARAMETER_INVALID when the item is missing or the layout has the wrong type, so handlers can use
 * their results without null checks. Handlers return a page model or the layout's own result on
 * success, and null when the layout reports that a change did not happen. Device types outside the
 * handled families throw from GetDeviceNotSupportedException. The extended-family control path may
 * also create a folder page and raise an event before it assigns the action, and then saves the
 * workspace.
 */
using System;
using System.Linq;
using EvteFen.Devices.Zalbevan7Devices;

namespace EvteFen
{
	public partial class ConfigurationWindowMessageHandler : EvteFenMessageHandler
	{
		/// <summary>
		/// Throws when the profile's layout is not a ProfileLayout20, including when Layout is
		/// null, because the type pattern fails on null. The message names the device type,
		/// application and profile, but not the layout type that was expected.
		/// </summary>
		private ProfileLayout20 GetProfileLayout20(ZalbevanMessageRequest request)
		{
			var applicationProfile = this.GetApplicationProfile(request);
			if (!(applicationProfile.Layout is ProfileLayout20 profileLayout))
			{
				throw new ZalbevanException($"Device type '{applicationProfile.DeviceType}' has application '{applicationProfile.ApplicationName}' with profile '{applicationProfile.Name}'.", ZalbevanErrorCodes.PARAMETER_INVALID);
			}
			return profileLayout;
		}

		/// <summary>
		/// Same check as GetProfileLayout20, but for the extended-family ProfileLayout7. Callers
		/// get a typed layout or an exception, never null.
		/// </summary>
		private EvteFen.Devices.Zalbevan7Devices.ProfileLayout7 GetProfileLayout70(ZalbevanMessageRequest request)
		{
			var applicationProfile = this.GetApplicationProfile(request);
			if (!( applicationProfile.Layout is EvteFen.Devices.Zalbevan7Devices.ProfileLayout7 profileLayout))
			{
				throw new ZalbevanException($"Device type '{applicationProfile.DeviceType}' has application '{applicationProfile.ApplicationName}' with profile '{applicationProfile.Name}'.", ZalbevanErrorCodes.PARAMETER_INVALID);
			}
			return profileLayout;
		}

		/// <summary>
		/// Turns the TryGetPlugin miss into an exception, so callers never receive a null plugin.
		/// </summary>
		private Plugin GetPlugin(string pluginName)
		{
			if (!this.EvteFen.PluginManager.TryGetPlugin(pluginName, out var plugin))
			{
				throw new ZalbevanException("Plugin '" + pluginName + "' not found.", ZalbevanErrorCodes.PARAMETER_INVALID);
			}
			return plugin;
		}

		private Plugin GetPlugin(ZalbevanMessageRequest request)
		{
			var pluginName = request.GetPluginName();
			return this.GetPlugin(pluginName);
		}

		/// <summary>
		/// A missing plugin throws from GetPlugin with the "Plugin not found" message. A plugin
		/// that exists but is not a VirtualPlugin fails the cast and throws the "Virtual plugin not
		/// found" message instead.
		/// </summary>
		private VirtualPlugin GetVirtualPlugin(ZalbevanMessageRequest request)
		{
			var pluginName = request.GetPluginName();
			return this.GetPlugin(pluginName) as VirtualPlugin ?? throw new ZalbevanException("Virtual plugin '" + pluginName + "' not found.", ZalbevanErrorCodes.PARAMETER_INVALID);
		}

		/// <summary>
		/// throwException decides how a miss is reported: true raises an exception, false returns
		/// false with device set to null. Devices are looked up in the EvteFen2 device manager.
		/// </summary>
		private bool TryGetDevice(ZalbevanMessageRequest request, bool throwException, out EvteFen.Devices.Zalbevan2Devices.Zalbevan2Device device)
		{
			var deviceId = request.GetDeviceId();
			device = this.EvteFen.EvteFen2.DeviceManager.GetDevice(deviceId);
			if (device is null)
			{
				if (throwException)
				{
					throw new ZalbevanException("Device '" + deviceId + "' is not connected.", ZalbevanErrorCodes.PARAMETER_INVALID);
				}
				return false;
			}
			return true;
		}

		private EvteFen.Devices.Zalbevan2Devices.Zalbevan2Device GetDevice(ZalbevanMessageRequest request)
		{
			// With throwException true, TryGetDevice throws instead of returning false. The null
			// branch therefore cannot be reached, and the result is a connected device.
			return this.TryGetDevice(request, throwException: true, out var device) ? device : null;
		}

		/// <summary>
		/// Zalbevan 7.1 devices come from their own device manager, not from the one used by
		/// TryGetDevice.
		/// </summary>
		private bool TryGetDevice71(ZalbevanMessageRequest request, bool throwException, out EvteFen.Devices.Zalbevan7Devices.Zalbevan71Device device71)
		{
			var deviceId = request.GetDeviceId();
			if (this.EvteFen.Zalbevan7DeviceManager.TryGetDevice71(deviceId, out device71))
			{
				return true;
			}
			// On a miss, device71 keeps whatever value the manager's TryGetDevice71 assigned to
			// the out parameter.
			if (throwException)
			{
				throw new ZalbevanException("Zalbevan 7.1 device '" + deviceId + "' is not connected.", ZalbevanErrorCodes.PARAMETER_INVALID);
			}
			return false;
		}

		private DeviceState GetDeviceState(ZalbevanMessageRequest request)
		{
			var deviceId = request.GetDeviceId();
			// A null state from the state manager is reported as a device that is not connected.
			return this.EvteFen.StateManager.GetDeviceState(deviceId) ?? throw new ZalbevanException("Device '" + deviceId + "' is not connected.", ZalbevanErrorCodes.PARAMETER_INVALID);
		}

		private object ModifyRoundPageControl(ZalbevanMessageRequest request)
		{
			// No device-family check is made here, so a profile whose layout is not
			// ProfileLayout20 fails inside GetProfileLayout20 with PARAMETER_INVALID.
			var profileLayout = this.GetProfileLayout20(request);
			var controlIndex = request.GetControlIndex();
			var actionType = request.GetActionType();
			var actionSource = request.GetActionName();
			return profileLayout.ModifyRoundPageControl(controlIndex, actionType, actionSource);
		}

		private object ModifySquarePageControl(ZalbevanMessageRequest request)
		{
			var profileLayout = this.GetProfileLayout20(request);
			var buttonIndex = request.GetControlIndex();
			var actionType = request.GetActionType();
			var actionSource = request.GetActionName();
			return profileLayout.ModifySquarePageControl(buttonIndex, actionType, actionSource);
		}

		private object CreateTouchPage(ZalbevanMessageRequest request)
		{
			var deviceType = request.GetDeviceType();
			var modeName = request.GetModeName();
			var workspaceName = request.GetWorkspaceName();
			var displayName = request.GetDisplayName();
			// CT-family layouts return only the new page's name, so the model is built afterwards
			// from that name. Extended layouts return the page object itself.
			if (deviceType.IsZalbevanCtFamily())
			{
				var profileLayout = this.GetProfileLayout20(request);
				var pageName = profileLayout.CreateTouchPage(modeName, workspaceName, displayName);
				return this.GetTouchPageModel(profileLayout, modeName, pageName);
			}
			else if (deviceType.IsZalbevanExtendedFamily())
			{
				var profileLayout = this.GetProfileLayout70(request);
				var layoutPage = profileLayout.CreatePage(modeName, workspaceName, EvteFen.Devices.Zalbevan7Devices.ProfileLayoutWorkspace7PageType.Touch, displayName);
				// A null page means the layout did not create one, and the request answers null.
				if (layoutPage is null)
				{
					return null;
				}
				return new ButtonPageModel(layoutPage, null);
			}
			throw this.GetDeviceNotSupportedException(deviceType);
		}

		private object CreateDynamicTouchPage(ZalbevanMessageRequest request)
		{
			var profileLayout = this.GetProfileLayout20(request);
			var modeName = request.GetModeName();
			var workspaceName = request.GetWorkspaceName();
			var displayName = request.GetDisplayName();
			var pageName = request.GetDynamicPageName();
			var pluginName = request.GetDynamicPagePluginName();
			// The page button is shown unless the plugin publishes this dynamic page and that page
			// sets HidePageButton. For example, a found page with HidePageButton true gives false,
			// and an unknown page gives true. Short-circuiting ensures dynamicPage is read only
			// when the lookup succeeded.
			var showPageButton = !this.EvteFen.PluginManager.TryGetDynamicButtonPage(pluginName, pageName, out var dynamicPage) || !dynamicPage.HidePageButton;
			string touchPage = profileLayout.CreateTouchPage(modeName, workspaceName, displayName, pageName, pluginName, showPageButton);
			// An empty or null name signals that no page was created. A created page is returned
			// as the layout's raw touch page rather than through GetTouchPageModel.
			if (!touchPage.IsNullOrEmpty())
			{
				return profileLayout.GetTouchPage(modeName, touchPage);
			}
			return null;
		}

		private object DeleteTouchPage(ZalbevanMessageRequest request)
		{
			var deviceType = request.GetDeviceType();
			var modeName = request.GetModeName();
			var workspaceName = request.GetWorkspaceName();
			var pageName = request.GetPageName();
			if (deviceType.IsZalbevanCtFamily())
			{
				// The layout's delete result is returned as is.
				return this.GetProfileLayout20(request).DeleteTouchPage(modeName, workspaceName, pageName);
			}
			else if (deviceType.IsZalbevanExtendedFamily())
			{
				return this.GetProfileLayout70(request).DeletePage(modeName, workspaceName, EvteFen.Devices.Zalbevan7Devices.ProfileLayoutWorkspace7PageType.Touch, pageName);
			}
			throw this.GetDeviceNotSupportedException(deviceType);
		}

		private object ModifyTouchPage(ZalbevanMessageRequest request)
		{
			var deviceType = request.GetDeviceType();
			var modeName = request.GetModeName();
			var workspaceName = request.GetWorkspaceName();
			var pageName = request.GetPageName();
			var displayName = request.GetDisplayName();
			var description = request.GetDescription();
			if (deviceType.IsZalbevanCtFamily())
			{
				var profileLayout = this.GetProfileLayout20(request);
				// The CT layout identifies pages by mode and page name only, so workspaceName is
				// not passed on this path.
				if (!profileLayout.ModifyTouchPage(modeName, pageName, displayName, description))
				{
					return null;
				}
				return this.GetTouchPageModel(profileLayout, modeName, pageName);
			}
			else if (deviceType.IsZalbevanExtendedFamily())
			{
				var profileLayout = this.GetProfileLayout70(request);
				if (!profileLayout.ModifyPage(modeName, workspaceName, EvteFen.Devices.Zalbevan7Devices.ProfileLayoutWorkspace7PageType.Touch, pageName, displayName, description))
				{
					return null;
				}
				// The page is fetched again after the change so the model reflects the updated
				// display name and description.
				if (!profileLayout.TryGetPage(modeName, workspaceName, EvteFen.Devices.Zalbevan7Devices.ProfileLayoutWorkspace7PageType.Touch, pageName, out var zalbevan7Page))
				{
					return null;
				}
				return new ButtonPageModel(zalbevan7Page, profileLayout);
			}
			throw this.GetDeviceNotSupportedException(deviceType);
		}

		private object ModifyTouchPageControl(ZalbevanMessageRequest request)
		{
			var deviceType = request.GetDeviceType();
			// Checks run in order: original family, then CT family, then extended family. The
			// first family that matches handles the request.
			if (deviceType.IsZalbevanOriginalFamily())
			{
				return this.ModifyTouchPageControl10(request);
			}
			else if (deviceType.IsZalbevanCtFamily())
			{
				return this.ModifyTouchPageControl20(request);
			}
			else if (deviceType.IsZalbevanExtendedFamily())
			{
				return this.ModifyTouchPageControl70(request);
			}
			throw this.GetDeviceNotSupportedException(deviceType);
		}

		private object ModifyTouchPageControl10(ZalbevanMessageRequest request)
		{
			var profileLayout = this.GetProfileLayout10(request);
			var modeName = request.GetModeName();
			var workspaceName = request.GetWorkspaceName();
			var buttonIndex = request.GetControlIndex();
			var actionType = request.GetActionType();
			var actionSource = request.GetActionName();
			var modified = profileLayout.ModifyTouchPageControl(modeName, workspaceName, buttonIndex, actionType, actionSource);
			// Telemetry is sent before the result is checked, so it is recorded even when the
			// change fails. This path passes -1 where the extended path passes a page index.
			ServiceTelemetrySender.ButtonMap(profileLayout.DeviceType, buttonIndex, actionType.ToString(), actionSource, workspaceName, -1);
			if (!modified)
			{
				return null;
			}
			return this.GetTouchPageModel(profileLayout, modeName, workspaceName);
		}

		private object ModifyTouchPageControl20(ZalbevanMessageRequest request)
		{
			var profileLayout = this.GetProfileLayout20(request);
			var modeName = request.GetModeName();
			var pageName = request.GetPageName();
			var buttonIndex = request.GetControlIndex();
			var actionType = request.GetActionType();
			var actionSource = request.GetActionName();
			// The read-only check comes first, so a read-only control throws IllegalRequest and no
			// telemetry is sent.
			if (PageNavigationHelper.IsTouchPageControlReadOnly(profileLayout, modeName, pageName, buttonIndex))
			{
				throw new ZalbevanException("Control is readonly and cannot be modified.", ZalbevanErrorCodes.IllegalRequest);
			}
			// Telemetry is sent before the modification, so a change that then fails and returns
			// null is still reported.
			ServiceTelemetrySender.ButtonMap(profileLayout.DeviceType, buttonIndex, pageName, actionSource, null, -1);
			if (!profileLayout.ModifyTouchPageControl(modeName, pageName, buttonIndex, actionType, actionSource))
			{
				return null;
			}
			return this.GetTouchPageModel(profileLayout, modeName, pageName);
		}

		/// <summary>
		/// Works like GetProfileLayout70, but also hands back the application profile, which the
		/// extended control path needs to build and look up profile actions.
		/// </summary>
		private void GetProfileAndLayout70(ZalbevanMessageRequest request, out ApplicationProfile applicationProfile, out EvteFen.Devices.Zalbevan7Devices.ProfileLayout7 profileLayout)
		{
			applicationProfile = this.GetApplicationProfile(request);
			if (!(applicationProfile.Layout is EvteFen.Devices.Zalbevan7Devices.ProfileLayout7 zalbevan7Layout))
			{
				throw new ZalbevanException($"Device '{applicationProfile.DeviceType}' has application '{applicationProfile.ApplicationName}' and profile '{applicationProfile.Name}'.", ZalbevanErrorCodes.PARAMETER_INVALID);
			}
			profileLayout = zalbevan7Layout;
		}

		private void GetProfileAndLayoutMode70(ZalbevanMessageRequest request, out ApplicationProfile applicationProfile, out EvteFen.Devices.Zalbevan7Devices.ProfileLayoutMode7 layoutMode7)
		{
			this.GetProfileAndLayout70(request, out applicationProfile, out var profileLayout);
			var modeName = request.GetModeName();
			// A layout that has no mode with the requested name throws PARAMETER_INVALID rather
			// than returning an empty mode.
			if (!profileLayout.TryGetLayoutMode(modeName, out layoutMode7))
			{
				throw new ZalbevanException($"Layout for device '{applicationProfile.DeviceType}' and application '{applicationProfile.ApplicationName}' and profile '{applicationProfile.Name}' has no mode '{modeName}'.", ZalbevanErrorCodes.PARAMETER_INVALID);
			}
		}

		private object ModifyTouchPageControl70(ZalbevanMessageRequest request)
		{
			this.GetProfileAndLayout70(request, out var applicationProfile, out var layout70);
			var modeName = request.GetModeName();
			var workspaceName = request.GetWorkspaceName();
			var pageName = request.GetPageName();
			var buttonIndex = request.GetControlIndex();
			var actionType = request.GetActionType();
			var actionSource = request.GetActionName();
			var pageType = EvteFen.Devices.Zalbevan7Devices.ProfileLayoutWorkspace7PageType.Touch;
			// The page must exist and the index must lie in 0 to Count minus 1. For example, with
			// 15 controls, index 15 is rejected. Short-circuiting ensures page.Controls is read
			// only after TryGetPage succeeds.
			if (!layout70.TryGetPage(modeName, workspaceName, pageType, pageName, out var page) || buttonIndex < 0 || buttonIndex >= page.Controls.Count)
			{
				throw new ZalbevanException("Page or control is not found", ZalbevanErrorCodes.PARAMETER_INVALID);
			}
			// When the action is an adjustment used as a command and that adjustment belongs to a
			// virtual plugin, actionSource is replaced with a name built from a profile action
			// created for this button. Other adjustments keep their original actionSource.
			if (ServiceStrings.TryGetAdjustmentAsCommandActionName(new ActionString(actionSource), out var actionString))
			{
				var adjustmentName = new ActionString(actionString);
				if (adjustmentName.IsVirtualPluginAdjustment())
				{
					ApplicationProfileAction action = CreateProfileActionFromAdjustment(applicationProfile, adjustmentName, buttonIndex);
					actionSource = ServiceHelpers.CreateAdjustmentAsCommandActionName(action);
				}
			}
			else if (layout70.DeviceType.IsZalbevan72() && page.TryGetControl(buttonIndex, out var control7) && applicationProfile.TryGetOpenFolderProfileAction(actionSource, out var actionOpenFolder) && !layout70.HasFolderPage(actionOpenFolder.GetFolderName()))
			{
				// This step runs only on 7.2 devices when the control exists, actionSource maps to
				// an open-folder action, and no folder page with that name exists yet. The folder
				// page is created, and clients are told about it, before the press action is set
				// on the control.
				applicationProfile.CreateFolderPage(layout70, control7, actionOpenFolder);
				object value = this.CreateFolderResponseObject(applicationProfile, layout70, page, control7, actionOpenFolder);
				this.SendFolderCreatedEvent(value);
			}
			// When setting the press action fails, the method returns null before the save and the
			// telemetry call.
			if (!page.SetPressActionName(buttonIndex, actionSource, layout70.DeviceType))
			{
				return null;
			}
			// Only the workspace item for this page is saved, after the action is assigned. The
			// page index for telemetry is looked up once the save is done.
			layout70.Save(EvteFen.Devices.Zalbevan7Devices.ProfileLayout70ItemTypes.Workspaces, pageName);
			var pageIndex = layout70.GetPageIndex(modeName, workspaceName, pageType, pageName);
			ServiceTelemetrySender.ButtonMap(layout70.DeviceType, buttonIndex, pageName, actionSource, workspaceName, pageIndex);
			// The page is looked up again after saving, so the returned model is built from the
			// stored page.
			if (!layout70.TryGetPage(modeName, workspaceName, pageType, pageName, out var page2))
			{
				return null;
			}
			return new ButtonPageModel(page2, layout70);
		}
	}
}
