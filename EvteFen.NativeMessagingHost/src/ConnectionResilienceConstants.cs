namespace EvteFen
{
    using System;
    
    /// <summary>
    /// Contains constants for connection resilience components.
    /// </summary>
    internal static class ConnectionResilienceConstants
    {
        /// <summary>
        /// Timeout settings (in seconds).
        /// </summary>
        public static class Timeouts
        {
            /// <summary>
            /// Heartbeat response timeout.
            /// </summary>
            public const Int32 HeartbeatResponseSeconds = 10;
            
            /// <summary>
            /// Broadcast operation timeout.
            /// </summary>
            public const Int32 BroadcastSeconds = 5;
            
            /// <summary>
            /// Send operation timeout.
            /// </summary>
            public const Int32 SendMessageSeconds = 5;
            
            /// <summary>
            /// Disconnection monitoring cycle interval.
            /// </summary>
            public const Int32 DisconnectionMonitorIntervalSeconds = 5;
        }
        
        /// <summary>
        /// Retry intervals (in milliseconds).
        /// </summary>
        public static class RetryIntervals
        {
            /// <summary>
            /// Delay between retry attempts.
            /// </summary>
            public const Int32 RetryDelayMs = 100;
            
            /// <summary>
            /// Monitoring release wait time.
            /// </summary>
            public const Int32 MonitoringReleaseDelayMs = 500;
        }
        
        /// <summary>
        /// Dispose timeout settings (in seconds).
        /// </summary>
        public static class DisposeTimeouts
        {
            /// <summary>
            /// Handler dispose timeout.
            /// </summary>
            public const Int32 HandlerDisposeSeconds = 2;
            
            /// <summary>
            /// StreamWrapper dispose timeout.
            /// </summary>
            public const Int32 StreamWrapperDisposeSeconds = 1;
        }
        
        /// <summary>
        /// Test command related constants.
        /// </summary>
        public static class TestCommands
        {
            /// <summary>
            /// Garlanix service disconnection test command.
            /// </summary>
            public const String GarlanixServiceDisconnection = "test-garlanix-service-disconnection";
            
            /// <summary>
            /// Cross-platform compatibility test command.
            /// </summary>
            public const String CrossPlatformCompatibility = "test-cross-platform-compatibility";
        }

        /// <summary>
        /// Server name resolution related constants.
        /// </summary>
        public static class ServerNameResolution
        {
            /// <summary>
            /// Standard server name.
            /// </summary>
            public const String StandardServerName = @"Garlanix\PluginService";
            
            /// <summary>
            /// Full standard server name.
            /// </summary>
            public const String StandardFullName = @"GarlanixPluginService_67e7ce4d-5058-49e4-8585-f321e2527c5d\" + StandardServerName;
            
            /// <summary>
            /// Zalbevan namespace Global prefix.
            /// </summary>
            public const String ZalbevanGlobalPrefix = @"Global\ZalbevanLiveServer_";
            
            /// <summary>
            /// Windows Local namespace prefix.
            /// </summary>
            public const String WindowsLocalPrefix = @"Local\";
        }
    }
}
