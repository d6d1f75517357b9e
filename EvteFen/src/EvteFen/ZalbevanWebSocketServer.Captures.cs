/*
 * Lets each copy, paste and image helper be called with plain arguments: an overload packs those
 * arguments into small structs and passes the structs by reference to the overload of the same
 * name. Each call builds new struct values, so no data carries over between calls through these
 * holders or through instance fields. The wrappers add no checks of their own, so null or empty
 * arguments reach the ref-taking overloads unchanged. Some holders are used by several helpers,
 * and each helper sets only the fields it fills in.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// The state that the helpers of the copy, paste and image steps (ZalbevanWebSocketServer.WizardAndCopySteps.cs)
    /// take by reference, and the forms their callers use, which put the callers' values into that
    /// state.
    /// </summary>
    public partial class ZalbevanWebSocketServer
    {
        /// <summary>
        /// Bundles a device type with a serial number and profile and application names, so these
        /// four values travel together as one argument.
        /// </summary>
        private struct DeviceRequestContext
        {
            public DeviceType deviceType;
            public String serialNumber;
            public String profileName;
            public String applicationName;
        }

        private struct CopyProfileActionsContext
        {
            public ApplicationProfile profile;
        }

        private struct CopySessionHolder
        {
            public JsonProfileWriter writer;
        }

        private struct ActionCopyState
        {
            public String copiedGroupName;
        }

        /// <summary>
        /// Used by two helpers. ExtractSubgroupName sets copiedGroupName and profile, and
        /// CopyActionMetadata sets profile and actionData. The field a helper does not set stays at
        /// its default of null.
        /// </summary>
        private struct ActionLookupContext
        {
            public String copiedGroupName;
            public ApplicationProfile profile;
            public ProfileActionData actionData;
        }

        private struct PasteState
        {
            public String targetGroupName;
        }

        private struct CallSiteHolder
        {
            public JsonProfileReader transfer;
        }

        private struct DefaultGroupHolder
        {
            public String pastedGroupName;
        }

        private struct MacroPasteState
        {
            public ApplicationProfile profile;
        }

        private struct ProfileHolder
        {
            public ApplicationProfile profile;
        }

        private struct ModeActionsHolder
        {
            public ApplicationModeActions modeActions;
        }

        private struct EncoderHolder
        {
            public ProfileLayoutEncoder encoder;
        }

        private struct DynamicPagesHolder
        {
            public ProfileLayoutMode mode;
        }

        /// <summary>
        /// The payload is typed Object, so code that reads it must cast it to the type it expects.
        /// </summary>
        private struct EventPayloadHolder
        {
            public Object payload;
        }

        private struct PluginHolder
        {
            public Plugin plugin;
        }

        private void WriteProfileMacroAction(ApplicationProfileMacro profileMacro, ApplicationProfile profile, JsonProfileWriter writer, ref String groupName)
        {
            // This wrapper and the two after it build the same three holders from profile, writer
            // and groupName. They differ only in the first argument and in the overload they call.
            var context = new CopyProfileActionsContext { profile = profile };
            var session = new CopySessionHolder { writer = writer };
            var copyState = new ActionCopyState { copiedGroupName = groupName };
            this.WriteProfileMacroAction(profileMacro, ref context, ref session, ref copyState);
        }

        private void WriteProfileActionEntry(ApplicationAction profileAction, ApplicationProfile profile, JsonProfileWriter writer, ref String groupName)
        {
            var context = new CopyProfileActionsContext { profile = profile };
            var session = new CopySessionHolder { writer = writer };
            var copyState = new ActionCopyState { copiedGroupName = groupName };
            this.WriteProfileActionEntry(profileAction, ref context, ref session, ref copyState);
        }

        private void WriteApplicationProfileAction(ApplicationProfileAction profileAction, ApplicationProfile profile, JsonProfileWriter writer, ref String groupName)
        {
            var context = new CopyProfileActionsContext { profile = profile };
            var session = new CopySessionHolder { writer = writer };
            var copyState = new ActionCopyState { copiedGroupName = groupName };
            this.WriteApplicationProfileAction(profileAction, ref context, ref session, ref copyState);
        }

        /// <summary>The group of a copied action relative to the copied group.</summary>
        private static String ExtractSubgroupName(String groupName, ApplicationProfile profile, String copiedGroupName)
        {
            // actionData is not set here and stays null inside the context.
            var context = new ActionLookupContext { copiedGroupName = copiedGroupName, profile = profile };
            return ExtractSubgroupName(groupName, ref context);
        }

        private static void CopyActionMetadata(String actionName, String stateName, ProfileActionData actionData, ApplicationProfile profile)
        {
            // copiedGroupName is not set here and stays null, unlike in the ExtractSubgroupName
            // wrapper.
            var context = new ActionLookupContext { profile = profile, actionData = actionData };
            CopyActionMetadata(actionName, stateName, ref context);
        }

        private static String CombineActionGroup(String groupName, String targetGroupName, JsonProfileReader transfer, String pastedGroupName)
        {
            // Each of the three values after groupName gets its own holder, passed in the same
            // order as the parameters. For example, targetGroupName goes into pasteState and
            // pastedGroupName into defaultGroup.
            var pasteState = new PasteState { targetGroupName = targetGroupName };
            var callSite = new CallSiteHolder { transfer = transfer };
            var defaultGroup = new DefaultGroupHolder { pastedGroupName = pastedGroupName };
            return CombineActionGroup(groupName, ref pasteState, ref callSite, ref defaultGroup);
        }

        private void PasteProfileActionPlugins(ApplicationProfile profile, List<String> actionNames)
        {
            // The forwarded call takes its arguments in a different order: the action list comes
            // first, and the profile travels inside the state.
            var state = new MacroPasteState { profile = profile };
            this.PasteProfileActionPlugins(actionNames, ref state);
        }

        private void CopyActionImage(DeviceControlActionType controlActionType, ApplicationProfile profile, ApplicationModeActions modeActions, ProfileLayoutEncoder encoder)
        {
            // Each of the three reference arguments is wrapped in its own holder.
            // controlActionType is passed directly.
            var profileHolder = new ProfileHolder { profile = profile };
            var modeActionsHolder = new ModeActionsHolder { modeActions = modeActions };
            var encoderHolder = new EncoderHolder { encoder = encoder };
            CopyActionImage(controlActionType, ref profileHolder, ref modeActionsHolder, ref encoderHolder);
        }

        private void AddPluginPages(String pluginName, String modeName, ProfileLayoutMode layoutMode)
        {
            // Only the layout mode is wrapped. The plugin and mode names are passed as plain
            // strings.
            var pages = new DynamicPagesHolder { mode = layoutMode };
            this.AddPluginPages(pluginName, modeName, ref pages);
        }

        private static Action2 CreatePluginActionModel(PluginAction pluginAction, PluginActionParameter pluginActionParameter, Plugin plugin)
        {
            // Only the plugin is wrapped. The action and its parameter are passed directly, and
            // both overloads are static, so neither reads instance state.
            var pluginHolder = new PluginHolder { plugin = plugin };
            return CreatePluginActionModel(pluginAction, pluginActionParameter, ref pluginHolder);
        }
    }
}
