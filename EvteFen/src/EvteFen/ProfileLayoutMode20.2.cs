/*
 * A layout mode that holds its touch, encoder and wheel pages in lists, plus the workspaces that
 * refer to those pages by name. All lookups by name ignore case and return the first match, or
 * null. The home workspace is resolved from HomeWorkspaceName and falls back to the first
 * workspace, and the profile preview starts from that workspace. Cleanup passes the touch and
 * encoder pages to ProfileLayout20.CleanupPage and reports whether anything changed.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public class ProfileLayoutMode20 : ProfileLayoutMode
    {
        public List<ProfileLayoutButtonPage> TouchPages { get; set; } = new List<ProfileLayoutButtonPage>();

        public List<ProfileLayoutEncoderPage> EncoderPages { get; set; } = new List<ProfileLayoutEncoderPage>();

        public List<ProfileLayoutWheelPage> WheelPages { get; set; } = new List<ProfileLayoutWheelPage>();

        public List<ProfileLayoutWorkspace20> Workspaces { get; set; } = new List<ProfileLayoutWorkspace20>();

        /// <summary>
        /// This may be empty, or may name no existing workspace; readers fall back to the first
        /// workspace in either case.
        /// </summary>
        public String HomeWorkspaceName { get; set; }

        public ProfileLayoutMode20()
        {
        }

        public ProfileLayoutMode20(DeviceType deviceType, String modeName) : base(deviceType, modeName)
        {
        }

        public ProfileLayoutButtonPage GetTouchPage(String pageName) => TouchPages.FirstOrDefault(a => a.Name.EqualsNoCase(pageName));

        public ProfileLayoutEncoderPage GetEncoderPage(String pageName) => EncoderPages.FirstOrDefault(a => a.Name.EqualsNoCase(pageName));

        public ProfileLayoutWheelPage GetWheelPage(String pageName) => WheelPages.FirstOrDefault(a => a.Name.EqualsNoCase(pageName));

        public ProfileLayoutWorkspace20 GetWorkspace(String workspaceName) => Workspaces.FirstOrDefault(a => a.Name.EqualsNoCase(workspaceName));

        public Boolean TryGetWorkspace(String workspaceName, out ProfileLayoutWorkspace20 workspace)
        {
            // A null or empty name selects the home workspace, so callers can omit the name.
            workspace = String.IsNullOrEmpty(workspaceName) ? GetHomeWorkspace() : GetWorkspace(workspaceName);
            return workspace != null;
        }

        /// <summary>
        /// Unlike GetHomeWorkspace, this returns a non-empty stored name even when no workspace has
        /// that name. It is null only when the stored name is empty and there are no workspaces.
        /// </summary>
        public String GetHomeWorkspaceName() => String.IsNullOrEmpty(this.HomeWorkspaceName) ? this.Workspaces.FirstOrDefault()?.Name : this.HomeWorkspaceName;

        public ProfileLayoutWorkspace20 GetHomeWorkspace() => this.GetWorkspace(this.HomeWorkspaceName) ?? this.Workspaces.FirstOrDefault();

        public Boolean TryGetHomeWorkspace(out ProfileLayoutWorkspace20 workspace)
        {
            workspace = this.GetHomeWorkspace();
            return workspace != null;
        }

        public override Boolean CleanupPluginActions(Func<String, String, Boolean> shouldActionBeUnassigned)
        {
            // The |= operator does not short-circuit, so every page is cleaned even after one has
            // already reported a change. Wheel pages are not visited.
            var dirty = false;
            foreach (var page in this.TouchPages)
            {
                dirty |= ProfileLayout20.CleanupPage(shouldActionBeUnassigned, page, this.ModeName);
            }

            foreach (var page in this.EncoderPages)
            {
                dirty |= ProfileLayout20.CleanupPage(shouldActionBeUnassigned, page, this.ModeName);
            }

            return dirty;
        }

        public override ApplicationProfilePreview GetProfilePreview(EvteFen evteFen, ApplicationProfile applicationProfile)
        {
            // This is the same home resolution as GetHomeWorkspace: the named workspace, else the
            // first one.
            var homeWorkspace = this.Workspaces.FirstOrDefault(a => a.Name.EqualsNoCase(this.HomeWorkspaceName))
                ?? this.Workspaces.FirstOrDefault();

            if (homeWorkspace == null)
            {
                Tracer.Warning("Empty Layout 2.0 found!");
                // With no workspaces there is nothing to preview, so the caller gets null.
                return null;
            }

            ApplicationProfilePreview getControlPreviews(ApplicationProfile applicationProfile)
            {
                var preview = new ApplicationProfilePreview();

                void addPagePreview<T>(List<ApplicationProfileControlPreview> controlPreviews, ProfileLayoutPage<T> page) where T : ProfileLayoutControl
                {
                    if (page == null)
                    {
                        return;
                    }

                    for (var controlIndex = 0; controlIndex < page.Controls.Length; controlIndex++)
                    {
                        // A rotate action takes precedence, and the press action is used only when
                        // the rotate action is null.
                        var initialActionString = page.GetRotateAction(controlIndex, false) ?? page.GetPressAction(controlIndex, false);
                        var preview = ApplicationProfilePreview.CreateControlPreview(evteFen, applicationProfile, controlIndex, initialActionString);
                        controlPreviews.Add(preview);
                    }
                }

                var activeTouchPageName = homeWorkspace.TouchPageNames.FirstOrDefault();
                // A missing or unknown first page name falls back to the mode's first touch page.
                // If that is also null, addPagePreview adds nothing.
                var activeTouchPage = this.GetTouchPage(activeTouchPageName) ?? this.TouchPages.FirstOrDefault();
                addPagePreview(preview.ButtonPages, activeTouchPage);

                var activeEncoderPageName = homeWorkspace.EncoderPageNames.FirstOrDefault();
                var activeEncoderPage = this.GetEncoderPage(activeEncoderPageName) ?? this.EncoderPages.FirstOrDefault();
                addPagePreview(preview.EncoderPages, activeEncoderPage);

                return preview;
            }

            return getControlPreviews(applicationProfile);
        }
    }
}
