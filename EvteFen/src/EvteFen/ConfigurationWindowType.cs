namespace EvteFen
{
    /// <summary>
    /// The configuration user interfaces the service can open: the classic and the Logi window, their
    /// particular views (welcome, wizard, message centre, notification) and the shells that host them.
    /// <c>Last</c> asks for the type opened last; <c>None</c> means none is open.
    /// </summary>
    public enum ConfigurationWindowType
    {
        None,
        Classic,
        Logi,
        Main,
        KeysOnly,
        Welcome,
        Wizard,
        MessageCenter,
        MessageCenterView,
        Notification,
        ChromiumEmbedded,
        ScarifConfiguration,
        Last,
    }
}
