/*
 * Ties a named piece of JSON metadata to an action by name. Rename updates that name when the
 * action is renamed, while the metadata name and content stay fixed.
 */
namespace EvteFen;

using System;

public class ActionMetadataItem
{
    public String ActionName { get; private set; }

    public String MetadataName { get; }

    public String JsonContent { get; }

    public ActionMetadataItem(String actionName, String metadataName, String jsonContent)
    {
        this.ActionName   = actionName;
        this.MetadataName = metadataName;
        this.JsonContent  = jsonContent;
    }

    /// <summary>
    /// Rewrites the name only when it starts with the old name, ignoring case, and returns true;
    /// otherwise returns false and leaves the name unchanged.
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
