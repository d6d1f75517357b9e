namespace EvteFen
{
    using System;

    /// <summary>
    /// The names under which the service's multi-endpoint websocket server (the duplex server of the
    /// remote plugins) serves its endpoints and records the port it picked.
    /// </summary>
    public static class WebSocketMultiServer
    {
        /// <summary>The name of the remote plugin endpoint.</summary>
        public const String RemotePluginDomainName = "RemotePlugin";

        /// <summary>The path of the remote plugin endpoint.</summary>
        public const String RemotePluginHandlerPath = RemotePluginMessageHandler.RootPath;

        /// <summary>The name of the endpoint of the Synapse application (devices, profiles, login status).</summary>
        public const String SynapseDomainName = "Synapse";

        public const String SynapseHandlerPath = "/synapse";

        /// <summary>The name of the endpoint of device-control clients (the device list and its changes).</summary>
        public const String DeviceControlDomainName = "DeviceControl";

        public const String DeviceControlHandlerPath = "/devicecontrol";

        /// <summary>The file the server writes its port to, in the service's temporary directory.</summary>
        public const String PortFileName = "WebSocketMultiServer.port";
    }
}
