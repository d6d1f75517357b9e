/*
 * Copies and pastes profile actions and macros between application profiles, and serves read-only
 * requests for profile data and previews. PasteProfileActions reads entries one at a time from a
 * ProfileReader and sends each one down a macro, ProfileAction1 or ProfileAction2 path. Each entry
 * is either inserted as a copy or moved. A move inside one profile uses the profile's Move APIs,
 * while a move across profiles pastes the entry and then deletes it from the source. Macro copy
 * and paste share state on the handler: CopyMacro and CopyMacroGroup fill copiedMacros and
 * copiedProfileInfo, and PasteMacrosInternal reads them later, so a copy request must come before
 * a paste request. Pasted items also get their colors, images, metadata and any needed plugin
 * through PasteProfileActionFiles and PasteProfileActionPlugin.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EvteFen {
    public partial class ZalbevanConfigMessageHandler : EvteFenMessageHandler {
        /// <summary>
        /// Returns a PasteResult that names the super groups it changed. It throws when no entry
        /// was pasted or when only some were. The three context structs are passed by ref to
        /// ResolveActionGroup, so that helper sees the target group name, the open reader and the
        /// computed base group text.
        /// </summary>
        private object PasteProfileActions(ZalbevanMessageRequest request) {
            GroupNameHolder groupNameHolder = default;
            GroupLookupContext lookupContext = default;
            ActionGroupContext actionGroupContext = default;
            ApplicationProfile profile = GetApplicationProfile(request);
            string superGroupName = request.GetSuperGroupName();
            groupNameHolder.Name5 = request.GetGroupName();
            // Both flags start from NumericConstants. An operation parameter in the request
            // overrides them, and when that parameter is absent the operation stored in the reader
            // decides further down.
            bool isMove = NumericConstants.GetValue(0) != 0;
            bool hasOperation = NumericConstants.GetValue(0) != 0;
            string operationName = default;
            // The override applies only when the parameter is present and also parses as a
            // clipboard operation. Otherwise hasOperation keeps its starting value.
            if (((ZalbevanMessageBase)request).TryGetParameterString(StringResources.GetString(45179), ref operationName)
                && ProfileClipboardFile.TryParseOperationName(operationName, out var operation)) {
                // The parsed operation is compared with the same NumericConstants value later used
                // for the reader's stored operation, so both sources decide a move the same way.
                isMove = NumericConstants.GetValue(9) == (int)operation;
                hasOperation = NumericConstants.GetValue(1) != 0;
            }

            // The reader is stored in the shared lookup context rather than a local, so
            // ResolveActionGroup can use it. The finally block disposes it even when Open fails.
            lookupContext.Value = new ProfileReader();
            try {
                if (!lookupContext.Value.Open()) {
                    throw new ZalbevanException(StringResources.GetString(46659), (ZalbevanErrorCodes)NumericConstants.GetValue(9), null);
                }
                // With no usable request parameter, the operation recorded when the clipboard was
                // written decides whether this paste is a move.
                if (!hasOperation) {
                    isMove = NumericConstants.GetValue(9) == (int)lookupContext.Value.Operation;
                }
                ApplicationProfile sourceProfile = null;
                // A move across profiles needs the source profile to delete the originals. If that
                // profile cannot be found, an error is logged and the paste falls back to a plain
                // copy, so no delete is attempted through a missing sourceProfile.
                if (isMove && !this.EvteFen.ProfileManager.TryGetApplicationProfile(lookupContext.Value.ProfileInfo.DeviceType, lookupContext.Value.ProfileInfo.ApplicationName, lookupContext.Value.ProfileInfo.Name, out sourceProfile)) {
                    Tracer.Error(StringResources.GetString(46600));
                    isMove = false;
                }
                // Inside one profile, entries are relocated with the Move APIs instead of being
                // pasted and then deleted.
                bool isSameProfile = profile.IsSameAs(lookupContext.Value.ProfileInfo);
                string sourceSuperGroupName = "";
                // Only the last segment of the copied group path is kept. For example, a reader
                // group "Outer" + separator + "Inner" pasted into group "Dest" gives
                // Combine("Dest", "Inner").
                string[] groupNameParts = lookupContext.Value.GroupName.Split(CommonStrings.SubgroupSeparator, (StringSplitOptions)NumericConstants.GetValue(0));
                // When the clipboard has no group name, the target group is used unchanged.
                actionGroupContext.Text = string.IsNullOrEmpty(lookupContext.Value.GroupName) ? groupNameHolder.Name5 : ApplicationProfileActionGroup.Combine(groupNameHolder.Name5, groupNameParts[groupNameParts.Length - NumericConstants.GetValue(1)]);
                // totalCount counts entries that carry a macro or either action kind; pastedCount
                // counts the ones that succeeded. An entry with none of the three adds to neither
                // count.
                int totalCount = NumericConstants.GetValue(0);
                int pastedCount = NumericConstants.GetValue(0);
                while (lookupContext.Value.TryReadProfileAction(out ActionStateData actionState)) {
                    if (actionState.ProfileMacro != null || actionState.ProfileAction1 != null || actionState.ProfileAction2 != null) {
                        totalCount += NumericConstants.GetValue(1);
                    }
                    // Overwritten on every read, so after the loop it holds the super group of the
                    // last entry read. It is used only when building the result.
                    sourceSuperGroupName = actionState.GetSuperGroupName();
                    if (actionState.ProfileMacro != null) {
                        // The copied item is given the target super group before its group is
                        // resolved and it is inserted or moved.
                        actionState.ProfileMacro.SuperGroupName = superGroupName;
                        // The group returned here is where the macro is placed, whether it is
                        // moved or pasted.
                        string macroGroupName = ResolveActionGroup(actionState.ProfileMacro.GroupName, ref groupNameHolder, ref lookupContext, ref actionGroupContext);
                        if (isMove) {
                            if (isSameProfile) {
                                if (profile.MoveMacroAction(actionState.ProfileMacro.Name, macroGroupName, superGroupName)) {
                                    pastedCount += NumericConstants.GetValue(1);
                                }
                            } else {
                                // The source name is captured first and the original is deleted
                                // only after PasteProfileMacro reports success, so a failed paste
                                // leaves the source macro in place.
                                string macroName = actionState.ProfileMacro.Name;
                                if (PasteProfileMacro(profile, macroGroupName, superGroupName, actionState)) {
                                    sourceProfile.DeleteMacroAction(macroName);
                                    pastedCount += NumericConstants.GetValue(1);
                                }
                            }
                        } else if (PasteProfileMacro(profile, macroGroupName, superGroupName, actionState)) {
                            pastedCount += NumericConstants.GetValue(1);
                        }
                    } else if (actionState.ProfileAction1 != null) {
                        actionState.ProfileAction1.SuperGroupName = superGroupName;
                        string actionGroupName = ResolveActionGroup(actionState.ProfileAction1.GroupName, ref groupNameHolder, ref lookupContext, ref actionGroupContext);
                        if (isMove) {
                            if (isSameProfile) {
                                // IsCommand chooses between the command API and the adjustment
                                // API. The same test picks the matching delete call on the source
                                // profile below.
                                if (actionState.ProfileAction1.IsCommand) {
                                    if (profile.MoveProfileCommand(actionState.ProfileAction1.Name, actionGroupName, superGroupName)) {
                                        pastedCount += NumericConstants.GetValue(1);
                                    }
                                } else if (profile.MoveProfileAdjustment(actionState.ProfileAction1.Name, actionGroupName, superGroupName)) {
                                    pastedCount += NumericConstants.GetValue(1);
                                }
                            } else if (PasteProfileAction1(profile, actionGroupName, superGroupName, actionState)) {
                                if (actionState.ProfileAction1.IsCommand) {
                                    sourceProfile.DeleteProfileCommand(actionState.ProfileAction1.Name);
                                } else {
                                    sourceProfile.DeleteProfileAdjustment(actionState.ProfileAction1.Name);
                                }
                                pastedCount += NumericConstants.GetValue(1);
                            }
                        } else if (PasteProfileAction1(profile, actionGroupName, superGroupName, actionState)) {
                            pastedCount += NumericConstants.GetValue(1);
                        }
                    } else if (actionState.ProfileAction2 != null) {
                        actionState.ProfileAction2.SuperGroupName = superGroupName;
                        string actionGroupName = ResolveActionGroup(actionState.ProfileAction2.GroupName, ref groupNameHolder, ref lookupContext, ref actionGroupContext);
                        if (isMove) {
                            if (isSameProfile) {
                                // MoveProfileAction returns a sequence, and any element in it
                                // counts as a successful move.
                                if (profile.MoveProfileAction(actionState.ProfileAction2.Name, actionGroupName, superGroupName).Any()) {
                                    pastedCount += NumericConstants.GetValue(1);
                                }
                            } else if (PasteProfileAction2(profile, actionGroupName, superGroupName, actionState)) {
                                // The same paste-then-delete order as for macros, so a failed
                                // paste never removes the source action.
                                sourceProfile.DeleteProfileAction(actionState.ProfileAction2.Name);
                                pastedCount += NumericConstants.GetValue(1);
                            }
                        } else if (PasteProfileAction2(profile, actionGroupName, superGroupName, actionState)) {
                            pastedCount += NumericConstants.GetValue(1);
                        }
                    }
                }
                // Logs the pasted count against the total before either failure check runs.
                Tracer.Trace($"{pastedCount}{StringResources.GetString(46570)}{totalCount}");
                // Nothing is rolled back on either exception: items already pasted, and sources
                // already deleted during a move, stay as they are.
                if (pastedCount == 0) {
                    throw new ZalbevanException(StringResources.GetString(46544), (ZalbevanErrorCodes)NumericConstants.GetValue(103), null);
                }
                // A partial paste throws with the same error code as a paste that did nothing, but
                // with a different message.
                if (totalCount != pastedCount) {
                    throw new ZalbevanException(StringResources.GetString(46233), (ZalbevanErrorCodes)NumericConstants.GetValue(103), null);
                }
                PasteResult result = new PasteResult();
                result.ModifiedSuperGroupNames.Add(superGroupName);
                // The source super group is reported only for same-profile operations and only
                // when its name differs, compared without case. For example, moving from "S1" to
                // "S2" in one profile reports both names, while moving within "S1" reports "S1"
                // once.
                if (isSameProfile && !superGroupName.EqualsNoCase(sourceSuperGroupName)) {
                    result.ModifiedSuperGroupNames.Add(sourceSuperGroupName);
                }
                return result;
            } finally {
                if (lookupContext.Value != null) {
                    ((IDisposable)lookupContext.Value).Dispose();
                }
            }
        }
        /// <summary>
        /// Inserts the macro and then looks it up under the returned name, which may differ from
        /// the copied name. It then copies the stored colors, images and metadata and checks
        /// plugins for every action list of the macro's variant. It returns false only when the
        /// inserted macro cannot be found. The capture struct bundles this handler and the target
        /// profile for PastePluginActions.
        /// </summary>
        private bool PasteProfileMacro(ApplicationProfile profile, string groupName, string superGroupName, ActionStateData actionState) {
            HandlerProfileCapture capture = default;
            capture.Handler = this;
            capture.Profile = profile;
            string macroName = capture.Profile.InsertMacroAction(actionState.ProfileMacro, groupName, superGroupName);
            if (!capture.Profile.TryGetMacroAction(macroName, out ApplicationProfileMacro macro)) {
                return NumericConstants.GetValue(0) != 0;
            }
            string actionName = macro.GetActionName();
            PasteProfileActionFiles(capture.Profile, actionName, actionState);
            // The type tests run on the copied macro in actionState, not on the inserted one. A
            // multi-command checks the actions of every state, and an adjustment checks all four
            // of its action lists.
            if (actionState.ProfileMacro is ApplicationProfileMacroCommand command) {
                PastePluginActions(command.Actions, ref capture);
            } else if (actionState.ProfileMacro is ApplicationProfileMacroMultiCommand multiCommand) {
                foreach (ApplicationProfileMacroMultiCommandState state in multiCommand.States) {
                    PastePluginActions(state.Actions, ref capture);
                }
            } else if (actionState.ProfileMacro is ApplicationProfileMacroAdjustment adjustment) {
                PastePluginActions(adjustment.ActionsBefore, ref capture);
                PastePluginActions(adjustment.ActionsLeft, ref capture);
                PastePluginActions(adjustment.ActionsRight, ref capture);
                PastePluginActions(adjustment.ActionsReset, ref capture);
            }
            return NumericConstants.GetValue(1) != 0;
        }
        /// <summary>
        /// The target group and super group are written into the copied action before it is added.
        /// A display name equal to EmptyGroupDisplayName marks a bare group, so only the group is
        /// created. A null name from either call means failure, and the plugin check then uses the
        /// newly created action name.
        /// </summary>
        private bool PasteProfileAction1(ApplicationProfile profile, string groupName, string superGroupName, ActionStateData actionState) {
            actionState.ProfileAction1.GroupName = groupName;
            actionState.ProfileAction1.SuperGroupName = superGroupName;
            string actionName = actionState.ProfileAction1.DisplayName.EqualsNoCase(CommonStrings.EmptyGroupDisplayName) ? profile.CreateProfileGroup(groupName, superGroupName) : profile.AddProfileAction(actionState.ProfileAction1, NumericConstants.GetValue(0) != 0);
            if (actionName == null) {
                return NumericConstants.GetValue(0) != 0;
            }
            PasteProfileActionFiles(profile, actionName, actionState);
            PasteProfileActionPlugin(profile, new ActionString(actionName));
            return NumericConstants.GetValue(1) != 0;
        }
        /// <summary>
        /// Works like PasteProfileAction1 but has no bare-group case. The plugin check uses the
        /// copied action's TemplateActionName instead of the new action name.
        /// </summary>
        private bool PasteProfileAction2(ApplicationProfile profile, string groupName, string superGroupName, ActionStateData actionState) {
            actionState.ProfileAction2.GroupName = groupName;
            actionState.ProfileAction2.SuperGroupName = superGroupName;
            string actionName = profile.AddProfileAction(actionState.ProfileAction2);
            if (actionName == null) {
                return NumericConstants.GetValue(0) != 0;
            }
            PasteProfileActionFiles(profile, actionName, actionState);
            PasteProfileActionPlugin(profile, new ActionString(actionState.ProfileAction2.TemplateActionName));
            return NumericConstants.GetValue(1) != 0;
        }
        /// <summary>
        /// Writes every stored color, image and metadata value onto the new action name. Any of the
        /// three collections may be null, in which case it is skipped. Metadata keys come from
        /// GetActionNameWithStateName, so state-specific values stay attached to their state.
        /// </summary>
        private void PasteProfileActionFiles(ApplicationProfile profile, string actionName, ActionStateData actionState) {
            if (actionState.ActionColors != null) {
                foreach (ActionStateData.ActionColorEntry colorEntry in actionState.ActionColors) {
                    profile.SetActionColor(actionName, colorEntry.StateName, colorEntry.ColorValue);
                }
            }
            if (actionState.ActionImages != null) {
                foreach (ActionStateData.ActionImageEntry imageEntry in actionState.ActionImages) {
                    BitmapImage image;
                    // An image whose Base64 text cannot be decoded is skipped silently. The paste
                    // still counts as a success.
                    if (BitmapImage.TryCreateFromBase64String(imageEntry.ImageValue, out image)) {
                        profile.SetActionImage(actionName, imageEntry.StateName, image);
                    }
                }
            }
            if (actionState.ActionMetadata != null) {
                foreach (ActionStateData.ActionMetadataEntry metadataEntry in actionState.ActionMetadata) {
                    string stateActionName = metadataEntry.GetActionNameWithStateName(actionName);
                    profile.SetActionMetadata(stateActionName, metadataEntry.MetadataName, metadataEntry.MetadataValue);
                }
            }
        }
        /// <summary>
        /// Makes sure the action's plugin is available in the target profile. Generic plugins and
        /// plugins the profile already has need nothing. A registered plugin that can be an
        /// additional plugin is added as an additional native plugin. Any other plugin only
        /// produces a warning, and the paste is still reported as successful.
        /// </summary>
        private void PasteProfileActionPlugin(ApplicationProfile profile, ActionString actionString) {
            if (ServiceStrings.IsGenericPlugin(actionString)) {
                return;
            }
            string pluginName = actionString.PluginName;
            if (profile.HasPlugin(pluginName)) {
                return;
            }
            Plugin plugin;
            if (this.EvteFen.PluginManager.TryGetPlugin(pluginName, out plugin) && plugin.CanBeUsedAsAdditionalPlugin) {
                profile.AddAdditionalNativePlugin(pluginName);
                return;
            }
            Tracer.Warning(StringResources.GetString(44880) + pluginName + StringResources.GetString(44809));
        }
        /// <summary>
        /// Returns false when the macro does not exist, leaving the earlier clipboard unchanged.
        /// Otherwise the clipboard is replaced with one entry. Passing the macro's own group name
        /// length strips its whole group, so the copy lands directly in whatever group it is pasted
        /// into.
        /// </summary>
        private object CopyMacro(ZalbevanMessageRequest request) {
            ApplicationProfile profile = GetApplicationProfile(request);
            string macroName = request.GetMacroName();
            ApplicationProfileMacro macro = profile.GetMacroAction(macroName);
            if (macro == null) {
                return NumericConstants.GetValue(0) != 0;
            }
            copiedProfileInfo = new ApplicationProfileInfo(profile, (SupportedApplication)null);
            copiedMacros.Clear();
            CopyMacro(profile, macro, macro.GroupName.Length);
            return NumericConstants.GetValue(1) != 0;
        }
        private object CopyMacroGroup(ZalbevanMessageRequest request) {
            ApplicationProfile profile = GetApplicationProfile(request);
            string groupName = request.GetGroupName();
            List<ApplicationProfileMacro> macros = profile.GetMacrosFromGroup(groupName);
            if (macros.Count == 0) {
                // An empty group throws before any shared state is touched, so a failed copy keeps
                // the previous clipboard.
                throw new ZalbevanException(StringResources.GetString(44821) + groupName + StringResources.GetString(44749), (ZalbevanErrorCodes)NumericConstants.GetValue(9), null);
            }
            copiedProfileInfo = new ApplicationProfileInfo(profile, (SupportedApplication)null);
            copiedMacros.Clear();
            // Each macro keeps only the part of its group name after this prefix, so subgroups are
            // kept relative to the copied group. This relies on every returned macro's group name
            // being at least this long.
            int groupNameLength = groupName.Length;
            foreach (ApplicationProfileMacro macro in macros) {
                if (macro != null) {
                    CopyMacro(profile, macro, groupNameLength);
                }
            }
            return NumericConstants.GetValue(1) != 0;
        }
        /// <summary>
        /// Stores a deep copy, so later edits to the source macro do not change the clipboard.
        /// SupportedModes is cleared and the group prefix removed. Images are captured now because
        /// the paste may target another profile. The default image uses a null state, and per-state
        /// images are stored by state position.
        /// </summary>
        private void CopyMacro(ApplicationProfile profile, ApplicationProfileMacro macro, int groupNameLength) {
            string actionName = macro.GetActionName();
            ActionMacroEntry entry = new ActionMacroEntry();
            entry.Macro = macro.CreateDeepCopy(NumericConstants.GetValue(1) != 0);
            entry.Macro.SupportedModes = null;
            entry.Macro.GroupName = entry.Macro.GroupName.Substring(groupNameLength);
            entry.Image = profile.GetActionImage(actionName, null);
            if (macro is ApplicationProfileMacroMultiCommand multiCommand) {
                int stateCount = multiCommand.States.Count;
                entry.StateImages = new BitmapImage[stateCount];
                for (int index = NumericConstants.GetValue(0); index < stateCount; index += NumericConstants.GetValue(1)) {
                    entry.StateImages[index] = profile.GetActionImage(actionName, multiCommand.States[index].Name);
                }
            }
            copiedMacros.Add(entry);
        }
        private object GetCopiedMacro(ZalbevanMessageRequest request) {
            // Returns the first copied macro, or null when the clipboard is empty.
            return GetCopiedMacros()?[NumericConstants.GetValue(0)]?.Macro;
        }
        private object GetCopiedMacros(ZalbevanMessageRequest request) {
            List<ActionMacroEntry> entries = GetCopiedMacros();
            if (entries == null) {
                return null;
            }
            // Select is lazy, so the returned sequence reads the live list and shows any later
            // copy that replaces its contents.
            return entries.Select(entry => entry.Macro);
        }
        private List<ActionMacroEntry> GetCopiedMacros() {
            // An empty list is returned as null, so callers only need to check one condition.
            if (!copiedMacros.IsNullOrEmpty()) {
                return copiedMacros;
            }
            return null;
        }
        private object PasteMacro(ZalbevanMessageRequest request) {
            // Returns only the first pasted name. PasteMacrosInternal throws rather than returning
            // an empty list.
            return PasteMacrosInternal(request)[NumericConstants.GetValue(0)];
        }
        private object PasteMacros(ZalbevanMessageRequest request) {
            return PasteMacrosInternal(request);
        }
        private List<string> PasteMacrosInternal(ZalbevanMessageRequest request) {
            List<ActionMacroEntry> entries = GetCopiedMacros();
            if (entries == null || entries.Count == 0) {
                throw new ZalbevanException(StringResources.GetString(44712), (ZalbevanErrorCodes)NumericConstants.GetValue(9), null);
            }
            ApplicationProfile profile = GetApplicationProfile(request);
            string groupName = request.GetGroupName();
            // Move mode comes from a boolean request parameter, with a NumericConstants value as
            // its default.
            bool isMove = ((ZalbevanMessageBase)request).GetParameterBoolean(StringResources.GetString(44648), NumericConstants.GetValue(0) != 0);
            List<string> macroNames = new List<string>();
            if (isMove) {
                // When the clipboard came from this same profile, macros are moved in place and no
                // images are reapplied.
                bool isSameProfile = profile.IsSameAs(copiedProfileInfo);
                for (int index = NumericConstants.GetValue(0); index < entries.Count; index += NumericConstants.GetValue(1)) {
                    ActionMacroEntry entry = entries[index];
                    if (isSameProfile) {
                        // The stored relative group is combined with the requested group, and the
                        // move passes a null super group.
                        string targetGroupName = ApplicationProfileActionGroup.Combine(groupName, entry.Macro.GroupName);
                        if (profile.MoveMacroAction(entry.Macro.Name, targetGroupName, (string)null)) {
                            macroNames.Add(entry.Macro.Name);
                        }
                        continue;
                    }
                    string macroName = PasteMacro(profile, groupName, entry);
                    if (macroName != null) {
                        // For a move across profiles, the original is deleted from the recorded
                        // source by its copied name. If the source profile no longer exists, the
                        // pasted macro still counts.
                        if (copiedProfileInfo != null && this.EvteFen.ProfileManager.TryGetApplicationProfile(copiedProfileInfo.DeviceType, copiedProfileInfo.ApplicationName, copiedProfileInfo.Name, out ApplicationProfile sourceProfile)) {
                            sourceProfile.DeleteMacroAction(entry.Macro.Name);
                        }
                        macroNames.Add(macroName);
                    }
                }
                // After a move across profiles, the source info is cleared so later pastes find no
                // source profile to delete from. copiedMacros is kept.
                if (!isSameProfile) {
                    copiedProfileInfo = null;
                }
            } else {
                foreach (ActionMacroEntry entry in entries) {
                    string macroName = PasteMacro(profile, groupName, entry);
                    if (macroName != null) {
                        macroNames.Add(macroName);
                    }
                }
            }
            if (!macroNames.IsNullOrEmpty()) {
                return macroNames;
            }
            // Thrown when no macro was pasted or moved, with error code -1 instead of the codes
            // used elsewhere.
            throw new ZalbevanException(StringResources.GetString(44670), (ZalbevanErrorCodes)(-1), null);
        }
        /// <summary>
        /// Returns the inserted name, which may be null. If the inserted macro cannot be found
        /// again, the name is returned without restoring images.
        /// </summary>
        private string PasteMacro(ApplicationProfile profile, string groupName, ActionMacroEntry entry) {
            string targetGroupName = ApplicationProfileActionGroup.Combine(groupName, entry.Macro.GroupName);
            string macroName = profile.InsertMacroAction(entry.Macro, targetGroupName, null);
            if (macroName == null || !profile.TryGetMacroAction(macroName, out ApplicationProfileMacro macro)) {
                return macroName;
            }
            string actionName = macro.GetActionName();
            if (entry.Image is not null) {
                profile.SetActionImage(actionName, (string)null, entry.Image);
            }
            if (macro is ApplicationProfileMacroMultiCommand multiCommand) {
                for (int index = NumericConstants.GetValue(0); index < multiCommand.States.Count; index += NumericConstants.GetValue(1)) {
                    // A state image is restored only when the stored array reaches that index and
                    // holds an image there, so states beyond the stored count keep their defaults.
                    if (entry.StateImages.Length > index && entry.StateImages[index] is not null) {
                        string stateName = multiCommand.States[index].Name;
                        profile.SetActionImage(actionName, stateName, entry.StateImages[index]);
                    }
                }
            }
            return macroName;
        }
        /// <summary>
        /// Works on a deep copy, so trimming layout modes and adding pages, actions and images
        /// never changes the live profile. Colors are deep-copied from the live profile, and images
        /// are added only when the request asks for them.
        /// </summary>
        private object GetProfileData(ZalbevanMessageRequest request) {
            SupportedApplication application = GetApplication(request);
            ApplicationProfile profile = GetApplicationProfile(request);
            bool includeImages = ((ZalbevanMessageBase)request).GetParameterBoolean(StringResources.GetString(44518), NumericConstants.GetValue(0) != 0);
            ApplicationProfile profileCopy = profile.CreateDeepCopy(NumericConstants.GetValue(1) != 0);
            RemoveNonCustmizableLayoutModes(profileCopy);
            profileCopy.WheelImages = GetWheelImages(profileCopy);
            IncludeDynamicPages(profileCopy);
            foreach (ProfileLayoutMode layoutMode in profileCopy.Layout.LayoutModes) {
                IncludeLayoutModeActions(application, profileCopy, layoutMode);
            }
            profileCopy.ActionColors = profile.GetActionColors().CreateDeepCopy(NumericConstants.GetValue(1) != 0);
            if (includeImages) {
                IncludeProfileImages(application, profileCopy);
                IncludeImagesForMissingActions(application, profileCopy);
            }
            return profileCopy;
        }
        /// <summary>
        /// Besides building the page model factory, this records the current profile info and saves
        /// the profile's device as the last seen device.
        /// </summary>
        private object GetProfileData2(ZalbevanMessageRequest request) {
            SupportedApplication application = GetApplication(request);
            ApplicationProfile profile = GetApplicationProfile(request);
            currentProfileInfo = new ApplicationProfileInfo(profile, application);
            ZalbevanSettings.Instance.SetLastSeenDevice(profile.DeviceType);
            return new PageModelFactory(this.EvteFen, application, profile);
        }
        /// <summary>
        /// Looks up the default preview by device type, application name and an optional sub path,
        /// and throws when none exists.
        /// </summary>
        private object GetDefaultProfilePreview(ZalbevanMessageRequest request) {
            DeviceType deviceType = request.GetDeviceType();
            string applicationName = request.GetApplicationName();
            string subPath = ((ZalbevanMessageBase)request).GetParameterString(StringResources.GetString(44498), (string)null);
            ApplicationProfilePreview preview;
            if (!this.EvteFen.ProfileManager.TryGetApplicationProfilePreview(deviceType, applicationName, subPath, out preview)) {
                throw new ZalbevanException(StringResources.GetString(44326), (ZalbevanErrorCodes)NumericConstants.GetValue(9), null);
            }
            return preview;
        }
        /// <summary>
        /// Builds the preview from the request's loaded profile and throws, with the same error
        /// code as the default preview, when none can be produced.
        /// </summary>
        private object GetProfilePreview(ZalbevanMessageRequest request) {
            ApplicationProfilePreview preview;
            if (!GetApplicationProfile(request).TryGetPreview(this.EvteFen, out preview)) {
                throw new ZalbevanException(StringResources.GetString(44259), (ZalbevanErrorCodes)NumericConstants.GetValue(9), null);
            }
            return preview;
        }
    }
}
