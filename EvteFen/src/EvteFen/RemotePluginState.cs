/*
 * Lifecycle states of a remote plugin, from Starting through Stopped, plus Error.
 */
namespace EvteFen
{
    public enum RemotePluginState
    {
        None = 0,
        Starting = 1,
        Running = 2,
        Stopping = 3,
        Stopped = 4,
        Error = 5
    }
}
