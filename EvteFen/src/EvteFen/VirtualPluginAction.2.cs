/*
 * Base class for commands and adjustments that a user defines. Each action gets a new GUID as its
 * internal Name and stores its display text and group. Shortcuts are kept per language in a
 * dictionary, and a shortcut counts as blocked when it starts with '@'. Clone dispatches to the
 * copy constructor of each concrete subclass.
 */
namespace EvteFen;

public abstract class VirtualPluginAction
{
    private String name;
    private String displayName;
    private String description;
    private String groupName;

    #region Properties

    public String Name { get => this.name; set => this.name = value; }
    public String DisplayName { get => this.displayName; set => this.displayName = value; }
    public String Description { get => this.description; set => this.description = value; }
    public String GroupName { get => this.groupName; set => this.groupName = value; }

    public ZalbevanOperatingSystem OperatingSystem { get => this.operatingSystem; set => this.operatingSystem = value; }
    private ZalbevanOperatingSystem operatingSystem = ZalbevanOperatingSystem.None;

    #endregion

    #region Abstract Properties

    public abstract String FullName { get; }

    #endregion

    #region Constructors

    public VirtualPluginAction() => this.Name = Helpers.NewGuid();

    /// <summary>
    /// A copy gets a fresh GUID name and a display name ending in " - !Copy!". OperatingSystem is
    /// not copied and stays None.
    /// </summary>
    public VirtualPluginAction(VirtualPluginAction that)
    {
        that.CheckNullArgument(nameof(that));

        this.Name = Helpers.NewGuid();
        this.DisplayName = that.DisplayName + " - !Copy!";
        this.Description = that.Description;
        this.GroupName = that.GroupName;
    }

    #endregion

    /// <summary>
    /// A group name that matches the default group's localizable text, in any letter case, is
    /// stored as an empty string.
    /// </summary>
    public void SetGroupName(String groupName) => this.GroupName = groupName.EqualsNoCase(VirtualPluginItemGroup.DefaultNameLocalizableText) ? "" : groupName;
    /// <summary>
    /// Compares display name, description and group name case-insensitively; Name is not compared.
    /// </summary>
    public Boolean AreNamesSameAs(VirtualPluginAction that) =>
        this.DisplayName.EqualsNoCase(that.DisplayName)
        && this.Description.EqualsNoCase(that.Description)
        && this.GroupName.EqualsNoCase(that.GroupName);

    /// <summary>
    /// Valid only when both Name and DisplayName are non-empty.
    /// </summary>
    public virtual Boolean IsValid() => !String.IsNullOrEmpty(this.Name) && String.IsNullOrEmpty(this.DisplayName) is false;

    protected Boolean IsShortcutBlocked(DictionaryNoCase<String> shortcuts, String language)
    {
        // A missing language entry or an empty shortcut counts as not blocked.
        if (shortcuts != null && shortcuts.TryGetValue(language, out var shortcut) && shortcut.Length > 0 && shortcut[0] == '@')
        {
            return true;
        }
        return false;
    }

    protected void BlockShortcut(DictionaryNoCase<String> shortcuts, String language, Boolean block)
    {
        if (shortcuts is not null && shortcuts.TryGetValue(language, out var shortcut) && shortcut.Length > 0)
        {
            if (block)
            {
                if (shortcut[0] != '@')
                {
                    shortcuts[language] = "@" + shortcut;
                }
            }
            else if (shortcut[0] == '@')
            {
                shortcuts[language] = shortcut.Substring(1);
            }
        }
    }

    public abstract Boolean IsShortcutBlocked(String language);
    public abstract void BlockShortcut(String language, Boolean block);

    /// <summary>
    /// Only commands and adjustments can be cloned; any other subclass throws
    /// NotSupportedException.
    /// </summary>
    public VirtualPluginAction Clone() => this switch
    {
        VirtualPluginCommand cmd => new VirtualPluginCommand(cmd),
        VirtualPluginAdjustment adj => new VirtualPluginAdjustment(adj),
        _ => throw VirtualPluginAction.GetUnsupportedActionTypeException(this)
    };

    /// <summary>
    /// Succeeds only when the language has an entry and that string parses; otherwise shortcuts may
    /// be null.
    /// </summary>
    protected Boolean TryGetShortcuts(String languageCode, DictionaryNoCase<String> shortcutCollection, out KeyboardKeyCollection shortcuts)
    {
        shortcuts = null;
        return shortcutCollection.TryGetValueSafe(languageCode, out var shortcutsStr) && KeyboardKeyCollection.TryParse(shortcutsStr, out shortcuts);
    }

    protected Boolean TryGetAnyShortcuts(VirtualPluginShortcutSelector shortcutSelector, DictionaryNoCase<String> shortcutCollection, out KeyboardKeyCollection shortcuts) =>
        shortcutSelector.TryGetShortcuts(shortcutCollection, out shortcuts);

    /// <summary>
    /// With a null argument, the message ends right after the colon.
    /// </summary>
    public static Exception GetUnsupportedActionTypeException(Object @object) => new NotSupportedException("Unsupported DynamicAction type: " + @object?.GetType().Name);
}
