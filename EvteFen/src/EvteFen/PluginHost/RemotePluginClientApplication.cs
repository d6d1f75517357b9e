/*
 * Sealed client application type for remote plugins that adds no members to its base.
 */
namespace EvteFen.PluginHost;

public sealed class RemotePluginClientApplication : ClientApplication
{
}
