/*
 * Declares an application type with no members beyond those inherited from ClientApplication.
 */
namespace EvteFen
{
    public class DisabledPluginApplication : ClientApplication
    {
    }
}
