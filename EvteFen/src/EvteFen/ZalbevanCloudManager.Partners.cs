namespace EvteFen;

using System;

public partial class ZalbevanCloudManager
{
    /// <summary>
    /// Raised when a login starts: partner applications connected to the service (Synapse) answer with
    /// their own login status, which arrives through SetExtCode1.
    /// </summary>
    public event EventHandler LoginStatusRequested;

    /// <summary>The signed-in partner application's account code; null when it reports no login.</summary>
    public String ExtCode1 { get; private set; }

    /// <summary>Where plugins' online configuration files are (plugin-&lt;name&gt;/windows/&lt;file&gt; below it): the cloud's files.</summary>
    public String PluginConfigurationBaseUrl => ServiceHelpers.GetCloudBaseUrl() + "/files/plugin-configuration";

    public void SetExtCode1(String extCode)
    {
        Tracer.Trace($"Partner login status: {(extCode == null ? "not logged in" : "logged in")}");
        this.ExtCode1 = extCode;
    }
}
