namespace EvteFen
{
    /// <summary>
    /// Why a plugin found on disk is kept disabled instead of loaded. DisabledPlugin's status switch names the four
    /// reasons the manager creates by other names (the same values): the version mismatch is the one that "requires a
    /// higher version", the two unsigned reasons are the two that show the package hash (the marketplace one is the case
    /// with the additional message), and the crash on load is the remaining one.
    /// </summary>
    public enum DisabledPluginReason
    {
        Error,
        VersionMismatch,
        DependencyOrConditionNotMet,
        CrashedOnLoad,
        NotSigned,
        NotSignedAvailableInMarketplace,
        FailedVerification,
        Unsafe,
        PluginInUseDuringStart,
        UnsupportedOs = CrashedOnLoad,
        UnsupportedApiVersion = VersionMismatch,
        ConflictingPrototype = NotSigned,
        UnspecifiedConflictingPlugin = NotSignedAvailableInMarketplace,
    }

    /// <summary>The step a plugin load has reached; a failed load is reported with it.</summary>
    public enum PluginLoadStage
    {
        CheckDirectoryExists,
        ReadPackageMetadataFile,
        CheckForDuplicate,
        CheckOperatingSystem,
        CreateContext,
        InitializePlugin,
        Finished,
    }
}
