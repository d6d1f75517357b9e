/*
 * Holds one piece of JSON metadata tied to an action, identified by the action name and a metadata
 * name. The metadata name and JSON text are fixed at construction. The action name can change
 * later, but only through Rename, so the metadata can follow an action when its name prefix is
 * renamed.
 */
namespace EvteFen
{
    using System;

    public class ActionMetadataItem
    {
        private String _actionName;
        private readonly String _metadataName;
        private readonly String _jsonContent;

        public String ActionName
        {
            get
            {
                return this._actionName;
            }
            private set
            {
                this._actionName = value;
            }
        }

        public String MetadataName => this._metadataName;
        public String JsonContent => this._jsonContent;

        public ActionMetadataItem(String actionName, String metadataName, String jsonContent)
        {
            this.ActionName = actionName;
            this._metadataName = metadataName;
            this._jsonContent = jsonContent;
        }

        /// <summary>
        /// ActionName is rewritten and true returned only when it begins with oldActionName as
        /// judged by StartsWithNoCase; otherwise nothing changes and the result is false.
        /// </summary>
        public Boolean Rename(String oldActionName, String newActionName)
        {
            if (this.ActionName.StartsWithNoCase(oldActionName))
            {
                this.ActionName = this.ActionName.ReplaceNoCase(oldActionName, newActionName);

                return true;
            }

            return false;
        }
    }
}
