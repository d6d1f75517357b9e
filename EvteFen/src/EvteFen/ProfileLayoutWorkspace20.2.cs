/*
 * A workspace keeps three ordered lists of page names (touch, encoder and wheel) plus a list of
 * activation actions; the pages themselves live in the layout mode. The Get and Set methods pick a
 * list by page type and share it by reference rather than copying. Add methods skip names already
 * present, ignoring case, and Remove methods refuse to drop a list's last name, so a list with one
 * entry keeps it.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public class ProfileLayoutWorkspace20 : ProfileLayoutWorkspace
    {
        public List<String> TouchPageNames { get; set; } = new List<String>();

        public List<String> EncoderPageNames { get; set; } = new List<String>();

        public List<String> WheelPageNames { get; set; } = new List<String>();

        public List<String> ActivationActions { get; set; } = new List<String>();

        public ProfileLayoutWorkspace20()
        {
        }

        /// <summary>
        /// Only the names are copied, in the order the sequences give them.
        /// </summary>
        public ProfileLayoutWorkspace20(IEnumerable<ProfileLayoutItem> touchPages, IEnumerable<ProfileLayoutItem> encoderPages, IEnumerable<ProfileLayoutItem> wheelPages)
        {
            this.TouchPageNames.AddRange(touchPages.Select(a => a.Name));
            this.EncoderPageNames.AddRange(encoderPages.Select(a => a.Name));
            this.WheelPageNames.AddRange(wheelPages.Select(a => a.Name));
        }

        public List<String> GetPageNames(ProfileLayoutWorkspace20PageType pageType)
        {
            switch (pageType)
            {
                case ProfileLayoutWorkspace20PageType.TouchPage:
                    // The live list is returned, so changes to it change this workspace.
                    return this.TouchPageNames;

                case ProfileLayoutWorkspace20PageType.EncoderPage:
                    return this.EncoderPageNames;

                case ProfileLayoutWorkspace20PageType.WheelPage:
                    return this.WheelPageNames;

                default:
                    // An enum value outside the three handled types throws instead of returning a
                    // list.
                    throw new ArgumentException($"Unknown ProfileLayoutWorkspace20PageType {pageType}", nameof(pageType));
            }
        }

        public void SetPageNames(ProfileLayoutWorkspace20PageType pageType, List<String> pageNames)
        {
            switch (pageType)
            {
                case ProfileLayoutWorkspace20PageType.TouchPage:
                    // The caller's list is stored as is, so later changes the caller makes to it
                    // show up here.
                    this.TouchPageNames = pageNames;
                    break;

                case ProfileLayoutWorkspace20PageType.EncoderPage:
                    this.EncoderPageNames = pageNames;
                    break;

                case ProfileLayoutWorkspace20PageType.WheelPage:
                    this.WheelPageNames = pageNames;
                    break;

                default:
                    throw new ArgumentException($"Unknown ProfileLayoutWorkspace20PageType {pageType}", nameof(pageType));
            }
        }

        /// <summary>
        /// The check ignores case, so a name that differs only in case counts as present.
        /// </summary>
        public Boolean HasTouchPage(String pageName) => this.TouchPageNames.ContainsNoCase(pageName);

        public void AddTouchPage(String pageName)
        {
            if (!this.HasTouchPage(pageName))
            {
                this.TouchPageNames.Add(pageName);
            }
        }

        /// <summary>
        /// This returns false without change when one name or none is left. List.Remove uses
        /// default string equality, which is case-sensitive, unlike HasTouchPage; a name that
        /// differs in case is not removed.
        /// </summary>
        public Boolean RemoveTouchPage(String pageName)
        {
            // One touch page required at minimum.
            return this.TouchPageNames.Count <= 1 ? false : this.TouchPageNames.Remove(pageName);
        }

        public Boolean HasEncoderPage(String pageName) => this.EncoderPageNames.ContainsNoCase(pageName);

        public void AddEncoderPage(String pageName)
        {
            if (!this.HasEncoderPage(pageName))
            {
                this.EncoderPageNames.Add(pageName);
            }
        }

        /// <summary>
        /// This follows the same rules as RemoveTouchPage: a count of 1 or 0 returns false, and
        /// matching is case-sensitive.
        /// </summary>
        public Boolean RemoveEncoderPage(String pageName)
        {
            // One encoder page required at minimum.
            return this.EncoderPageNames.Count <= 1 ? false : this.EncoderPageNames.Remove(pageName);
        }

        public Boolean HasWheelPage(String pageName) => this.WheelPageNames.ContainsNoCase(pageName);

        public void AddWheelPage(String pageName)
        {
            if (!this.HasWheelPage(pageName))
            {
                this.WheelPageNames.Add(pageName);
            }
        }

        /// <summary>
        /// This follows the same rules as RemoveTouchPage, applied to the wheel page names.
        /// </summary>
        public Boolean RemoveWheelPage(String pageName)
        {
            // One wheel page required at minimum.
            return this.WheelPageNames.Count <= 1 ? false : this.WheelPageNames.Remove(pageName);
        }
    }
}
