namespace EvteFen
{
    using System;

    /// <summary>
    /// The command-line arguments and switches the service reads at its start, and the settings key
    /// under which it keeps the user's auto-startup choice.
    /// </summary>
    public static class CommandLineArguments
    {
        /// <summary>First argument of a start by the installer: the id of the process that started it.</summary>
        public const String ServicePid = "/ServicePid";

        /// <summary>Fourth argument of a start by the installer: the first start after installation.</summary>
        public const String FirstLaunch = "/FirstLaunch";

        /// <summary>First argument of a start in a given mode (followed by the mode).</summary>
        public const String Mode = "/Mode";

        /// <summary>Switch (command line or enable file) that pauses the input hooks.</summary>
        public const String PauseHooksArg = "PauseHooks";

        /// <summary>Settings key of the user's auto-startup choice.</summary>
        public const String ServiceAutoStartupEnabled = "ServiceAutoStartupEnabled";
    }
}
