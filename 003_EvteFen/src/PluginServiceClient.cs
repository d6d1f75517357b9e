using Zalbevan;

/// <summary>
/// The plugin installer's client of the elevated EvteFen helper: the helper client whose start
/// reports a failure in the log instead of to the caller.
/// </summary>
internal sealed class PluginServiceClient : EvteFenClient
{
    public bool Start()
    {
        if (this.Start(out var errorMessage))
        {
            return true;
        }

        Tracer.Error($"PluginServiceClient: the EvteFen helper did not start: {errorMessage}");
        return false;
    }
}
