namespace EvteFen
{
    /// <summary>
    /// Which applications of the system a request lists (named in the request's "state").
    /// </summary>
    public enum NativeApplicationState
    {
        All,
        Installed,
        Running,
    }
}
