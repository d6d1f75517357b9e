/*
 * Answers configuration requests about action icons, applications and application profiles. Each
 * handler reads its inputs from a ZalbevanMessageRequest, resolves a profile, application or
 * plugin, and hands the work to the plugin, profile or state manager, returning an object as the
 * reply. Icons are found through a fallback chain: an icon stored in the profile, then an animated
 * profile image, then a default template that gets plugin colours applied on top. Multi-state
 * commands run that chain once per state. Application and profile change events are forwarded to
 * clients through SendEvent.
 */
using System.Collections.Generic;
using System.Linq;

namespace EvteFen;

public partial class ZalbevanConfigMessageHandler : EvteFenMessageHandler
{
	private readonly INativeMethods nativeMethods;

	private readonly string embeddedResourceBase64;

	private string activeActionName;

	private ApplicationProfileInfo copiedProfileInfo;

	private ApplicationProfileInfo currentProfileInfo;

	/// <summary>
	/// Tries three sources in order and stops at the first hit: the icon stored in the profile, an
	/// animated profile image, then the default template at Width90. If all three fail, it throws
	/// InvalidUserAction with the action name in the message.
	/// </summary>
	private object GetActionIcon(ZalbevanMessageRequest request)
	{
		ApplicationProfile profile = GetApplicationProfile(request);
		string actionName = request.GetActionName();
		ActionString action = new ActionString(actionName);
		PluginImageSize imageSize = PluginImageSize.Width90;
		if (profile.TryGetActionIcon(actionName, out ActionIcon icon)
			|| TryGetAnimatedActionIcon(profile, action, out icon)
			|| TryGetDefaultActionIcon(profile, action, null, imageSize, out icon))
		{
			return new NamedActionIcon<string, ActionIcon>(actionName, icon);
		}
		throw new ZalbevanException(StringResources.GetString(5949) + actionName + StringResources.GetString(5909), ZalbevanErrorCodes.InvalidUserAction);
	}

	/// <summary>
	/// Builds one icon per state of a multi-state dynamic command, keyed by state name. The action
	/// must resolve to a plugin action of that command type that has states; an unknown action and
	/// an action of another type give the same error. Every state ends up with an entry, because
	/// the else branch always builds a fallback icon.
	/// </summary>
	private object GetMultiStateActionIcons(ZalbevanMessageRequest request)
	{
		ApplicationProfile profile = GetApplicationProfile(request);
		string actionName = request.GetActionName();
		ActionString action = new ActionString(actionName);
		PluginImageSize imageSize = PluginImageSize.Width90;
		PluginMultistateDynamicCommand command = null;
		if (EvteFen.PluginManager.TryGetPluginAction(action, out PluginAction pluginAction))
		{
			// The `as` cast yields null for any other action type, so the check below catches it
			// together with an action that was not found.
			command = pluginAction as PluginMultistateDynamicCommand;
		}
		if (command == null || !command.HasStates())
		{
			throw new ZalbevanException(StringResources.GetString(5532) + actionName + StringResources.GetString(5235), ZalbevanErrorCodes.InvalidUserAction);
		}
		Dictionary<string, ActionIcon> icons = new Dictionary<string, ActionIcon>();
		foreach (PluginMultistateDynamicCommandState state in command.States)
		{
			// Each state is looked up under its own state-qualified action string. Only the
			// default template receives the state's display name.
			ActionString stateAction = action.WithStateName(state.Name);
			if (profile.TryGetActionIcon(stateAction, out ActionIcon icon)
				|| TryGetAnimatedActionIcon(profile, stateAction, out icon)
				|| TryGetDefaultActionIcon(profile, stateAction, state.DisplayName, imageSize, out icon))
			{
				icons[state.Name] = icon;
			}
			else
			{
				// Used only when no source yields an icon: a plain icon showing the state's
				// display name is built from the plugin's bitmap colours. Items 2 and 3 of the
				// tuple are passed through unchanged.
				var colors = EvteFen.PluginManager.GetAllPluginBitmapColors(action.PluginName);
				icons[state.Name] = ActionIcon.Create(state.DisplayName, colors.Item2, colors.Item3);
			}
		}
		return new NamedIconSet<string, Dictionary<string, ActionIcon>>(actionName, icons);
	}

	/// <summary>
	/// The payload is normalized first. Its original text is then registered with the plugin
	/// manager before the profile stores the icon, and the profile's result is returned to the
	/// caller.
	/// </summary>
	private object SetActionIcon(ZalbevanMessageRequest request)
	{
		ApplicationProfile profile = GetApplicationProfile(request);
		string actionName = request.GetActionName();
		ActionIcon icon = GetDataAsActionIcon(request);
		EvteFen.PluginManager.SetActionIconOriginalText(actionName, icon);
		return profile.SetActionIcon(actionName, icon);
	}

	private object SetMultiStateActionIcons(ZalbevanMessageRequest request)
	{
		ApplicationProfile profile = GetApplicationProfile(request);
		string actionName = request.GetActionName();
		Dictionary<string, ActionIcon> icons = request.GetDataAsObject<Dictionary<string, ActionIcon>>();
		// Each icon is normalized in place, just as GetDataAsActionIcon does for a single icon, so
		// both paths store icons in the same form.
		foreach (ActionIcon value in icons.Values)
		{
			value.Normalize();
		}
		EvteFen.PluginManager.SetMultiStateActionIconsOriginalText(actionName, icons);
		return profile.SetMultiStateActionIcons(actionName, icons);
	}

	private object DeleteActionIcon(ZalbevanMessageRequest request)
	{
		ApplicationProfile profile = GetApplicationProfile(request);
		string actionName = request.GetActionName();
		return profile.DeleteActionIcon(actionName);
	}

	private object DeleteMultiStateActionIcons(ZalbevanMessageRequest request)
	{
		ApplicationProfile profile = GetApplicationProfile(request);
		string actionName = request.GetActionName();
		return profile.DeleteMultiStateActionIcons(actionName);
	}

	/// <summary>
	/// Width and height are required parameters. The reply carries the dimensions of the built
	/// image together with its Base64 text, and is null when the builder returns no image.
	/// </summary>
	private object RenderActionIcon(ZalbevanMessageRequest request)
	{
		int width = request.GetRequiredParameterInt32(StringResources.GetString(2295));
		int height = request.GetRequiredParameterInt32(StringResources.GetString(4039));
		ActionIcon icon = GetDataAsActionIcon(request);
		BitmapImage image = ActionIconBuilder.CreateImage(width, height, icon, ActionImageBuilderFlags.AllowLargeImages);
		if (image != null)
		{
			return new ImageData<int, int, string>(image.Width, image.Height, image.ToBase64String());
		}
		return null;
	}

	/// <summary>
	/// Runs only the default-template chain and ignores any icon or animated image stored in the
	/// profile. The reply is therefore the icon the action gets when nothing is stored for it.
	/// </summary>
	private object GetDefaultActionIcon(ZalbevanMessageRequest request)
	{
		ApplicationProfile profile = GetApplicationProfile(request);
		string actionName = request.GetActionName();
		ActionString action = new ActionString(actionName);
		PluginImageSize imageSize = PluginImageSize.Width90;
		if (TryGetDefaultActionIcon(profile, action, null, imageSize, out ActionIcon icon))
		{
			return new NamedActionIcon<string, ActionIcon>(actionName, icon);
		}
		throw new ZalbevanException(StringResources.GetString(3941) + actionName + StringResources.GetString(3887), ZalbevanErrorCodes.InvalidUserAction);
	}

	/// <summary>
	/// The payload is normalized before it is serialized to the requested file, and the
	/// serializer's result is the reply.
	/// </summary>
	private object SaveActionIcon(ZalbevanMessageRequest request)
	{
		string fileName = request.GetFileName();
		return JsonHelpers.SerializeAnyObjectToFile(GetDataAsActionIcon(request), fileName);
	}

	/// <summary>
	/// The single place where an incoming icon is deserialized and normalized. The set, render and
	/// save handlers all go through it, so none of them sees an icon that has not been normalized.
	/// </summary>
	private ActionIcon GetDataAsActionIcon(ZalbevanMessageRequest request)
	{
		ActionIcon icon = request.GetDataAsObject<ActionIcon>();
		icon.Normalize();
		return icon;
	}

	/// <summary>
	/// Succeeds only when the profile holds an image for the action with at least one frame. The
	/// image is then wrapped in an Animation-type icon; on failure `icon` is null.
	/// </summary>
	private bool TryGetAnimatedActionIcon(ApplicationProfile profile, ActionString action, out ActionIcon icon)
	{
		if (profile.TryGetActionImage(action, out BitmapImage image) && image.FrameCount > 0)
		{
			icon = ActionIcon.Create(ActionIconType.Animation);
			icon.SetImage(image);
			return true;
		}
		icon = null;
		return false;
	}

	/// <summary>
	/// Tries four template sources in order and stops at the first success: the plugin's own
	/// template, a profile action, a macro, and finally a template the plugin generates, which is
	/// the only one that uses displayName. Whichever source wins, the plugin's background, image
	/// and text colours then override the template's colours, each one only if the plugin supplies
	/// it.
	/// </summary>
	private bool TryGetDefaultActionIcon(ApplicationProfile profile, ActionString action, string displayName, PluginImageSize imageSize, out ActionIcon icon)
	{
		if (!EvteFen.PluginManager.TryGetPluginActionIconTemplate(action, out icon)
			&& !TryCreateProfileActionIconTemplate(profile, action, imageSize, out icon)
			&& !TryCreateMacroActionIconTemplate(profile, action, imageSize, out icon)
			&& !EvteFen.PluginManager.TryCreatePluginActionIconTemplate(action, displayName, imageSize, out icon))
		{
			return false;
		}
		if (EvteFen.PluginManager.TryGetPluginBackgroundColor(action, out uint backgroundColor))
		{
			icon.BackgroundColor = new BitmapColor(backgroundColor);
		}
		if (EvteFen.PluginManager.TryGetPluginForegroundColor(action, out uint foregroundColor))
		{
			icon.SetImageColor(new BitmapColor(foregroundColor));
		}
		if (EvteFen.PluginManager.TryGetPluginTextColor(action, out uint textColor))
		{
			icon.SetTextColor(new BitmapColor(textColor));
		}
		return true;
	}

	/// <summary>
	/// The image is rendered for the profile action's TemplateActionName. The icon, however, takes
	/// the plugin name from the requested action and the display name from the profile action.
	/// </summary>
	private bool TryCreateProfileActionIconTemplate(ApplicationProfile profile, ActionString action, PluginImageSize imageSize, out ActionIcon icon)
	{
		if (!profile.TryGetProfileAction(action, out ApplicationProfileAction profileAction))
		{
			icon = null;
			return false;
		}
		ActionString templateAction = new ActionString(profileAction.TemplateActionName);
		BitmapImage image = ApplicationProfileImages.GetActionImage(EvteFen, profile, null, templateAction.ToString(), imageSize);
		icon = CreateActionIcon(action.PluginName, profileAction.DisplayName, image);
		return true;
	}

	private bool TryCreateMacroActionIconTemplate(ApplicationProfile profile, ActionString action, PluginImageSize imageSize, out ActionIcon icon)
	{
		// Applies only to macro actions whose parameter names a macro defined in this profile. The
		// image is rendered for the macro action itself.
		if (ServiceStrings.IsMacroAction(action) && profile.TryGetMacroAction(action.ActionParameter, out ApplicationProfileMacro macro))
		{
			BitmapImage image = ApplicationProfileImages.GetActionImage(EvteFen, profile, null, action.ToString(), imageSize);
			icon = CreateActionIcon(action.PluginName, macro.DisplayName, image);
			return true;
		}
		icon = null;
		return false;
	}

	private ActionIcon CreateActionIcon(string pluginName, string displayName, BitmapImage image)
	{
		return EvteFen.PluginManager.CreateActionIcon(pluginName, displayName, image);
	}

	/// <summary>
	/// Each supported application for the device type is wrapped in an ApplicationEntry and sorted
	/// by display name. OrderBy is deferred, so the sort runs when the reply is enumerated.
	/// </summary>
	private object GetApplicationList(ZalbevanMessageRequest request)
	{
		DeviceType deviceType = request.GetDeviceType();
		List<SupportedApplication> applications = EvteFen.ProfileManager.GetApplications(deviceType).ToList();
		List<ApplicationEntry> entries = new List<ApplicationEntry>();
		foreach (SupportedApplication application in applications)
		{
			entries.Add(new ApplicationEntry(application, EvteFen));
		}
		return entries.OrderBy(LambdaCache.Instance.GetDisplayName2);
	}

	private object GetApplicationProfileList(ZalbevanMessageRequest request)
	{
		ProfileInfoCollector collector = new ProfileInfoCollector();
		DeviceType deviceType = request.GetDeviceType();
		// profileInfos is given a fresh list before ForEachProfile calls AddProfileInfo for each
		// profile. The reply is that list sorted by application name.
		collector.profileInfos = new List<ApplicationProfileInfo>();
		SupportedApplicationHelpers.ForEachProfile(EvteFen.ProfileManager.GetApplications(deviceType), collector.AddProfileInfo);
		return collector.profileInfos.OrderBy(LambdaCache.Instance.GetApplicationName3);
	}

	/// <summary>
	/// Edits the collection returned by CreateDeepCopy, not the manager's own collection. In every
	/// profile, layout modes that cannot be customized are removed and dynamic pages are added.
	/// Then either each layout mode gets its actions (includeActions, true by default) or each
	/// profile's layout is cleared. Profile images are added only when includeImages is set, which
	/// is false by default.
	/// </summary>
	private object GetApplicationData(ZalbevanMessageRequest request)
	{
		DeviceType deviceType = request.GetDeviceType();
		bool includeActions = request.GetParameterBoolean(StringResources.GetString(3366), true);
		bool includeImages = request.GetParameterBoolean(StringResources.GetString(3305), false);
		IEnumerable<SupportedApplication> applications = EvteFen.ProfileManager.GetApplications(deviceType).CreateDeepCopy<IEnumerable<SupportedApplication>>(true);
		SupportedApplicationHelpers.ForEachProfile(applications, delegate(SupportedApplication application, ApplicationProfile profile)
		{
			RemoveNonCustmizableLayoutModes(profile);
			IncludeDynamicPages(profile);
		});
		if (includeActions)
		{
			SupportedApplicationHelpers.ForEachLayoutMode(applications, delegate(SupportedApplication application, ApplicationProfile profile, ProfileLayoutMode layoutMode)
			{
				IncludeLayoutModeActions(application, profile, layoutMode);
			});
		}
		else
		{
			SupportedApplicationHelpers.ForEachProfile(applications, LambdaCache.Instance.ClearLayout);
		}
		if (includeImages)
		{
			SupportedApplicationHelpers.ForEachProfile(applications, delegate(SupportedApplication application, ApplicationProfile profile)
			{
				IncludeProfileImages(application, profile);
			});
		}
		return applications;
	}

	/// <summary>
	/// This handler and the three below each forward the event arguments under their own
	/// resource-named event.
	/// </summary>
	private void OnApplicationListChanged(object sender, ApplicationChangedEventArgs e)
	{
		SendEvent(StringResources.GetString(3268), e);
	}

	private void OnApplicationChanged(object sender, ApplicationChangedEventArgs e)
	{
		SendEvent(StringResources.GetString(3235), e);
	}

	private void OnApplicationDefaultProfileChanged(object sender, ApplicationProfileChangedEventArgs e)
	{
		SendEvent(StringResources.GetString(3248), e);
	}

	private void OnApplicationProfileChanged(object sender, ApplicationProfileChangedEventArgs e)
	{
		SendEvent(StringResources.GetString(3180), e);
	}

	private object ModifyApplication(ZalbevanMessageRequest request)
	{
		string applicationName = request.GetApplicationName();
		string displayName = request.GetDisplayName();
		string description = request.GetDescription();
		return EvteFen.ProfileManager.ModifyApplication(applicationName, displayName, description);
	}

	private object GetApplicationIcon(ZalbevanMessageRequest request)
	{
		string applicationName = request.GetApplicationName();
		// Replies with an empty string, not null, when the application has no icon.
		return EvteFen.ProfileManager.GetApplicationIcon(applicationName)?.ToBitmapBase64String() ?? "";
	}

	private object SetApplicationIcon(ZalbevanMessageRequest request)
	{
		string applicationName = request.GetApplicationName();
		using BitmapImage icon = request.GetImage(StringResources.GetString(3157));
		return EvteFen.ProfileManager.SetApplicationIcon(applicationName, icon);
	}

	private object SetDefaultApplicationProfile(ZalbevanMessageRequest request)
	{
		DeviceType deviceType = request.GetDeviceType();
		string applicationName = request.GetApplicationName();
		string profileName = request.GetProfileName();
		return EvteFen.ProfileManager.SetDefaultApplicationProfile(deviceType, applicationName, profileName);
	}

	/// <summary>
	/// The current application and the locks below are kept by the state manager, while enabling
	/// and profile changes go through the profile manager.
	/// </summary>
	private object SetCurrentApplication(ZalbevanMessageRequest request)
	{
		DeviceType deviceType = request.GetDeviceType();
		string applicationName = request.GetApplicationName();
		return EvteFen.StateManager.SetCurrentApplicationName(deviceType, applicationName);
	}

	private object LockApplication(ZalbevanMessageRequest request)
	{
		DeviceType deviceType = request.GetDeviceType();
		string applicationName = request.GetApplicationName();
		return EvteFen.StateManager.LockApplication(deviceType, applicationName);
	}

	private object UnlockApplication(ZalbevanMessageRequest request)
	{
		DeviceType deviceType = request.GetDeviceType();
		return EvteFen.StateManager.UnlockApplication(deviceType);
	}

	private object EnableApplication(ZalbevanMessageRequest request)
	{
		DeviceType deviceType = request.GetDeviceType();
		string applicationName = request.GetApplicationName();
		bool enable = request.GetEnable();
		return EvteFen.ProfileManager.EnableApplication(deviceType, applicationName, enable);
	}

	/// <summary>
	/// Every item is applied even after one fails, and the reply is true only if all of them
	/// succeeded. For example, results true, false, true give false with all three applied; an
	/// empty array gives true.
	/// </summary>
	private object EnableApplicationList(ZalbevanMessageRequest request)
	{
		DeviceType deviceType = request.GetDeviceType();
		ApplicationEnableModel[] items = request.GetDataAsArray<ApplicationEnableModel>();
		bool result = true;
		for (int index = 0; index < items.Length; index++)
		{
			ApplicationEnableModel item = items[index];
			result &= EvteFen.ProfileManager.EnableApplication(deviceType, item.ApplicationName, item.Enable);
		}
		return result;
	}

	/// <summary>
	/// The application found for the request must name a native plugin; otherwise an
	/// InvalidUserAction error names both the application and the device type.
	/// </summary>
	private object GetApplicationProfileTemplates(ZalbevanMessageRequest request)
	{
		DeviceType deviceType = request.GetDeviceType();
		string applicationName = request.GetApplicationName();
		string pluginName = GetApplication(request)?.NativePluginName;
		if (string.IsNullOrEmpty(pluginName))
		{
			throw new ZalbevanException(StringResources.GetString(669) + applicationName + StringResources.GetString(157) + deviceType + StringResources.GetString(189), ZalbevanErrorCodes.InvalidUserAction);
		}
		GetPlugin(pluginName);
		return EvteFen.PluginManager.GetProfileTemplates(pluginName, deviceType);
	}

	/// <summary>
	/// The request struct starts from default and carries this handler, the device type, the
	/// application name, the profile display name and an optional third parameter, which is null
	/// when absent.
	/// </summary>
	private object CreateApplicationProfile(ZalbevanMessageRequest request)
	{
		ApplicationProfileRequest profileRequest = default(ApplicationProfileRequest);
		profileRequest.Handler = this;
		profileRequest.DeviceType4 = request.GetDeviceType();
		profileRequest.FirstText = request.GetApplicationName();
		profileRequest.SecondText = request.GetProfileDisplayName();
		profileRequest.ThirdText = request.GetParameterString(StringResources.GetString(1915), null);
		bool useTemplate = request.GetParameterBoolean(StringResources.GetString(1880), false);
		// The first attempt uses the caller's choice. If it returns null and no template was asked
		// for, a warning is logged and the attempt is repeated with a template. If a template was
		// asked for, a null result is returned as is. Because the struct is passed by ref, any
		// change the first attempt makes to it carries into the retry.
		string result = CreateApplicationProfileFromRequest(useTemplate, ref profileRequest);
		if (result != null || useTemplate)
		{
			return result;
		}
		Tracer.Warning(StringResources.GetString(1482));
		result = CreateApplicationProfileFromRequest(true, ref profileRequest);
		return result;
	}

	private object CreateNewApplicationProfile(ZalbevanMessageRequest request)
	{
		DeviceType deviceType = request.GetDeviceType();
		string processOrBundleName = request.GetProcessOrBundleName();
		string applicationDisplayName = request.GetApplicationDisplayName();
		string profileDisplayName = request.GetProfileDisplayName();
		// Creates a new application from a process or bundle name together with its first profile,
		// both with the given display names.
		return EvteFen.ProfileManager.CreateNewApplicationProfile(deviceType, processOrBundleName, applicationDisplayName, profileDisplayName);
	}

	private object DuplicateApplicationProfile(ZalbevanMessageRequest request)
	{
		DeviceType deviceType = request.GetDeviceType();
		string applicationName = request.GetApplicationName();
		string profileName = request.GetProfileName();
		string displayName = request.GetDisplayName();
		string description = request.GetDescription();
		// The copy is identified by device type, application and source profile, and gets the new
		// display name and description.
		return EvteFen.ProfileManager.DuplicateApplicationProfile(deviceType, applicationName, profileName, displayName, description);
	}
}
