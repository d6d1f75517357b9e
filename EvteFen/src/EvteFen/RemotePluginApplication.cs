/*
 * Empty application type built from remote plugin package metadata.
 */
namespace EvteFen;

public sealed class RemotePluginApplication : ClientApplication
{
    public RemotePluginApplication(PluginLibraryPackageMetadata metadata)
    {
    }
}
