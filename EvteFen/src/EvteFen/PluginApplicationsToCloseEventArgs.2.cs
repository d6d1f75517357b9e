/*
 * Carries a client id and a list of native applications for a plugin operation. The list is stored
 * by reference, so a handler that changes it changes the caller's list.
 */
using System;
using System.Collections.Generic;

namespace EvteFen
{
    public class PluginApplicationsToCloseEventArgs
        : EventArgs
    {
        private readonly String _clientId;
        private readonly List<NativeApplication> _applications;

        public String ClientId => this._clientId;

        public List<NativeApplication> Applications => this._applications;

        public PluginApplicationsToCloseEventArgs(String clientId, List<NativeApplication> applications)
        {
            this._clientId = clientId;
            this._applications = applications;
        }
    }
}
