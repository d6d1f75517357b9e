namespace Zalbevan
{
    using System;

    /// <summary>The telemetry files' encryption (SimpleEncryption) when EncryptScarifFile is on.</summary>
    public static class HardwareTelemetry
    {
        public const UInt32 FILE_KEY = 0;
    }
}
