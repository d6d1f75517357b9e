/*
 * Named layout element with a display name and a description; Modify sets both and always returns
 * true.
 */
namespace EvteFen;

using System;

public abstract class ProfileLayoutItem
{
    /// <summary>
    /// Each instance starts with a new value from Helpers.NewGuid until Name is assigned.
    /// </summary>
    private String _Name = Helpers.NewGuid();
    private String displayName;
    private String description;

    public String Name
    {
        get => this._Name;
        set => this._Name = value;
    }

    public String DisplayName
    {
        get => this.displayName;
        set => this.displayName = value;
    }

    public String Description
    {
        get => this.description;
        set => this.description = value;
    }

    public Boolean Modify(String displayName, String description)
    {
        this.DisplayName = displayName;
        this.Description = description;
        return true;
    }
}
