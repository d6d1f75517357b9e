/*
 * Handles configuration-window requests that copy, paste and move profile actions and macros, and
 * that build profile snapshots for the window. PasteProfileActions reads copied entries one at a
 * time from a JsonProfileReader. For each entry it either inserts a copy into the target profile,
 * moves it within the same profile, or inserts it and then deletes it from the source profile. The
 * Paste* helpers then restore colors, images, metadata and plugin enablement on the new entry.
 * Macro copy/paste shares state through CopiedMacros and previousProfile: CopyMacro or
 * CopyMacroGroup fills them and PasteMacrosInternal reads them, so a copy request must come before
 * a paste.
 */
namespace EvteFen;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

public partial class ConfigurationWindowMessageHandler : EvteFenMessageHandler
{
    /// <summary>
    /// Pastes the actions held by the copy/paste reader into the request's group and super group.
    /// Returns a ModifiedGroupsModel naming the super groups the window must refresh. Throws when
    /// nothing was pasted, and also when only some entries succeeded; in that case the successful
    /// entries stay applied, because this method does not undo them.
    /// </summary>
    private Object PasteProfileActions(ZalbevanMessageRequest request)
    {
        ApplicationProfile applicationProfile = this.GetApplicationProfile(request);

        var superGroupName = ZalbevanMessageRequestExtensions.GetSuperGroupName(request);
        var groupName = ZalbevanMessageRequestExtensions.GetGroupName(request);
        var isMoveOperation = false;
        var isOperationGiven = false;

        // An explicit Operation parameter takes priority. If it is missing or cannot be parsed,
        // the operation stored with the copied data is used instead (see the check below).
        if (((ZalbevanMessageBase)request).TryGetParameterString("Operation", out var operationString) && CopyPasteTempFile.TryParseOperationName(operationString, out var operation))
        {
            isMoveOperation = operation == ProfileActionCopyPasteOperation.Move;
            isOperationGiven = true;
        }

        // Declared outside the try so the finally block can dispose the reader once it has been
        // created, even if Open or a later step throws.
        JsonProfileReader copyPasteSerializer = default;

        try
        {
            copyPasteSerializer = new JsonProfileReader();
            if (!copyPasteSerializer.Open())
            {
                throw new ZalbevanException("Unable to open serializer.i'", ZalbevanErrorCodes.GeneralError);
            }

            if (!isOperationGiven)
            {
                isMoveOperation = ProfileActionCopyPasteOperation.Move == copyPasteSerializer.Operation;
            }

            ApplicationProfile sourceApplicationProfile = null;
            // A move needs the source profile, which is looked up from the device type,
            // application name and profile name stored with the copied data. If that lookup fails,
            // the operation falls back to a copy: the items are still pasted, but nothing is
            // deleted from the source.
            if (isMoveOperation && !this.EvteFen.ProfileManager.TryGetApplicationProfile(copyPasteSerializer.ProfileInfo.DeviceType, copyPasteSerializer.ProfileInfo.ApplicationName, copyPasteSerializer.ProfileInfo.Name, out sourceApplicationProfile))
            {
                Tracer.Error("Unable to retrieve source profile '{0}' when pasting actions.");
                isMoveOperation = false;
            }

            // Decides between an in-place move (same profile) and insert-then-delete (different
            // profiles) for move operations.
            var sameProfile = applicationProfile.IsSameAs(copyPasteSerializer.ProfileInfo);

            var sourceSuperGroupName = "";

            var copyPasteGroupName = copyPasteSerializer.GroupName.Split(CommonStrings.SubgroupSeparator, StringSplitOptions.None);
            // The root group is the target group extended by the last segment of the copied group
            // path. For example, copied "A" SubgroupSeparator "B" pasted into "X" gives
            // Combine("X", "B"). When the copied group name is empty, the root is just the target
            // group.
            var rootGroupName = string.IsNullOrEmpty(copyPasteSerializer.GroupName) ? groupName : ApplicationProfileActionGroup.Combine(groupName, copyPasteGroupName[copyPasteGroupName.Length - 1]);

            var actionCount = 0;
            var pasteCount = 0;
            // Each container is tested for a macro first, then ProfileAction1, then
            // ProfileAction2. The continue statements ensure only one branch runs per container,
            // even if a container carried more than one payload.
            while (copyPasteSerializer.TryReadProfileAction(out var profileActionContainer))
            {
                // Only containers with some payload are counted, so empty entries cannot cause a
                // count mismatch at the end.
                if (profileActionContainer.ProfileMacro != null || profileActionContainer.ProfileAction1 != null || profileActionContainer.ProfileAction2 != null)
                {
                    actionCount += 1;
                }

                // This is overwritten on every iteration, so the super-group check after the loop
                // uses the value from the last container read.
                sourceSuperGroupName = profileActionContainer.GetSuperGroupName();

                // Macros
                if (profileActionContainer.ProfileMacro != null)
                {
                    profileActionContainer.ProfileMacro.SuperGroupName = superGroupName;

                    // Computes where this item lands from its own stored group, the request group,
                    // the reader and the root group, so nested subgroups keep their place under
                    // the target.
                    var targetGroupName = this.CombineGroupName(profileActionContainer.ProfileMacro.GroupName, groupName, copyPasteSerializer, rootGroupName);
                    // Three paths: copy always inserts; a same-profile move relocates the existing
                    // macro by name; a cross-profile move inserts first and deletes from the
                    // source only after the insert succeeded.
                    if (!isMoveOperation)
                    {
                        if (this.PasteProfileMacro(applicationProfile, targetGroupName, superGroupName, profileActionContainer))
                        {
                            pasteCount += 1;
                        }
                    }
                    else if (sameProfile)
                    {
                        if (applicationProfile.MoveMacroAction(profileActionContainer.ProfileMacro.Name, targetGroupName, superGroupName))
                        {
                            pasteCount += 1;
                        }
                    }
                    else
                    {
                        // The name is captured before pasting so the original macro can be deleted
                        // from the source profile once the paste reports success.
                        var macroName = profileActionContainer.ProfileMacro.Name;
                        if (this.PasteProfileMacro(applicationProfile, targetGroupName, superGroupName, profileActionContainer))
                        {
                            sourceApplicationProfile.DeleteMacroAction(macroName);
                            pasteCount += 1;
                        }
                    }
                    continue;
                }

                // Actions1
                if (profileActionContainer.ProfileAction1 != null)
                {
                    profileActionContainer.ProfileAction1.SuperGroupName = superGroupName;

                    var targetGroupName = this.CombineGroupName(profileActionContainer.ProfileAction1.GroupName, groupName, copyPasteSerializer, rootGroupName);

                    if (!isMoveOperation)
                    {
                        if (this.PasteProfileAction1(applicationProfile, targetGroupName, superGroupName, profileActionContainer))
                        {
                            pasteCount += 1;
                        }
                    }
                    else if (!sameProfile)
                    {
                        if (this.PasteProfileAction1(applicationProfile, targetGroupName, superGroupName, profileActionContainer))
                        {
                            // Action1 entries are either commands or adjustments. The source item
                            // is deleted from the matching collection, and the same distinction
                            // picks the move method below.
                            if (profileActionContainer.ProfileAction1.IsCommand)
                            {
                                sourceApplicationProfile.DeleteProfileCommand(profileActionContainer.ProfileAction1.Name);
                            }
                            else
                            {
                                sourceApplicationProfile.DeleteProfileAdjustment(profileActionContainer.ProfileAction1.Name);
                            }
                            pasteCount += 1;
                        }
                    }
                    else if (profileActionContainer.ProfileAction1.IsCommand)
                    {
                        if (applicationProfile.MoveProfileCommand(profileActionContainer.ProfileAction1.Name, targetGroupName, superGroupName))
                        {
                            pasteCount += 1;
                        }
                    }
                    else
                    {
                        if (applicationProfile.MoveProfileAdjustment(profileActionContainer.ProfileAction1.Name, targetGroupName, superGroupName))
                        {
                            pasteCount += 1;
                        }
                    }

                    continue;
                }

                // Actions2
                if (profileActionContainer.ProfileAction2 != null)
                {
                    profileActionContainer.ProfileAction2.SuperGroupName = superGroupName;

                    var targetGroupName = this.CombineGroupName(profileActionContainer.ProfileAction2.GroupName, groupName, copyPasteSerializer, rootGroupName);
                    if (!isMoveOperation)
                    {
                        if (this.PasteProfileAction2(applicationProfile, targetGroupName, superGroupName, profileActionContainer))
                        {
                            pasteCount += 1;
                        }
                    }
                    else if (!sameProfile)
                    {
                        if (this.PasteProfileAction2(applicationProfile, targetGroupName, superGroupName, profileActionContainer))
                        {
                            sourceApplicationProfile.DeleteProfileAction(profileActionContainer.ProfileAction2.Name);
                            pasteCount += 1;
                        }
                    }
                    else if (applicationProfile.MoveProfileAction(profileActionContainer.ProfileAction2.Name, targetGroupName, superGroupName).Any())
                    {
                        pasteCount += 1;
                    }
                    continue;
                }
            }

            Tracer.Trace($"{pasteCount} of {actionCount}");

            // For example, 3 counted entries with 0 pasted throws here; 3 entries with 2 pasted
            // passes this check but throws at the next one.
            if (pasteCount == 0)
            {
                throw new ZalbevanException("Could not paste anything succesfully.", ZalbevanErrorCodes.PasteProfileActionsFailed);
            }

            if (actionCount != pasteCount)
            {
                throw new ZalbevanException("Could not copy paste and move all group items successfully.", ZalbevanErrorCodes.PasteProfileActionsFailed);
            }

            var changeInformation = new ModifiedGroupsModel();
            changeInformation.ModifiedSuperGroupNames.Add(superGroupName);

            // A same-profile move between different super groups changes both of them, so both
            // names are returned for refresh. The comparison ignores case.
            if (sameProfile && !superGroupName.EqualsNoCase(sourceSuperGroupName))
            {
                changeInformation.ModifiedSuperGroupNames.Add(sourceSuperGroupName);
            }

            return changeInformation;
        }
        finally
        {
            if (copyPasteSerializer != null)
            {
                ((IDisposable)copyPasteSerializer).Dispose();
            }
        }
    }

    /// <summary>
    /// Inserts a copied macro, then looks it up by the returned name; if that lookup fails it
    /// returns false and nothing else is restored. Colors, images and metadata are keyed by the
    /// macro's action name. Plugins are enabled for every nested action list, and which lists exist
    /// depends on the macro type.
    /// </summary>
    private Boolean PasteProfileMacro(ApplicationProfile target, String groupName, String superGroupName, ProfileActionData source)
    {
        var actionName = target.InsertMacroAction(source.ProfileMacro, groupName, superGroupName);

        if (!target.TryGetMacroAction(actionName, out var macro))
        {
            return false;
        }

        var action = macro.GetActionName();
        this.PasteProfileActionFiles(target, action, source);

        if (source.ProfileMacro is ApplicationProfileMacroCommand profileMacroCommand)
        {
            this.PastePluginActions(target, profileMacroCommand.Actions);
        }
        else if (source.ProfileMacro is ApplicationProfileMacroMultiCommand profileMacroMultiCommand)
        {
            foreach (var state in profileMacroMultiCommand.States)
            {
                this.PastePluginActions(target, state.Actions);
            }
        }
        else if (source.ProfileMacro is ApplicationProfileMacroAdjustment profileMacroAdjustment)
        {
            this.PastePluginActions(target, profileMacroAdjustment.ActionsBefore);
            this.PastePluginActions(target, profileMacroAdjustment.ActionsLeft);
            this.PastePluginActions(target, profileMacroAdjustment.ActionsRight);
            this.PastePluginActions(target, profileMacroAdjustment.ActionsReset);
        }

        return true;
    }

    /// <summary>
    /// Overwrites the group names on the source object before inserting it. An item whose display
    /// name matches EmptyGroupDisplayName (case-insensitive) stands for an empty group, so a group
    /// is created instead of an action. A null result means failure; otherwise files and the plugin
    /// are restored using the returned action string.
    /// </summary>
    private Boolean PasteProfileAction1(ApplicationProfile target, String groupName, String superGroupName, ProfileActionData source)
    {
        source.ProfileAction1.GroupName = groupName;
        source.ProfileAction1.SuperGroupName = superGroupName;
        var action = source.ProfileAction1.DisplayName.EqualsNoCase(CommonStrings.EmptyGroupDisplayName)
                ? target.CreateProfileGroup(groupName, superGroupName)
                : target.AddProfileAction(source.ProfileAction1);

        if (action != null)
        {
            this.PasteProfileActionFiles(target, action, source);
            this.PasteProfileActionPlugin(target, new ActionString(action));
            return true;
        }

        return false;
    }

    /// <summary>
    /// Like PasteProfileAction1 but without the empty-group case. Note that the plugin check uses
    /// the source's TemplateActionName, not the name returned by AddProfileAction.
    /// </summary>
    private Boolean PasteProfileAction2(ApplicationProfile target, String groupName, String superGroupName, ProfileActionData source)
    {
        source.ProfileAction2.GroupName = groupName;
        source.ProfileAction2.SuperGroupName = superGroupName;
        var actionName = target.AddProfileAction(source.ProfileAction2);
        if (actionName != null)
        {
            this.PasteProfileActionFiles(target, actionName, source);
            this.PasteProfileActionPlugin(target, new ActionString(source.ProfileAction2.TemplateActionName));
            return true;
        }
        return false;
    }

    /// <summary>
    /// Reapplies the colors, images and metadata carried with the copied entry to actionName. Null
    /// collections are skipped, and images whose base64 text fails to decode are silently dropped.
    /// </summary>
    private void PasteProfileActionFiles(ApplicationProfile target, String actionName, ProfileActionData source)
    {
        if (source.ActionColors != null)
        {
            foreach (var actionColor in source.ActionColors)
            {
                target.SetActionColor(actionName, actionColor.StateName, actionColor.ColorValue);
            }
        }

        if (source.ActionImages != null)
        {
            foreach (var actionImage in source.ActionImages)
            {
                if (BitmapImage.TryCreateFromBase64String(actionImage.ImageValue, out var image))
                {
                    target.SetActionImage(actionName, actionImage.StateName, image);
                }
            }
        }

        if (source.ActionMetadata != null)
        {
            foreach (var actionMetadata in source.ActionMetadata)
            {
                // Builds the metadata key from the new action name plus the entry's state, so
                // per-state metadata is attached to the pasted action rather than the original.
                var key = actionMetadata.GetActionNameWithStateName(actionName);
                target.SetActionMetadata(key, actionMetadata.MetadataName, actionMetadata.MetadataValue);
            }
        }
    }

    /// <summary>
    /// Makes sure the plugin behind a pasted action is available in the profile. Generic plugins
    /// and plugins already in the profile need nothing. An installed plugin that allows additional
    /// use is added to the profile. In every other case only a warning is logged, and the paste
    /// still counts as successful.
    /// </summary>
    private void PasteProfileActionPlugin(ApplicationProfile applicationProfile, ActionString actionString)
    {
        if (ServiceStrings.IsGenericPlugin(actionString))
        {
            return;
        }

        var pluginName = actionString.PluginName;

        // If plugin is already enabled in profile -> exit.
        if (applicationProfile.HasPlugin(pluginName))
        {
            return;
        }

        if (this.EvteFen.PluginManager.TryGetPlugin(pluginName, out var plugin) && plugin.CanBeUsedAsAdditionalPlugin)
        {
            // If plugin is not enabled as additional plugin in profile -> enable it.
            applicationProfile.AddAdditionalNativePlugin(pluginName);
            return;
        }

        Tracer.Warning($"Pasting action into user profile, but pasted actions plugin {pluginName} is not installed!");
    }

    /// <summary>
    /// Replaces the macro clipboard with a single macro and records its source profile. Returns
    /// false without touching the clipboard when the macro does not exist. Because the macro's own
    /// group-name length is passed in, the stored group name becomes empty, and a later paste
    /// places the macro directly in the target group.
    /// </summary>
    private Object CopyMacro(ZalbevanMessageRequest request)
    {
        var applicationProfile = this.GetApplicationProfile(request);
        var macroName = ZalbevanMessageRequestExtensions.GetMacroName(request);
        var profileMacro = applicationProfile.GetMacroAction(macroName);
        if (profileMacro == null)
        {
            return false;
        }

        this.previousProfile = new ApplicationProfileInfo(applicationProfile, null);
        this.CopiedMacros.Clear();
        this.CopyMacro(applicationProfile, profileMacro, profileMacro.GroupName.Length);
        return true;
    }

    /// <summary>
    /// Replaces the macro clipboard with every macro in the group and throws if there are none. The
    /// first groupName.Length characters are stripped from each macro's group name, so macros in
    /// subgroups keep only their remaining path, and a later paste rebuilds it under the target
    /// group.
    /// </summary>
    private Object CopyMacroGroup(ZalbevanMessageRequest request)
    {
        var applicationProfile = this.GetApplicationProfile(request);
        var groupName = ZalbevanMessageRequestExtensions.GetGroupName(request);
        var macros = applicationProfile.GetMacrosFromGroup(groupName);
        if (macros.Count == 0)
        {
            throw new ZalbevanException("Group " + groupName + " has no macros.", ZalbevanErrorCodes.GeneralError);
        }

        this.previousProfile = new ApplicationProfileInfo(applicationProfile, null);
        this.CopiedMacros.Clear();
        var groupNameLength = groupName.Length;
        foreach (var macro in macros)
        {
            if (macro != null)
            {
                this.CopyMacro(applicationProfile, macro, groupNameLength);
            }
        }
        return true;
    }

    /// <summary>
    /// Stores a deep copy of the macro together with its images. For multi-command macros, state
    /// images are captured by state index. The copy's SupportedModes is cleared, but because it is
    /// a deep copy the profile's macro keeps its own value.
    /// </summary>
    private void CopyMacro(ApplicationProfile applicationProfile, ApplicationProfileMacro macro, Int32 groupNameLength)
    {
        var actionName = macro.GetActionName();
        var configurationMacroInfo = new ApplicationRecord()
        {
            Macro = macro.CreateDeepCopy(true),
        };

        configurationMacroInfo.Macro.SupportedModes = null;

        if (macro is ApplicationProfileMacroMultiCommand profileMacroMultiCommand)
        {
            var count = profileMacroMultiCommand.States.Count;
            configurationMacroInfo.StateImages = new BitmapImage[count];
            for (var state = 0; state < count; state += 1)
            {
                configurationMacroInfo.StateImages[state] = applicationProfile.GetActionImage(actionName, profileMacroMultiCommand.States[state].Name);
            }
        }

        // Substring throws if the stored group name is shorter than groupNameLength; callers pass
        // a length taken from the macro's group or the group it was listed from.
        configurationMacroInfo.Macro.GroupName = configurationMacroInfo.Macro.GroupName.Substring(groupNameLength);
        configurationMacroInfo.Image = applicationProfile.GetActionImage(actionName);
        this.CopiedMacros.Add(configurationMacroInfo);
    }

    /// <summary>
    /// Returns the first copied macro object.
    /// </summary>
    private Object GetCopiedMacro(ZalbevanMessageRequest request)
    {
        return this.GetCopiedMacros()?[0]?.Macro;
    }

    /// <summary>
    /// Returns only the macro objects of the clipboard entries, or null when the clipboard is
    /// empty.
    /// </summary>
    private Object GetCopiedMacros(ZalbevanMessageRequest request)
    {
        var copiedMacros = this.GetCopiedMacros();
        return copiedMacros?.Select(x => x.Macro);
    }

    /// <summary>
    /// Returns null rather than an empty list, so callers can test a single value for "nothing
    /// copied".
    /// </summary>
    private List<ApplicationRecord> GetCopiedMacros()
    {
        if (!this.CopiedMacros.IsNullOrEmpty())
        {
            return this.CopiedMacros;
        }
        return null;
    }

    /// <summary>
    /// Returns the first action name from PasteMacrosInternal.
    /// </summary>
    private Object PasteMacro(ZalbevanMessageRequest request)
    {
        return this.PasteMacrosInternal(request)[0];
    }

    private Object PasteMacros(ZalbevanMessageRequest request)
    {
        return this.PasteMacrosInternal(request);
    }

    /// <summary>
    /// Pastes the clipboard macros into the request's group and returns the resulting action names.
    /// Throws when the clipboard is empty or when nothing was pasted. The clipboard itself is never
    /// cleared here, so ordinary pastes can be repeated.
    /// </summary>
    private List<String> PasteMacrosInternal(ZalbevanMessageRequest request)
    {
        var configurationMacros = this.GetCopiedMacros();
        if (configurationMacros == null || configurationMacros.Count == 0)
        {
            throw new ZalbevanException("There is no copied macros to paste.", ZalbevanErrorCodes.GeneralError);
        }

        var applicationProfile = this.GetApplicationProfile(request);
        var groupName = ZalbevanMessageRequestExtensions.GetGroupName(request);

        var actionNames = new List<String>();
        // Dragging turns the paste into a move. Within the profile the macros were copied from,
        // they are relocated in place. For any other profile they are inserted here and deleted
        // from the source profile.
        if (((ZalbevanMessageBase)request).GetParameterBoolean("Dragging", false))
        {
            var isSame = applicationProfile.IsSameAs(this.previousProfile);
            for (var i = 0; i < configurationMacros.Count; i += 1)
            {
                var configurationMacro = configurationMacros[i];
                if (isSame)
                {
                    // The stored group name is relative, so combining it with the target group
                    // rebuilds any subgroup path. For example, a stored empty name puts the macro
                    // straight into groupName.
                    var actionGroupName = ApplicationProfileActionGroup.Combine(groupName, configurationMacro.Macro.GroupName);
                    if (applicationProfile.MoveMacroAction(configurationMacro.Macro.Name, actionGroupName))
                    {
                        actionNames.Add(configurationMacro.Macro.Name);
                    }
                    continue;
                }

                var actionName = this.PasteMacro(applicationProfile, groupName, configurationMacro);
                if (actionName != null && this.previousProfile != null)
                {
                    // If the source profile can no longer be found, the macro is still reported as
                    // pasted and the original stays where it was.
                    if (this.EvteFen.ProfileManager.TryGetApplicationProfile(this.previousProfile.DeviceType, this.previousProfile.ApplicationName, this.previousProfile.Name, out var sourceApplicationProfile))
                    {
                        sourceApplicationProfile.DeleteMacroAction(configurationMacro.Macro.Name);
                    }
                    actionNames.Add(actionName);
                }
            }

            // After a cross-profile drag the source reference is dropped, so a repeated drag
            // cannot delete from that source profile again.
            if (!isSame)
            {
                this.previousProfile = null;
            }
        }
        else
        {
            foreach (var configurationMacro in configurationMacros)
            {
                var actionName = this.PasteMacro(applicationProfile, groupName, configurationMacro);
                if (actionName != null)
                {
                    actionNames.Add(actionName);
                }
            }
        }

        if (actionNames.IsNullOrEmpty())
        {
            throw new ZalbevanException("There was not macros to paste.", ZalbevanErrorCodes.AddingNewFolderFailed);
        }

        return actionNames;
    }

    /// <summary>
    /// Inserts one clipboard macro under the target group, then restores its default image (null
    /// state) and per-state images. State images are matched by index, only up to the number of
    /// stored images, and null entries are skipped. The inserted name is returned even when the
    /// follow-up lookup fails.
    /// </summary>
    private String PasteMacro(ApplicationProfile applicationProfile, String groupName, ApplicationRecord configurationMacro)
    {
        var actionGroupName = ApplicationProfileActionGroup.Combine(groupName, configurationMacro.Macro.GroupName);
        var actionName = applicationProfile.InsertMacroAction(configurationMacro.Macro, actionGroupName);
        if (actionName != null && applicationProfile.TryGetMacroAction(actionName, out var profileMacro))
        {
            var action = profileMacro.GetActionName();
            if (configurationMacro.Image != null)
            {
                applicationProfile.SetActionImage(action, null, configurationMacro.Image);
            }

            if (profileMacro is ApplicationProfileMacroMultiCommand profileMacroMultiCommand)
            {
                var count = profileMacroMultiCommand.States.Count;
                for (var state = 0; state < count; state += 1)
                {
                    if (configurationMacro.StateImages.Length > state)
                    {
                        var stateName = profileMacroMultiCommand.States[state].Name;
                        if (configurationMacro.StateImages[state] != null)
                        {
                            applicationProfile.SetActionImage(action, stateName, configurationMacro.StateImages[state]);
                        }
                    }
                }
            }
        }

        return actionName;
    }

    /// <summary>
    /// Builds a detached snapshot of the profile: a deep copy with non-customizable layout modes
    /// removed, extended with wheel images, dynamic pages, layout-mode actions and action colors.
    /// Images are added only when IncludeImages is true, which defaults to false. All additions go
    /// to the clone, so the live profile is not changed.
    /// </summary>
    private Object GetProfileData(ZalbevanMessageRequest request)
    {
        var sourceProfileInfo = this.GetApplication(request);
        var applicationProfile = this.GetApplicationProfile(request);
        var includeImages = ((ZalbevanMessageBase)request).GetParameterBoolean("IncludeImages", false);
        var clonedProfile = applicationProfile.CreateDeepCopy(true);
        this.RemoveNonCustmizableLayoutModes(clonedProfile);

        clonedProfile.WheelImages = this.GetWheelImages(clonedProfile);
        this.IncludeDynamicPages(clonedProfile);

        foreach (var layoutMode in clonedProfile.Layout.LayoutModes)
        {
            this.IncludeLayoutModeActions(sourceProfileInfo, clonedProfile, layoutMode);
        }

        clonedProfile.ActionColors = applicationProfile.GetActionColors().CreateDeepCopy(true);

        if (includeImages)
        {
            this.IncludeProfileImages(sourceProfileInfo, clonedProfile);
            this.IncludeImagesForMissingActions(sourceProfileInfo, clonedProfile);
        }

        return clonedProfile;
    }

    /// <summary>
    /// Besides returning an ActionCatalog for the profile, this stores the profile and its
    /// application on the handler and saves the profile's device type as the last seen device in
    /// the global settings.
    /// </summary>
    private Object GetProfileData2(ZalbevanMessageRequest request)
    {
        var sourceProfileInfo = this.GetApplication(request);
        var applicationProfile = this.GetApplicationProfile(request);

        this.applicationProfileInfo = new ApplicationProfileInfo(applicationProfile, sourceProfileInfo);

        // Remember the last connected device.
        ZalbevanSettings.Instance.SetLastSeenDevice(applicationProfile.DeviceType);
        return new ActionCatalog(this.EvteFen, sourceProfileInfo, applicationProfile);
    }

    /// <summary>
    /// Builds rendered action images for the window's first view. Button controls fill the first
    /// press page and encoder controls fill the first rotate page, all at the requested image size.
    /// The image flags, including the optional border, depend on the device type.
    /// </summary>
    private Object GetInitialProfileData(ZalbevanMessageRequest request)
    {
        var applicationProfile = this.GetApplicationProfile(request);
        var imageSize = ZalbevanMessageRequestExtensions.GetImageSize(request);
        var addBorder = ZalbevanMessageRequestExtensions.GetAddBorder(request, imageSize);
        var profileState = this.EvteFen.StateManager.GetAnyProfileState(applicationProfile);
        var profileActionInfo = new ProfileImageBuilder(this.EvteFen, applicationProfile, imageSize);

        var imageFlags = this.GetProfileActionImageFlags(applicationProfile.DeviceType, addBorder);

        this.CollectControlActions<ButtonControl>(profileActionInfo.FirstPressPage, profileActionInfo, applicationProfile, profileState, imageSize, imageFlags);
        this.CollectControlActions<EncoderControl>(profileActionInfo.FirstRotatePage, profileActionInfo, applicationProfile, profileState, imageSize, imageFlags);

        return profileActionInfo;
    }
}
