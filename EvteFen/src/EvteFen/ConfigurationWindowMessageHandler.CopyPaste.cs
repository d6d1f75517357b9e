/*
 * Handles the configuration window's requests to copy and paste profile actions and macros between
 * application profiles, and to return profile data for display. Profile actions are pasted from a
 * clipboard read through ProfileReader, while macros are held in memory in copiedMacros together
 * with copiedProfileInfo, which the copy handlers fill and the paste handlers read. A move within
 * the same profile relocates items in place; a move into another profile pastes a new item and
 * then deletes the original from the source profile. The profile data handlers return a filtered
 * deep copy of the profile, a page model factory, or the initial control assets.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;

    public partial class ConfigurationWindowMessageHandler : EvteFenMessageHandler
    {
        // Paste profile actions
        private Object PasteProfileActions(ZalbevanMessageRequest msg)
        {
            // Target profile and group come from the request; targetSuperGroupName is stamped on
            // every pasted item below.
            var profile = this.GetApplicationProfile(msg);
            var groupName = msg.GetGroupName();
            var targetSuperGroupName = msg.GetSuperGroupName();

            var isMoveOperation = false;
            var hasOperation = false;
            String operationName = null;

            // An operation named explicitly in the request overrides the one stored on the
            // clipboard; hasOperation records whether that happened.
            if (msg.TryGetParameterString(Names.Operation, ref operationName) && ProfileClipboardFile.TryParseOperationName(operationName, out var actionOperation))
            {
                isMoveOperation = actionOperation == ProfileActionCopyPasteOperation.Move;
                hasOperation = true;
            }

            var copyPasteOperation = new ProfileReader();

            try
            {
                // If the clipboard cannot be opened, nothing is pasted and the request fails with
                // a generic error.
                if (!copyPasteOperation.Open())
                {
                    throw new ZalbevanException("ApplicationProfile (WriteApplicationProfileOperation) id different than the one in the copied ProfileCopyPasteData.", ZalbevanErrorCodes.Generic);
                }

                if (!hasOperation)
                {
                    isMoveOperation = copyPasteOperation.Operation == ProfileActionCopyPasteOperation.Move;
                }

                ApplicationProfile originalProfile = null;

                // A move needs the source profile so the originals can be deleted; if it can no
                // longer be found, the paste quietly falls back to a plain copy.
                if (isMoveOperation)
                {
                    if (!this.EvteFen.ProfileManager.TryGetApplicationProfile(copyPasteOperation.ProfileInfo.DeviceType, copyPasteOperation.ProfileInfo.ApplicationName, copyPasteOperation.ProfileInfo.Name, out originalProfile))
                    {
                        Tracer.Error($"{nameof(ApplicationProfile)} do not exists. (move action)");
                        isMoveOperation = false;
                    }
                }

                // Determine if the profile actions are pasted in the same profile they where copied from
                // This is used in case of move operation, moving the action can be used instead of deleting action in the original profile and paste the profile action as a new one in the target profile
                var isSameProfile = profile.IsSameAs(copyPasteOperation.ProfileInfo);

                // Stays empty until an action is read; it is only used when at least one item was
                // pasted, since the zero-paste case throws first.
                var groupNameMessage = "";
                var copyPasteGroupNames = copyPasteOperation.GroupName.Split(CommonStrings.SubgroupSeparator);
                // Only the last segment of the copied group path is kept. For example, a copied
                // group with segments A and B is pasted as Combine(groupName, "B"); an empty
                // copied group name pastes straight into groupName.
                var targetGroupName = string.IsNullOrEmpty(copyPasteOperation.GroupName) ? groupName : ApplicationProfileActionGroup.Combine(groupName, copyPasteGroupNames[^1]);

                var counter = 0;
                var pasteCounter = 0;

                // Each entry is dispatched on the first non-null payload, in the order macro,
                // ProfileAction1, ProfileAction2, so an entry carrying several payloads is handled
                // once.
                while (copyPasteOperation.TryReadProfileAction(out var profileAction))
                {
                    // counter counts entries that carry a payload; pasteCounter counts those that
                    // were actually moved or pasted. The two are compared after the loop.
                    if (profileAction.ProfileMacro != null || profileAction.ProfileAction1 != null || profileAction.ProfileAction2 != null)
                    {
                        counter++;
                    }

                    // Remember the super group name of the last profile action
                    groupNameMessage = profileAction.GetSuperGroupName();

                    if (profileAction.ProfileMacro != null)
                    {
                        profileAction.ProfileMacro.SuperGroupName = targetSuperGroupName;
                        var combinedGroupName = ResolveActionGroup(profileAction.ProfileMacro.GroupName, groupName, copyPasteOperation, targetGroupName);

                        if (isMoveOperation)
                        {
                            // Within the same profile the macro is relocated by name instead of
                            // being recreated, so no duplicate is made and nothing needs deleting.
                            if (isSameProfile)
                            {
                                // Move the macro action to current profile
                                if (profile.MoveMacroAction(profileAction.ProfileMacro.Name, combinedGroupName, targetSuperGroupName))
                                {
                                    pasteCounter++;
                                }
                            }
                            else
                            {
                                // Paste the macro
                                var macroName = profileAction.ProfileMacro.Name;

                                // The name is captured before the paste so the source profile is
                                // cleaned up by the copied name. originalProfile is non-null here
                                // because isMoveOperation stays true only when the lookup
                                // succeeded.
                                if (this.PasteProfileMacro(profile, combinedGroupName, targetSuperGroupName, profileAction))
                                {
                                    // Delete originally copied profile action that is being moved
                                    originalProfile.DeleteMacroAction(macroName);

                                    pasteCounter++;
                                }
                            }
                        }
                        else
                        {
                            // Copy/paste
                            if (this.PasteProfileMacro(profile, combinedGroupName, targetSuperGroupName, profileAction))
                            {
                                pasteCounter++;
                            }
                        }
                    }
                    else if (profileAction.ProfileAction1 != null)
                    {
                        profileAction.ProfileAction1.SuperGroupName = targetSuperGroupName;
                        var combinedGroupName = ResolveActionGroup(profileAction.ProfileAction1.GroupName, groupName, copyPasteOperation, targetGroupName);
                        if (isMoveOperation)
                        {
                            if (isSameProfile)
                            {
                                // Commands and adjustments are moved through separate profile
                                // methods, chosen by IsCommand.
                                if (profileAction.ProfileAction1.IsCommand)
                                {
                                    // Move the profile action to current profile
                                    if (profile.MoveProfileCommand(profileAction.ProfileAction1.Name, combinedGroupName, targetSuperGroupName))
                                    {
                                        pasteCounter++;
                                    }
                                }
                                else
                                {
                                    // Move the profile action to current profile
                                    var moved = profile.MoveProfileAdjustment(profileAction.ProfileAction1.Name, combinedGroupName, targetSuperGroupName);
                                    if (moved)
                                    {
                                        pasteCounter++;
                                    }
                                }
                            }
                            else
                            {
                                if (this.PasteProfileAction1(profile, combinedGroupName, targetSuperGroupName, profileAction))
                                {
                                    // Delete originally copied profile action that is being moved
                                    if (profileAction.ProfileAction1.IsCommand)
                                    {
                                        // The source item is deleted only after the paste
                                        // succeeded, using the same command or adjustment split as
                                        // the move above.
                                        originalProfile.DeleteProfileCommand(profileAction.ProfileAction1.Name);
                                    }
                                    else
                                    {
                                        originalProfile.DeleteProfileAdjustment(profileAction.ProfileAction1.Name);
                                    }

                                    pasteCounter++;
                                }
                            }
                        }
                        else
                        {
                            if (this.PasteProfileAction1(profile, combinedGroupName, targetSuperGroupName, profileAction))
                            {
                                pasteCounter++;
                            }
                        }
                    }
                    else if (profileAction.ProfileAction2 != null)
                    {
                        profileAction.ProfileAction2.SuperGroupName = targetSuperGroupName;
                        var combinedGroupName = ResolveActionGroup(profileAction.ProfileAction2.GroupName, groupName, copyPasteOperation, targetGroupName);
                        if (isMoveOperation)
                        {
                            if (isSameProfile)
                            {
                                // Move the profile action to current profile
                                if (profile.MoveProfileAction(profileAction.ProfileAction2.Name, combinedGroupName, targetSuperGroupName).Any())
                                {
                                    pasteCounter++;
                                }
                            }
                            else
                            {
                                if (this.PasteProfileAction2(profile, combinedGroupName, targetSuperGroupName, profileAction))
                                {
                                    // Delete originally copied profile action that is being moved
                                    originalProfile.DeleteProfileAction(profileAction.ProfileAction2.Name);

                                    pasteCounter++;
                                }
                            }
                        }
                        else
                        {
                            if (this.PasteProfileAction2(profile, combinedGroupName, targetSuperGroupName, profileAction))
                            {
                                pasteCounter++;
                            }
                        }
                    }
                }

                Tracer.Trace($"Tried to paste '{counter}' items and pasted '{pasteCounter}'");

                // The checks run after the loop, so moves, pastes and deletions already done for
                // earlier entries are not rolled back here.
                if (pasteCounter == 0)
                {
                    throw new ZalbevanException("Didn't paste any profile actions.", ZalbevanErrorCodes.ProfileCopyPasteMissing);
                }

                // A partial paste, for example 3 entries read and 2 pasted, is reported as an
                // error even though pasteCounter is not zero.
                if (counter != pasteCounter)
                {
                    throw new ZalbevanException("Didn't paste the same amount of actions that where copied.", ZalbevanErrorCodes.ProfileCopyPasteMissing);
                }

                // Tells the caller which super groups to refresh: always the target and, for a
                // move within the same profile, the source super group when it differs, compared
                // without case.
                var result = new PasteResult();
                result.ModifiedSuperGroupNames.Add(targetSuperGroupName);

                if (isSameProfile && !targetSuperGroupName.EqualsNoCase(groupNameMessage))
                {
                    result.ModifiedSuperGroupNames.Add(groupNameMessage);
                }

                return result;
            }
            finally
            {
                // The reader is disposed on both success and the exception paths.
                copyPasteOperation?.Dispose();
            }
        }

        /// <summary>
        /// Inserts the macro and resolves it again by the returned name, because the profile may
        /// assign a different name than the copied one. It then restores colors, images and
        /// metadata under the new action name and registers plugins for every nested action list.
        /// </summary>
        private Boolean PasteProfileMacro(ApplicationProfile profile, String groupName, String superGroupName, ActionStateData profileAction)
        {
            var macroName = profile.InsertMacroAction(profileAction.ProfileMacro, groupName, superGroupName);
            if (!profile.TryGetMacroAction(macroName, out var macro))
            {
                return false;
            }

            var macroActionName = macro.GetActionName();

            // Paste profile action files
            this.PasteProfileActionFiles(profile, macroActionName, profileAction);

            // Macro
            if (profileAction.ProfileMacro is ApplicationProfileMacroCommand macroCommand)
            {
                this.PasteProfileActionPlugins(macroCommand.Actions, profile);
            }
            else if (profileAction.ProfileMacro is ApplicationProfileMacroMultiCommand multiCommand)
            {
                foreach (var state in multiCommand.States)
                {
                    this.PasteProfileActionPlugins(state.Actions, profile);
                }
            }
            // Adjustment
            else if (profileAction.ProfileMacro is ApplicationProfileMacroAdjustment adjustment)
            {
                this.PasteProfileActionPlugins(adjustment.ActionsBefore, profile);
                this.PasteProfileActionPlugins(adjustment.ActionsLeft, profile);
                this.PasteProfileActionPlugins(adjustment.ActionsRight, profile);
                this.PasteProfileActionPlugins(adjustment.ActionsReset, profile);
            }

            return true;
        }

        /// <summary>
        /// Returns false when the profile gives back no name, which the caller counts as a failed
        /// paste.
        /// </summary>
        private Boolean PasteProfileAction1(ApplicationProfile profile, String groupName, String superGroupName, ActionStateData profileAction)
        {
            profileAction.ProfileAction1.GroupName = groupName;
            profileAction.ProfileAction1.SuperGroupName = superGroupName;

            // An entry whose display name matches the empty-group marker, compared without case,
            // creates an empty group rather than adding an action.
            var actionName = profileAction.ProfileAction1.DisplayName.EqualsNoCase(CommonStrings.EmptyGroupDisplayName)
                ? profile.CreateProfileGroup(groupName, superGroupName)
                : profile.AddProfileAction(profileAction.ProfileAction1, false);

            if (actionName == null)
            {
                return false;
            }

            this.PasteProfileActionFiles(profile, actionName, profileAction);
            this.PasteProfileActionPlugin(profile, new ActionString(actionName));
            return true;
        }

        /// <summary>
        /// Unlike PasteProfileAction1, the plugin is resolved from the template action name, not
        /// from the name the profile assigned.
        /// </summary>
        private Boolean PasteProfileAction2(ApplicationProfile profile, String groupName, String superGroupName, ActionStateData profileAction)
        {
            String actionName = null;

            profileAction.ProfileAction2.GroupName = groupName;
            profileAction.ProfileAction2.SuperGroupName = superGroupName;

            actionName = profile.AddProfileAction(profileAction.ProfileAction2);

            if (actionName == null)
            {
                return false;
            }

            this.PasteProfileActionFiles(profile, actionName, profileAction);
            this.PasteProfileActionPlugin(profile, new ActionString(profileAction.ProfileAction2.TemplateActionName));
            return true;
        }

        /// <summary>
        /// Restores per-state colors, images and metadata that travelled with the action, all keyed
        /// to the newly assigned action name. Each collection may be null and is then skipped.
        /// </summary>
        private void PasteProfileActionFiles(ApplicationProfile profile, String actionName, ActionStateData profileAction)
        {
            if (profileAction.ActionColors != null)
            {
                foreach (var actionColor in profileAction.ActionColors)
                {
                    profile.SetActionColor(actionName, actionColor.StateName, actionColor.ColorValue);
                }
            }

            if (profileAction.ActionImages != null)
            {
                foreach (var actionImage in profileAction.ActionImages)
                {
                    // Images whose base64 text cannot be decoded are skipped without error.
                    if (BitmapImage.TryCreateFromBase64String(actionImage.ImageValue, out var image))
                    {
                        profile.SetActionImage(actionName, actionImage.StateName, image);
                    }
                }
            }


            if (profileAction.ActionMetadata != null)
            {
                foreach (var actionMetadata in profileAction.ActionMetadata)
                {
                    // Metadata keys combine the new action name with the stored state name, so
                    // per-state metadata follows the renamed action.
                    var fileActionName = actionMetadata.GetActionNameWithStateName(actionName);

                    profile.SetActionMetadata(fileActionName, actionMetadata.MetadataName, actionMetadata.MetadataValue);
                }
            }
        }

        /// <summary>
        /// Makes sure the plugin behind a pasted action is present in the target profile. Generic
        /// plugins and plugins already in the profile need nothing; a plugin that may be added as
        /// an additional plugin is added; otherwise only a warning is logged and the paste still
        /// counts as successful.
        /// </summary>
        private void PasteProfileActionPlugin(ApplicationProfile profile, ActionString actionName)
        {
            if (ServiceStrings.IsGenericPlugin(actionName))
            {
                return;
            }

            var pluginName = actionName.PluginName;

            if (profile.HasPlugin(pluginName))
            {
                return;
            }

            if (this.EvteFen.PluginManager.TryGetPlugin(pluginName, out var plugin) && plugin.CanBeUsedAsAdditionalPlugin)
            {
                profile.AddAdditionalNativePlugin(pluginName);
                return;
            }

            Tracer.Warning($"Profile target device not in profile copy, missing plugin '{pluginName}' detected. (PasteProfileActionPlugin);  profile will not show the pasted profile action");
        }

        // Copy macro info
        private Object CopyMacro(ZalbevanMessageRequest msg)
        {
            var profile = this.GetApplicationProfile(msg);
            var macroName = msg.GetMacroName();
            var macro = profile.GetMacroAction(macroName);
            if (macro == null)
            {
                return false;
            }

            this.copiedProfileInfo = new ApplicationProfileInfo(profile);
            this.copiedMacros.Clear();
            // Passing the macro's own group length trims its stored group name to empty, so it is
            // pasted directly into whatever group the paste targets.
            this.CopyMacro(profile, macro, macro.GroupName.Length);
            return true;
        }

        /// <summary>
        /// Copies every macro in a group, replacing any previous copies; an empty group throws.
        /// Group names are stored relative to groupName so subgroup structure is recreated under
        /// the paste target.
        /// </summary>
        private Object CopyMacroGroup(ZalbevanMessageRequest msg)
        {
            var profile = this.GetApplicationProfile(msg);
            var groupName = msg.GetGroupName();
            var macros = profile.GetMacrosFromGroup(groupName);
            if (macros.Count == 0)
            {
                throw new ZalbevanException($"Failed to find any macros in group: '{groupName}'", ZalbevanErrorCodes.Generic);
            }

            this.copiedProfileInfo = new ApplicationProfileInfo(profile);
            // Each macro's group name must be at least this long, or the Substring in CopyMacro
            // throws. For example, with groupName of length 5 and a macro group of length 9, the
            // last 4 characters are kept.
            var start = groupName.Length;
            this.copiedMacros.Clear();

            foreach (var macro in macros)
            {
                if (macro == null)
                {
                    continue;
                }

                this.CopyMacro(profile, macro, start);
            }

            return true;
        }

        /// <summary>
        /// Captures a deep copy of the macro together with its default image and, for multi-command
        /// macros, one image per state in state order, so later edits to the source do not alter
        /// the copy.
        /// </summary>
        private void CopyMacro(ApplicationProfile profile, ApplicationProfileMacro macro, Int32 start)
        {
            var actionName = macro.GetActionName();
            var copiedMacroImage = new CopiedMacro();

            copiedMacroImage.Image = profile.GetActionImage(actionName);

            // Macro
            if (macro is ApplicationProfileMacroMultiCommand multiCommand)
            {
                var count = multiCommand.States.Count;
                // The array index matches the state index, which PasteMacro relies on when
                // restoring state images.
                copiedMacroImage.StateImages = new BitmapImage[count];

                for (var i = 0; i < count; i++)
                {
                    copiedMacroImage.StateImages[i] = profile.GetActionImage(actionName, multiCommand.States[i].Name);
                }
            }

            copiedMacroImage.Macro = macro.CreateDeepCopy();

            // Remove mode limitation
            copiedMacroImage.Macro.SupportedModes = null;

            // Remove macro group name, the start should be the start position in the group name string
            copiedMacroImage.Macro.GroupName = copiedMacroImage.Macro.GroupName.Substring(start);

            this.copiedMacros.Add(copiedMacroImage);
        }

        private Object GetCopiedMacro(ZalbevanMessageRequest msg)
        {
            // Returns the first copied macro, or null when nothing has been copied.
            return this.GetCopiedMacros()?[0]?.Macro;
        }

        private Object GetCopiedMacros(ZalbevanMessageRequest msg)
        {
            var imageMacros = this.GetCopiedMacros();
            if (imageMacros == null)
            {
                return null;
            }

            // Select is deferred, so the list is enumerated when the caller reads the result, not
            // here.
            return imageMacros.Select(x => x.Macro);
        }

        private List<CopiedMacro> GetCopiedMacros()
        {
            // Normalizes an empty list to null so callers need only one check.
            return this.copiedMacros.IsNullOrEmpty() ? null : this.copiedMacros;
        }

        // Paste macro
        private Object PasteMacro(ZalbevanMessageRequest msg)
        {
            var macroNames = this.PasteMacrosInternal(msg);
            // Indexing is safe because PasteMacrosInternal throws instead of returning an empty
            // list.
            return macroNames[0];
        }

        private Object PasteMacros(ZalbevanMessageRequest msg)
        {
            return this.PasteMacrosInternal(msg);
        }

        private List<String> PasteMacrosInternal(ZalbevanMessageRequest msg)
        {
            var copiedMacroImages = this.GetCopiedMacros();
            if (copiedMacroImages == null || copiedMacroImages.Count == 0)
            {
                throw new ZalbevanException("Failed to find any copied macros!", ZalbevanErrorCodes.Generic);
            }

            var profile = this.GetApplicationProfile(msg);
            var groupName = msg.GetGroupName();
            var macroNames = new List<String>();
            // Defaults to copy; copied macros stay in copiedMacros, so a copy can be pasted
            // repeatedly.
            var move = msg.GetParameterBoolean(Names.Move, false);

            if (move)
            {
                var isSame = profile.IsSameAs(this.copiedProfileInfo);

                for (var i = 0; i < copiedMacroImages.Count; i++)
                {
                    var imageMacro = copiedMacroImages[i];

                    if (isSame)
                    {
                        var combinedGroupName = ApplicationProfileActionGroup.Combine(groupName, imageMacro.Macro.GroupName);

                        // Within the same profile macros are relocated by name; any that cannot be
                        // moved are skipped and simply not reported.
                        if (!profile.MoveMacroAction(imageMacro.Macro.Name, combinedGroupName))
                        {
                            // Do nothing
                            continue;
                        }

                        macroNames.Add(imageMacro.Macro.Name);
                    }
                    else
                    {
                        var macroName = this.PasteMacro(profile, groupName, imageMacro);
                        if (macroName != null && this.copiedProfileInfo != null)
                        {
                            // The source profile is looked up again by stored info; if it is gone,
                            // the pasted macro is still reported but nothing is deleted.
                            if (this.EvteFen.ProfileManager.TryGetApplicationProfile(this.copiedProfileInfo.DeviceType, this.copiedProfileInfo.ApplicationName, this.copiedProfileInfo.Name, out var copiedProfile))
                            {
                                copiedProfile.DeleteMacroAction(imageMacro.Macro.Name);
                            }

                            macroNames.Add(macroName);
                        }
                    }
                }

                // After a move into another profile the source info is cleared, since the
                // originals have been deleted from it.
                if (!isSame)
                {
                    this.copiedProfileInfo = null;
                }
            }
            else
            {
                foreach (var copiedMacroImage in copiedMacroImages)
                {
                    var macroName = this.PasteMacro(profile, groupName, copiedMacroImage);
                    if (macroName != null)
                    {
                        macroNames.Add(macroName);
                    }
                }
            }

            if (!macroNames.IsNullOrEmpty())
            {
                return macroNames;
            }

            // Reached when every move or paste failed, so callers always get at least one name on
            // success.
            throw new ZalbevanException("Didn't paste any macros, please try again.");
        }

        /// <summary>
        /// Recreates a copied macro under groupName plus its stored relative group, then restores
        /// its images. Returns the new macro name, or null when insertion failed.
        /// </summary>
        private String PasteMacro(ApplicationProfile profile, String groupName, CopiedMacro imageMacro)
        {
            var combinedGroupName = ApplicationProfileActionGroup.Combine(groupName, imageMacro.Macro.GroupName);
            var macroName = profile.InsertMacroAction(imageMacro.Macro, combinedGroupName);

            if (macroName != null)
            {
                if (profile.TryGetMacroAction(macroName, out var macro))
                {
                    var actionName = macro.GetActionName();

                    if (imageMacro.Image != null)
                    {
                        // A null state name sets the macro's default image.
                        profile.SetActionImage(actionName, null, imageMacro.Image);
                    }

                    // MultiCommand
                    if (macro is ApplicationProfileMacroMultiCommand multiCommand)
                    {
                        for (var i = 0; i < multiCommand.States.Count; i++)
                        {
                            // The length check skips states beyond the images captured at copy
                            // time, for example when the pasted macro has 4 states but only 3
                            // images were stored.
                            if (imageMacro.StateImages.Length > i && imageMacro.StateImages[i] != null)
                            {
                                var stateName = multiCommand.States[i].Name;
                                profile.SetActionImage(actionName, stateName, imageMacro.StateImages[i]);
                            }
                        }
                    }
                }
            }

            return macroName;
        }

        // Profile data
        private Object GetProfileData(ZalbevanMessageRequest msg)
        {
            var profile = this.GetApplicationProfile(msg);
            var supportedApplication = this.GetApplication(msg);
            var includeCrosslayoutActions = msg.GetParameterBoolean(Names.IncludeCrosslayoutActions, false);
            // All changes below are made on a deep copy, so filtering modes and attaching images
            // never alters the live profile.
            var copiedProfile = profile.CreateDeepCopy();

            // Runs before the layout-mode loop so removed modes are not processed there.
            this.RemoveNonCustmizableLayoutModes(copiedProfile);

            copiedProfile.WheelImages = this.GetWheelImages(copiedProfile);

            this.IncludeDynamicPages(copiedProfile);

            foreach (var layoutMode in copiedProfile.Layout.LayoutModes)
            {
                this.IncludeLayoutModeActions(supportedApplication, copiedProfile, layoutMode);
            }

            // Colors are taken from the live profile and deep copied, so the returned data shares
            // no color objects with it.
            copiedProfile.ActionColors = profile.GetActionColors().CreateDeepCopy();

            // Include profile images
            if (includeCrosslayoutActions)
            {
                this.IncludeProfileImages(supportedApplication, copiedProfile);
                this.IncludeImagesForMissingActions(supportedApplication, copiedProfile);
            }

            return copiedProfile;
        }

        private Object GetProfileData2(ZalbevanMessageRequest msg)
        {
            var profile = this.GetApplicationProfile(msg);
            var supportedApplication = this.GetApplication(msg);

            // Besides building the page model, this records the current profile and the last seen
            // device type as side effects.
            this.currentProfileInfo = new ApplicationProfileInfo(profile, supportedApplication);

            ZalbevanSettings.Instance.SetLastSeenDevice(profile.DeviceType);

            return new PageModelFactory(this.EvteFen, supportedApplication, profile);
        }

        // Profile assets
        private Object GetInitialProfileData(ZalbevanMessageRequest msg)
        {
            var profile = this.GetApplicationProfile(msg);
            var imageSize = msg.GetImageSize();
            var addBorder = msg.GetAddBorder(imageSize);

            // A state for the profile is taken from the state manager and used for both control
            // kinds below.
            var state = this.EvteFen.StateManager.GetAnyProfileState(profile);

            var assets = new InitialDataContext(this.EvteFen, profile, imageSize);

            var groupActionImageFlags = this.GetProfileActionImageFlags(profile.DeviceType, addBorder);

            // Button actions are collected into the first press page and encoder actions into the
            // first rotate page, using the same image size and image flags.
            this.CollectControlActions<ButtonControl>(assets.FirstPressPage, profile, assets, state, imageSize, groupActionImageFlags);
            this.CollectControlActions<EncoderControl>(assets.FirstRotatePage, profile, assets, state, imageSize, groupActionImageFlags);

            return assets;
        }
    }
}
