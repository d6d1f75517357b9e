/*
 * Pairs a client id with a list of native applications. The list reference is stored as passed,
 * not copied.
 */
namespace EvteFen;

using Zalbevan;

using System;
using System.Collections.Generic;

public class PluginApplicationsToCloseEventArgs : EventArgs
{
    public String ClientId { get; }
    public List<NativeApplication> Applications { get; }

    public PluginApplicationsToCloseEventArgs(String clientId, List<NativeApplication> applications)
    {
        this.ClientId = clientId;
        this.Applications = applications;
    }
}
