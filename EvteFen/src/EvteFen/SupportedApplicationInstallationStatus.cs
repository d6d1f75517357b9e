/*
 * Installation status of a supported application; 0 is Unknown, the default value.
 */
namespace EvteFen
{
    public enum SupportedApplicationInstallationStatus
    {
        Unknown = 0,
        NotInstalled = 1,
        Installed = 2,
        NoApplication = 3,
        System = 4
    }
}
