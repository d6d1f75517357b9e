/*
 * Builds the switch actions that let a user jump to each workspace, touch page, encoder page and
 * wheel page of one layout mode, and supplies their 90-pixel images. The constructor computes all
 * four link sets once. Workspace links go straight through ForEachWorkspace, and the three page
 * kinds share GetPageLinks, which also goes through ForEachWorkspace. GetActionImages90 later adds
 * images for those stored sets to the images the base class returns.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Generic;

    public class ApplicationModeActions20 : ApplicationModeActions
    {
        /// <summary>
        /// Read only by the page display-name lookups; null when the profile layout is not a
        /// ProfileLayout20.
        /// </summary>
        private readonly ProfileLayout20 profileLayout;
        private readonly ProfileLayoutMode20 layoutMode;

        public IEnumerable<ApplicationAction> WorkspaceLinks { get; set; }

        public IEnumerable<ApplicationAction> TouchPageLinks { get; set; }

        public IEnumerable<ApplicationAction> EncoderPageLinks { get; set; }

        public IEnumerable<ApplicationAction> WheelPageLinks { get; set; }

        public ApplicationModeActions20(EvteFen evteFen, DeviceType deviceType, SupportedApplication application, ApplicationProfile profile, ProfileLayoutMode layoutMode)
            : base(evteFen, deviceType, application, profile, layoutMode)
        {
            try
            {
                // The as casts give null instead of throwing when the layout or mode is another
                // type. A null mode makes ForEachWorkspace log a warning and return an empty list.
                this.profileLayout = profile.Layout as ProfileLayout20;
                this.layoutMode = layoutMode as ProfileLayoutMode20;

                this.WorkspaceLinks = this.GetWorkspaceLinks();
                this.TouchPageLinks = this.GetTouchPageLinks();
                this.EncoderPageLinks = this.GetEncoderPageLinks();
                this.WheelPageLinks = this.GetWheelPageLinks();
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, $"ApplicationModeActions20 not created: device={deviceType}, application={application}, profile={profile.Name}, mode={layoutMode.ModeName}");
            }
        }

        private IEnumerable<ApplicationAction> GetWorkspaceLinks() =>
            this.ForEachWorkspace((workspace, actions) =>
            {
                // The name joins the mode and workspace names under the Workspace key; for
                // example, mode Default and workspace Edit give Default/Edit.
                var actionName = ActionString.ToString("Workspace", $"{this.layoutMode.ModeName}/{workspace.Name}");
                var action = new ApplicationAction(actionName, workspace.DisplayName, workspace.Description, "", @"EvteFen.WorkspaceSwitch", true);
                actions.Add(action);
            });

        private IEnumerable<ApplicationAction> GetTouchPageLinks() =>
            this.GetPageLinks(x => x.TouchPageNames, (layout, modeName, pageName) => layout.GetTouchPage(modeName, pageName).DisplayName, "Touchpage", "EvteFen.TouchpageSwitch");

        private IEnumerable<ApplicationAction> GetEncoderPageLinks() =>
            this.GetPageLinks(x => x.EncoderPageNames, (layout, modeName, pageName) => layout.GetEncoderPage(modeName, pageName).DisplayName, "Encoderpage", "EvteFen.EncoderpageSwitch");

        private IEnumerable<ApplicationAction> GetWheelPageLinks() =>
            this.GetPageLinks(x => x.WheelPageNames, (layout, modeName, pageName) => layout.GetWheelPage(modeName, pageName).DisplayName, "Wheelpage", "EvteFen.WheelpageSwitch");

        /// <summary>
        /// For each workspace, pageNamesSelector picks that workspace's page names.
        /// pageDisplayNameSelector then finds each page's display name in the layout by mode name
        /// and page name only, without the workspace name.
        /// </summary>
        private IEnumerable<ApplicationAction> GetPageLinks(Func<ProfileLayoutWorkspace20, IEnumerable<String>> pageNamesSelector, Func<ProfileLayout20, String, String, String> pageDisplayNameSelector, String actionStringKey, String actionTypeString) =>
            this.ForEachWorkspace((workspace, actions) =>
            {
                foreach (var pageName in pageNamesSelector(workspace))
                {
                    // The path extends the workspace path by the page, as in Default/Edit/Page1.
                    // The workspace's display name fills the argument slot that workspace links
                    // leave empty.
                    var actionName = ActionString.ToString(actionStringKey, $"{this.layoutMode.ModeName}/{workspace.Name}/{pageName}");
                    var action = new ApplicationAction(actionName, pageDisplayNameSelector(this.profileLayout, this.layoutMode.ModeName, pageName), "", workspace.DisplayName, actionTypeString, true);
                    actions.Add(action);
                }
            });

        /// <summary>
        /// Runs the callback once per workspace, in order, and all calls share one list. If any
        /// call throws, the warning is logged and the actions added before the failure are still
        /// returned. For example, a failure on the third of three workspaces keeps the first two
        /// workspaces' actions.
        /// </summary>
        private IEnumerable<ApplicationAction> ForEachWorkspace(Action<ProfileLayoutWorkspace20, List<ApplicationAction>> action)
        {
            var actions = new List<ApplicationAction>();
            try
            {
                foreach (var workspace in this.layoutMode.Workspaces)
                {
                    action(workspace, actions);
                }
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, $"ApplicationModeActions20.GetApplicationActions not fully returned all actions");
            }

            return actions;
        }

        public override Dictionary<String, String> GetActionImages90()
        {
            // Link images go into the same dictionary the base class returned, at width 90 with
            // the highlighted look.
            var actionShapeImages = base.GetActionImages90();

            GetImages(this.WorkspaceLinks);
            GetImages(this.TouchPageLinks);
            GetImages(this.EncoderPageLinks);
            GetImages(this.WheelPageLinks);

            return actionShapeImages;

            void GetImages(IEnumerable<ApplicationAction> actions) =>
                this.GetActionImages(actions, PluginImageSize.Width90, actionShapeImages, ActionImageBuilderFlags.HighlightedLook);
        }
    }
}
