/*
 * Implements the copy, cut and paste requests for profile actions and macros, in two separate
 * mechanisms. Profile actions travel through a transfer area read with JsonProfileReader:
 * PopulateProfileActionCopy prepares each entry before it is written, and PasteProfileActions
 * reads the entries back and routes each by kind (macro, ProfileAction1 or ProfileAction2) to a
 * move, a paste, or a paste followed by deletion from the source profile. Macros are copied into
 * the in-memory copiedMacros list, with copiedMacrosSourceProfileInfo recording their source
 * profile. PasteMacrosInternal later inserts or moves them from that state. CopyMacro or
 * CopyMacroGroup must run before a macro paste, or the paste finds nothing and throws.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;

namespace EvteFen
{
    using EvteFen = global::Zalbevan.EvteFen;
    public partial class ZalbevanWebSocketServer
    {

        /// <summary>
        /// Normalizes an entry before it is copied. Only the first non-null of ProfileMacro,
        /// ProfileAction1 and ProfileAction2 is treated as the entry's action, and that order is
        /// used throughout. The group name is rewritten through ExtractSubgroupName against
        /// copiedGroupName, missing super group names are filled in, and metadata is gathered for
        /// the action and for each of its states.
        /// </summary>
        private void PopulateProfileActionCopy(ProfileActionData ppa, ApplicationProfile ap, String actionName, String copiedGroupName)
        {
            if (ppa.ProfileMacro != null)
            {
                // Do not support copying/pasting of supported modes.
                ppa.ProfileMacro.SupportedModes = null;
            }

            if (ppa.ProfileMacro != null)
            {
                // ExtractSubgroupName receives the stored group name, the profile and the copied
                // group, and its result replaces the group name. The same call is made for
                // whichever action kind is present.
                ppa.ProfileMacro.GroupName = ExtractSubgroupName(ppa.ProfileMacro.GroupName, ap, copiedGroupName);
            }
            else if (ppa.ProfileAction1 != null)
            {
                ppa.ProfileAction1.GroupName = ExtractSubgroupName(ppa.ProfileAction1.GroupName, ap, copiedGroupName);
            }
            else if (ppa.ProfileAction2 != null)
            {
                ppa.ProfileAction2.GroupName = ExtractSubgroupName(ppa.ProfileAction2.GroupName, ap, copiedGroupName);
            }

            if (ppa.ProfileMacro != null)
            {
                // The double negation reads as "null or empty". A macro with no super group name
                // gets the macro default, and a non-empty one is kept.
                if (!String.IsNullOrEmpty(ppa.ProfileMacro.SuperGroupName) == false)
                {
                    ppa.ProfileMacro.SuperGroupName = GenericActions.MacroSuperGroupName;
                }
            }
            else if (ppa.ProfileAction1 != null)
            {
                // Actions whose name starts with "midi_trigger", compared without case, always go
                // to the MIDI super group, even if they already have a super group name.
                if (ppa.ProfileAction1.Name.StartsWithNoCase("midi_trigger"))
                {
                    ppa.ProfileAction1.SuperGroupName = GenericActions.MidiSuperGroupName;
                }
                else if (ppa.ProfileAction1.SuperGroupName == null)
                {
                    // Any other ProfileAction1 gets a super group only when it has none. It is
                    // derived from the parsed action string, and an unparsable name leaves it
                    // null.
                    var actionString = new ActionString(ppa.ProfileAction1.Name);
                    if (actionString.IsValid)
                    {
                        // Generic and default plugins map to the desktop super group. Any other
                        // plugin uses its plugin name lowercased, so plugin "Foo" yields "foo".
                        ppa.ProfileAction1.SuperGroupName = (ServiceStrings.IsGenericPlugin(actionString) || ServiceStrings.IsDefaultPlugin(actionString)) ? GenericActions.DesktopSuperGroupName : actionString.PluginName.ToLower();
                    }
                }
            }

            // Metadata for the base action is copied with an empty state name. The per-state
            // copies below use ActionString.SetStateName(actionName, state.Name) as the action
            // name so that each state's metadata is kept apart.
            CopyActionMetadata(actionName, "", ppa, ap);

            if (ppa.ProfileMacro is ApplicationProfileMacroMultiCommand macro)
            {
                foreach (var state in macro.States)
                {
                    CopyActionMetadata(ActionString.SetStateName(actionName, state.Name), state.Name, ppa, ap);
                }
            }

            if (ppa.ProfileAction2 is ApplicationProfileCommand command)
            {
                // ApplicationProfileCommand.States is checked for null, while the multi-command
                // macro's States above is enumerated without a check.
                if (command.States != null)
                {
                    foreach (var state in command.States)
                    {
                        CopyActionMetadata(ActionString.SetStateName(actionName, state.Name), state.Name, ppa, ap);
                    }
                }
            }
        }

        [WebSocketServerMethod]
        private Object CanPasteProfileActions(WebSocketRequest request)
        {
            request.GetSuperGroupName();
            // The reader is disposed on every return path through the using declaration.
            using var transfer = new JsonProfileReader();
            if (!transfer.Open())
            {
                return false;
            }

            if (transfer.TryReadProfileAction(out var ppa))
            {
                // The transfer area counts as pasteable only if its first readable entry carries
                // at least one of the three action kinds. Later entries are not examined.
                return ppa.ProfileAction1 != null || ppa.ProfileAction2 != null || ppa.ProfileMacro != null;
            }

            return false;
        }

        /// <summary>
        /// Pastes every entry in the transfer area into the requested profile, group and super
        /// group, and returns a PasteResult naming the super groups that changed. The request fails
        /// when nothing pastes or when fewer entries paste than were non-empty.
        /// </summary>
        [WebSocketServerMethod]
        private Object PasteProfileActions(WebSocketRequest request)
        {
            var profile = GetApplicationProfile(request);
            var superGroupName = request.GetSuperGroupName();

            var isCut = false;
            var isOperationGiven = false;
            // An explicit "operation" parameter overrides the operation stored in the transfer
            // area. An unparsable value falls back to the stored operation, as if no parameter had
            // been given.
            if (request.TryGetParameterString("operation", out var operationName))
            {
                if (CopyPasteTempFile.TryParseOperationName(operationName, out ProfileActionCopyPasteOperation operation))
                {
                    isCut            = ProfileActionCopyPasteOperation.COPY_THEN_DELETE == operation;
                    isOperationGiven = true;
                }
            }

            var groupName = request.GetGroupName();

            using var transfer = new JsonProfileReader();
            if (!transfer.Open())
            {
                throw new RequestException("Failed to open transfer area", ZalbevanErrorCodes.NotFound);
            }

            if (!isOperationGiven)
            {
                isCut = ProfileActionCopyPasteOperation.COPY_THEN_DELETE == transfer.Operation;
            }

            // A cut needs the source profile so that pasted items can be deleted from it. If the
            // lookup fails, the request degrades to a plain copy and the source is left intact.
            ApplicationProfile? sourceProfile = null;
            if (isCut && evteFen.ProfileManager.TryGetApplicationProfile(transfer.ProfileInfo.DeviceType, transfer.ProfileInfo.ApplicationName, transfer.ProfileInfo.Name, out sourceProfile) == false)
            {
                Tracer.Error("Could not obtain source ApplicationProfile!");
                isCut = false;
            }

            // When source and target are the same profile, a cut becomes an in-place move rather
            // than a paste and delete.
            var sameProfile = profile.IsSameAs(transfer.ProfileInfo);

            String sourceSuperGroupName = "";
            var copiedGroupNameTokens = transfer.GroupName?.Split(CommonStrings.SubgroupSeparator, StringSplitOptions.None);
            // When a group was copied, its last path segment is appended to the target group. For
            // a copied group made of the tokens "A" and "B", entries land under Combine(groupName,
            // "B"). Without a copied group name, the target group is used as is.
            var pastedGroupName = String.IsNullOrEmpty(transfer.GroupName) ? groupName : ApplicationProfileActionGroup.Combine(groupName, copiedGroupNameTokens![copiedGroupNameTokens.Length-1]);

            // entryCount counts the non-empty entries and pastedCount the ones that landed. Any
            // difference makes the request fail after the loop.
            var entryCount = 0;
            var pastedCount = 0;
            while (transfer.TryReadProfileAction(out var ppa))
            {
                if (ppa.ProfileMacro != null || ppa.ProfileAction1 != null || ppa.ProfileAction2 != null)
                {
                    entryCount++;
                }

                // This is overwritten by every entry read, empty ones included. After the loop it
                // holds the super group of the last entry, which is the one reported as the source
                // super group in the result.
                sourceSuperGroupName = ppa.GetSuperGroupName();
                if (ppa.ProfileMacro != null)
                {
                    ppa.ProfileMacro.SuperGroupName = superGroupName;

                    // CombineActionGroup decides the final group for this entry from its stored
                    // group, the target group, the transfer data and pastedGroupName.
                    var groupNameEffective = CombineActionGroup(ppa.ProfileMacro.GroupName, groupName, transfer, pastedGroupName);
                    if (isCut)
                    {
                        if (sameProfile)
                        {
                            // A move counts as pasted only when MoveMacroAction returns true. A
                            // failed move is counted as not pasted, which later makes the request
                            // fail on the count check.
                            if (profile.MoveMacroAction(ppa.ProfileMacro.Name, groupNameEffective, superGroupName) == true)
                            {
                                pastedCount++;
                            }
                            continue;
                        }
                        else
                        {
                            var macroName = ppa.ProfileMacro.Name;
                            if (PasteProfileMacro(profile, groupNameEffective, superGroupName, ppa))
                            {
                                // The source item is deleted only after the paste succeeded, so a
                                // failed paste never loses it. sourceProfile is non-null here because isCut
                                // is cleared when the lookup fails.
                                sourceProfile!.DeleteMacroAction(macroName);
                                pastedCount++;
                            }
                            continue;
                        }
                    }

                    if (PasteProfileMacro(profile, groupNameEffective, superGroupName, ppa))
                    {
                        pastedCount++;
                    }
                }
                else if (ppa.ProfileAction1 != null)
                {
                    // The target super group is stamped on the entry before the group is computed.
                    // PasteProfileAction1 stamps it again together with the group.
                    ppa.ProfileAction1.SuperGroupName = superGroupName;
                    var groupNameEffective = CombineActionGroup(ppa.ProfileAction1.GroupName, groupName, transfer, pastedGroupName);
                    if (isCut)
                    {
                        if (sameProfile)
                        {
                            // Within one profile, commands and adjustments are moved through
                            // separate profile methods, and IsCommand selects which one applies.
                            if (ppa.ProfileAction1.IsCommand)
                            {
                                if (profile.MoveProfileCommand(ppa.ProfileAction1.Name, groupNameEffective, superGroupName) == true)
                                {
                                    pastedCount++;
                                }
                            }
                            else
                            {
                                if (profile.MoveProfileAdjustment(ppa.ProfileAction1.Name, groupNameEffective, superGroupName) == true)
                                {
                                    pastedCount++;
                                }
                            }
                        }
                        else
                        {
                            // As with macros, the source command or adjustment is deleted only
                            // after the paste into the other profile succeeded.
                            if (PasteProfileAction1(profile, groupNameEffective, superGroupName, ppa))
                            {
                                if (ppa.ProfileAction1.IsCommand)
                                {
                                    sourceProfile!.DeleteProfileCommand(ppa.ProfileAction1.Name);
                                }
                                else
                                {
                                    sourceProfile!.DeleteProfileAdjustment(ppa.ProfileAction1.Name);
                                }

                                pastedCount++;
                            }
                        }
                        // Every cut path skips the plain-copy paste below, so a cut entry is never
                        // pasted twice.
                        continue;
                    }
                    if (PasteProfileAction1(profile, groupNameEffective, superGroupName, ppa))
                    {
                        pastedCount++;
                    }
                }
                else if (ppa.ProfileAction2 != null)
                {
                    ppa.ProfileAction2.SuperGroupName = superGroupName;
                    var groupNameEffective = CombineActionGroup(ppa.ProfileAction2.GroupName, groupName, transfer, pastedGroupName);
                    if (isCut)
                    {
                        if (sameProfile)
                        {
                            // MoveProfileAction returns a collection rather than a flag. The entry
                            // counts as moved when that collection is non-empty.
                            var actions = profile.MoveProfileAction(ppa.ProfileAction2.Name, groupNameEffective, superGroupName);
                            if (actions.Any())
                            {
                                pastedCount++;
                            }
                        }
                        else
                        {
                            // The name is captured before the paste, because PasteProfileAction2
                            // rewrites the entry's group fields first.
                            var actionName = ppa.ProfileAction2.Name;
                            if (PasteProfileAction2(profile, groupNameEffective, superGroupName, ppa))
                            {
                                sourceProfile!.DeleteProfileAction(actionName);
                                pastedCount++;
                            }
                        }
                        continue;
                    }
                    if (PasteProfileAction2(profile, groupNameEffective, superGroupName, ppa))
                    {
                        pastedCount++;
                    }
                }
            }

            Tracer.Trace($"{pastedCount} of {entryCount}");
            // A transfer area that yielded no pasteable entry also ends here, because pastedCount
            // stays zero.
            if (pastedCount == 0)
            {
                throw new RequestException("Paste operation failed", ZalbevanErrorCodes.LDS_OPERATION_FAILED);
            }

            if (entryCount != pastedCount)
            {
                throw new RequestException("Paste operation count mismatch", ZalbevanErrorCodes.LDS_OPERATION_FAILED);
            }

            // The target super group is always reported as modified.
            var pasteResult = new PasteResult();
            pasteResult.ModifiedSuperGroupNames.Add(superGroupName);
            // A move within one profile also changes the super group the items left, so that group
            // is reported as well when it differs without regard to case.
            if (sameProfile == true && sourceSuperGroupName.EqualsNoCase(superGroupName) == false)
            {
                pasteResult.ModifiedSuperGroupNames.Add(sourceSuperGroupName);
            }

            return pasteResult;
        }

        /// <summary>
        /// Inserts the macro into the profile, then copies its label files and ensures the plugins
        /// its actions use are present. It returns false only when the inserted macro cannot be
        /// looked up again. Every recognized or unrecognized macro type otherwise returns true.
        /// </summary>
        private Boolean PasteProfileMacro(ApplicationProfile apo, String groupName, String superGroupName, ProfileActionData ppa)
        {
            var macroActionName = apo.InsertMacroAction(ppa.ProfileMacro!, groupName, superGroupName);
            // The name returned by InsertMacroAction is resolved back to the macro so that
            // GetActionName() provides the key under which colors, images and metadata are stored.
            if (!apo.TryGetMacroAction(macroActionName, out var action))
            {
                return false;
            }

            var actionName = action.GetActionName();

            // Copy label
            PasteProfileActionFiles(apo, actionName, ppa);

            if (ppa.ProfileMacro is ApplicationProfileMacroCommand command)
            {
                // Copy actions
                PasteProfileActionPlugins(apo, command.Actions);
            }
            else if (ppa.ProfileMacro is ApplicationProfileMacroMultiCommand multiCommand)
            {
                // Each state of a multi-command macro carries its own action list, so plugins are
                // ensured state by state.
                foreach (var state in multiCommand.States)
                {
                    // Copy actions
                    PasteProfileActionPlugins(apo, state.Actions);
                }

                return true;
            }
            else if (ppa.ProfileMacro is ApplicationProfileMacroAdjustment adjustment)
            {
                // Copy actions
                PasteProfileActionPlugins(apo, adjustment.ActionsBefore);
                PasteProfileActionPlugins(apo, adjustment.ActionsLeft);
                PasteProfileActionPlugins(apo, adjustment.ActionsRight);
                PasteProfileActionPlugins(apo, adjustment.ActionsReset);

                return true;
            }

            return true;
        }

        /// <summary>
        /// Pastes a ProfileAction1 entry into the target group and super group, then copies its
        /// label files and ensures its plugin is present.
        /// </summary>
        private Boolean PasteProfileAction1(ApplicationProfile apo, String groupName, String superGroupName, ProfileActionData ppa)
        {
            ppa.ProfileAction1!.GroupName = groupName;
            ppa.ProfileAction1.SuperGroupName = superGroupName;

            // An entry whose display name equals the empty-group display name, compared without
            // case, is recreated as an empty group in the target, not added as an action. A null
            // result from either call means the paste failed.
            var targetActionName = ppa.ProfileAction1.DisplayName.EqualsNoCase(CommonStrings.EmptyGroupDisplayName)
                ? apo.CreateProfileGroup(groupName, superGroupName)
                : apo.AddProfileAction(ppa.ProfileAction1, false);

            if (targetActionName != null)
            {
                // Copy label
                PasteProfileActionFiles(apo, targetActionName, ppa);

                // The plugin is taken from the new action's own name here, whereas
                // PasteProfileAction2 takes it from the entry's template action name.
                PasteProfileActionPlugin(apo, new ActionString(targetActionName));
                return true;
            }

            return false;
        }

        /// <summary>
        /// Adds the ProfileAction2 entry and, on success, copies its label files and ensures the
        /// plugin named by its template action.
        /// </summary>
        private Boolean PasteProfileAction2(ApplicationProfile apo, String? groupName, String superGroupName, ProfileActionData ppa)
        {
            ppa.ProfileAction2!.GroupName = groupName;
            ppa.ProfileAction2.SuperGroupName = superGroupName;

            var targetActionName = apo.AddProfileAction(ppa.ProfileAction2);
            if (targetActionName != null)
            {
                // Copy label
                PasteProfileActionFiles(apo, targetActionName, ppa);

                // Copy plugin
                PasteProfileActionPlugin(apo, new ActionString(ppa.ProfileAction2.TemplateActionName));
                return true;
            }

            return false;
        }

        /// <summary>
        /// Applies the copied colors, images and metadata to the action that was just pasted. Each
        /// list may be null and is then skipped.
        /// </summary>
        private void PasteProfileActionFiles(ApplicationProfile apo, String targetActionName, ProfileActionData ppa)
        {
            if (ppa.ActionColors != null)
            {
                foreach (var color in ppa.ActionColors)
                {
                    apo.SetActionColor(targetActionName, color.StateName, color.ColorValue);
                }
            }

            if (ppa.ActionImages != null)
            {
                foreach (var image in ppa.ActionImages)
                {
                    // Images are carried as base64 strings. An image that fails to decode is
                    // skipped without error, and the rest of the paste continues.
                    if (BitmapImage.TryCreateFromBase64String(image.ImageValue, out var result))
                    {
                        apo.SetActionImage(targetActionName, image.StateName, result);
                    }
                }
            }

            if (ppa.ActionMetadata != null)
            {
                foreach (var metadata in ppa.ActionMetadata)
                {
                    // Metadata entries are keyed by the target action name combined with the
                    // entry's own state, so per-state metadata from the copy lands on the matching
                    // state.
                    var actionNameState = metadata.GetActionNameWithStateName(targetActionName);
                    apo.SetActionMetadata(actionNameState, metadata.MetadataName, metadata.MetadataValue);
                }
            }

            return;
        }

        /// <summary>
        /// Makes sure the profile carries the plugin an action needs. Generic plugins and plugins
        /// already on the profile need nothing.
        /// </summary>
        private void PasteProfileActionPlugin(ApplicationProfile apo, ActionString actionString)
        {
            if (ServiceStrings.IsGenericPlugin(actionString))
            {
                return;
            }

            var pluginName = actionString.PluginName;
            if (apo.HasPlugin(pluginName))
            {
                return;
            }

            // Only a plugin that the plugin manager knows and that can serve as an additional
            // plugin is attached. Any other case falls through to the warning, and the pasted
            // action stays in place without its plugin.
            if (evteFen.PluginManager.TryGetPlugin(pluginName, out var plugin))
            {
                if (plugin!.CanBeUsedAsAdditionalPlugin)
                {
                    apo.AddAdditionalNativePlugin(pluginName);
                    return;
                }
            }

            Tracer.Warning($"Could not copy/paste plugin {pluginName}");
        }

        /// <summary>
        /// Copies one macro into the in-memory clipboard, replacing anything copied before, and
        /// returns false if the macro does not exist.
        /// </summary>
        [WebSocketServerMethod]
        private Object CopyMacro(WebSocketRequest request)
        {
            var ap = GetApplicationProfile(request);
            var macroName = request.GetMacroName();
            var macro = ap.GetMacroAction(macroName);
            if (macro == null)
            {
                return false;
            }
            copiedMacrosSourceProfileInfo = new ApplicationProfileInfo(ap, null);

            copiedMacros.Clear();
            // Passing the macro's own group length strips its whole group, so the copy carries an
            // empty group name. A macro in group "Edit" is stored with group "" and pastes
            // directly into the target group.
            CopyMacro(ap, macro, macro.GroupName.Length);

            return true;
        }

        /// <summary>
        /// Copies every macro of a group into the in-memory clipboard and throws NotFound when the
        /// group holds none.
        /// </summary>
        [WebSocketServerMethod]
        private Object CopyMacroGroup(WebSocketRequest request)
        {
            var ap = GetApplicationProfile(request);
            var groupName = request.GetGroupName();
            var macros = ap.GetMacrosFromGroup(groupName);
            if (macros.Count == 0)
            {
                throw new ZalbevanException($"{groupName} not found!", ZalbevanErrorCodes.NotFound);
            }
            copiedMacrosSourceProfileInfo = new ApplicationProfileInfo(ap, null);

            // Each macro keeps only the part of its group after the copied group's prefix, so its
            // subgroup layout is recreated under the paste target.
            var groupLength = groupName.Length;
            copiedMacros.Clear();
            foreach (var macro in macros)
            {
                if (macro != null)
                {
                    CopyMacro(ap, macro, groupLength);
                }
            }

            return true;
        }

        /// <summary>
        /// Stores a deep copy of the macro together with its images. Supported modes are cleared,
        /// and the group name is shortened by groupLength characters, which assumes the macro's
        /// group starts with the copied group.
        /// </summary>
        private void CopyMacro(ApplicationProfile ap, ApplicationProfileMacro macro, Int32 groupLength)
        {
            var macroName = macro.GetActionName();
            var copiedMacro = new CopiedMacro();
            copiedMacro.Macro = macro.CreateDeepCopy<ApplicationProfileMacro>(true);
            copiedMacro.Macro.SupportedModes = null;
            copiedMacro.Macro.GroupName = copiedMacro.Macro.GroupName.Substring(groupLength);

            // The image with no state is stored for every macro. A multi-command macro also stores
            // one image per state, in state order, and PasteMacro matches them back by index.
            copiedMacro.Image = ap.GetActionImage(macroName, null);
            if (macro is ApplicationProfileMacroMultiCommand multi)
            {
                var count = multi.States.Count;
                copiedMacro.StateImages = new BitmapImage[count];
                for (var j = 0; j < count; j++)
                {
                    copiedMacro.StateImages[j] = ap.GetActionImage(macroName, multi.States[j].Name);
                }
            }

            copiedMacros.Add(copiedMacro);
        }

        [WebSocketServerMethod]
        private Object GetCopiedMacro(WebSocketRequest request)
        {
            var macros = GetCopiedMacros();
            // GetCopiedMacros returns null for an empty list, so this returns null when nothing
            // was copied and otherwise the first copied macro.
            if (macros?[0] == null)
            {
                return null;
            }

            return macros[0].Macro;
        }

        [WebSocketServerMethod]
        private Object GetCopiedMacros(WebSocketRequest request)
        {
            var macros = GetCopiedMacros();
            if (macros == null)
            {
                return null;
            }

            return macros.Select(x => x.Macro);
        }

        /// <summary>
        /// Callers can test for null alone, because an empty list is turned into null.
        /// </summary>
        private List<CopiedMacro>? GetCopiedMacros() => copiedMacros.IsNullOrEmpty() ? null : copiedMacros;

        [WebSocketServerMethod]
        private Object PasteMacro(WebSocketRequest request)
        {
            // PasteMacrosInternal either throws or returns a non-empty list, so index 0 always
            // exists here.
            return PasteMacrosInternal(request)[0];
        }

        [WebSocketServerMethod]
        private Object PasteMacros(WebSocketRequest request)
        {
            return PasteMacrosInternal(request);
        }

        /// <summary>
        /// Pastes every copied macro into the requested profile and group and returns the names of
        /// those that landed. It throws when nothing was copied or when none pasted.
        /// </summary>
        private List<String> PasteMacrosInternal(WebSocketRequest request)
        {
            var macros = GetCopiedMacros();
            if (macros == null || macros.Count == 0)
            {
                throw new RequestException("No copied macro(s) found!", ZalbevanErrorCodes.NotFound);
            }

            var ap = GetApplicationProfile(request);

            var groupName = request.GetGroupName();
            // With sameGroup set, the copied macros are moved rather than duplicated.
            var sameGroup = request.GetParameterBoolean("sameGroup");

            var paths = new List<String>();
            if (sameGroup)
            {
                // Within the source profile, each macro is moved into the target group. For
                // another profile, each macro is inserted there and then deleted from the source.
                var sameProfile = ap.IsSameAs(copiedMacrosSourceProfileInfo!);
                for (var i = 0; i < macros.Count; i++)
                {
                    var macro = macros[i];
                    if (sameProfile == true)
                    {
                        var macroGroupName = ApplicationProfileActionGroup.Combine(groupName, macro.Macro.GroupName);
                        if (ap.MoveMacroAction(macro.Macro.Name, macroGroupName, null))
                        {
                            paths.Add(macro.Macro.Name);
                        }
                        continue;
                    }

                    var macroName = PasteMacro(ap, groupName, macro);
                    if (macroName != null)
                    {
                        // The source is deleted only after the insert succeeded. If the source
                        // profile can no longer be found, the macro stays there and the paste
                        // still counts.
                        if (copiedMacrosSourceProfileInfo != null && evteFen.ProfileManager.TryGetApplicationProfile(copiedMacrosSourceProfileInfo.DeviceType, copiedMacrosSourceProfileInfo.ApplicationName, copiedMacrosSourceProfileInfo.Name, out var apSource))
                        {
                            apSource.DeleteMacroAction(macro.Macro.Name);
                        }

                        paths.Add(macroName);
                    }
                }

                // After a move into another profile, the source info is cleared, so a second move
                // paste compares against null instead of reusing a profile whose macros are
                // already gone.
                if (sameProfile == false)
                {
                    copiedMacrosSourceProfileInfo = null;
                }
            }
            else
            {
                // A plain paste inserts copies and leaves the clipboard and its source untouched,
                // so the same macros can be pasted again.
                foreach (var macro in macros)
                {
                    var macroName = PasteMacro(ap, groupName, macro);
                    if (macroName != null)
                    {
                        paths.Add(macroName);
                    }
                }
            }

            if (!paths.IsNullOrEmpty())
            {
                return paths;
            }

            throw new RequestException("Failed to paste macros!", ZalbevanErrorCodes.ParseError);
        }

        /// <summary>
        /// Inserts one copied macro under the target group and restores its images. It returns the
        /// new name, or null if the insert failed.
        /// </summary>
        private String? PasteMacro(ApplicationProfile ap, String groupName, CopiedMacro macro)
        {
            var groupNameEffective = ApplicationProfileActionGroup.Combine(groupName, macro.Macro.GroupName);

            var newActionName = ap.InsertMacroAction(macro.Macro, groupNameEffective, null);
            if (newActionName == null)
            {
                return null;
            }
            // If the inserted macro cannot be resolved, its name is still returned, so the paste
            // counts but no images are restored.
            if (!ap.TryGetMacroAction(newActionName, out var action))
            {
                return newActionName;
            }
            var newActionNameWithoutState = action.GetActionName();
            
            if (macro.Image != null)
            {
                ap.SetActionImage(newActionNameWithoutState, null, macro.Image);
            }

            if (action is ApplicationProfileMacroMultiCommand multi)
            {
                var count = multi.States.Count;
                for (var j = 0; j < count; j++) // multistate
                {
                    // State images are matched by index and restored only where the stored array
                    // has a non-null image at that index. States beyond the copied count keep
                    // their defaults.
                    if (macro.StateImages.Length > j && macro.StateImages[j] != null)
                    {
                        var stateName = multi.States[j].Name;
                        ap.SetActionImage(newActionNameWithoutState, stateName, macro.StateImages[j]);
                    }
                }
            }

            return newActionName;
        }
    }
}
