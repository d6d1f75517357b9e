/*
 * Adjustment whose work and display are all delegated to the remote plugin through the message
 * handler, keyed by plugin name and adjustment name.
 */
namespace EvteFen;

public class RemotePluginDynamicAdjustment : PluginDynamicAdjustment
{
    private readonly String pluginName;
    private readonly RemotePluginMessageHandler remotePluginMessageHandler;

    public RemotePluginDynamicAdjustment(RemotePluginAdjustmentModel adjustmentModel, String pluginName, RemotePluginMessageHandler messageHandler) 
        : base(adjustmentModel.DisplayName, adjustmentModel.Description, adjustmentModel.GroupName, adjustmentModel.HasReset)
    {
        // Name comes from the model and is the key sent with every request to the remote plugin.
        this.Name = adjustmentModel.Name;
        this.pluginName = pluginName;
        this.remotePluginMessageHandler = messageHandler;
    }

    /// <summary>
    /// The raw diff passes through unchanged; the remote plugin decides what a step means.
    /// </summary>
    protected override void ApplyAdjustment(String actionParameter, Int32 diff) => this.remotePluginMessageHandler.ExecuteAdjustment(this.pluginName, this.Name, actionParameter, diff);
    /// <summary>
    /// The reset is sent to the plugin as the command named after the adjustment ($Reset$Name).
    /// </summary>
    protected override void RunCommand(String actionParameter) => this.remotePluginMessageHandler.ExecuteCommand(this.pluginName, this.GetResetActionName(), actionParameter);
    /// <summary>
    /// Returning false leaves encoder events unhandled by this adjustment.
    /// </summary>
    protected override Boolean ProcessEncoderEvent(String actionParameter, DeviceEncoderEvent encoderEvent) => false;
    /// <summary>
    /// The display text is fetched from the remote plugin on each call; no text is cached here.
    /// </summary>
    protected override String GetAdjustmentDisplayName(String actionParameter, PluginImageSize imageSize) => this.remotePluginMessageHandler.GetActionText(this.pluginName, this.Name, actionParameter);
    protected override LibraryImage GetAdjustmentLibraryImage(String actionParameter) => null;
    protected override BitmapImage GetAdjustmentImage(String actionParameter, PluginImageSize imageSize) => BitmapImage.FromArray(this.remotePluginMessageHandler.GetActionImage(this.pluginName, this.Name, actionParameter));
    /// <summary>
    /// No value text is supplied for this adjustment.
    /// </summary>
    protected override String GetAdjustmentValue(String actionParameter) => null;
}
