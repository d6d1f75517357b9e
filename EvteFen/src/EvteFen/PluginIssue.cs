namespace EvteFen
{
    /// <summary>The issues found in a plugin package when it was checked.</summary>
    public enum PluginIssue
    {
        Unsafe,
        MissingPlugin,
        MissingActions,
    }
}
