namespace EvteFen
{
    /// <summary>Why a plugin found on disk is kept disabled instead of loaded.</summary>
    public enum DisabledPluginReason
    {
        Error,
        UnsupportedOs,
        UnsupportedApiVersion,
        VersionMismatch,
        ConflictingPrototype,
        UnspecifiedConflictingPlugin,
        DependencyOrConditionNotMet,
        CrashedOnLoad,
        NotSigned,
        NotSignedAvailableInMarketplace,
        FailedVerification,
        Unsafe,
        PluginInUseDuringStart,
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
