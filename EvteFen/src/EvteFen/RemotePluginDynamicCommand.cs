/*
 * Command that forwards its execution and its text and image requests to the remote plugin, keyed
 * by the plugin's name and this command's name.
 */
namespace EvteFen;

public class RemotePluginDynamicCommand : PluginDynamicCommand
{
    private readonly String pluginName;
    private readonly RemotePluginMessageHandler remotePluginMessageHandler;

    public RemotePluginDynamicCommand(RemotePluginCommandModel commandModel, String pluginName, RemotePluginMessageHandler messageHandler) 
        : base(commandModel.DisplayName, commandModel.Description, commandModel.GroupName)
    {
        this.Name = commandModel.Name;
        this.pluginName = pluginName;

        this.remotePluginMessageHandler = messageHandler;
    }

    /// <summary>
    /// Returns null, so this command offers no parameter list of its own.
    /// </summary>
    protected override PluginActionParameter[] GetParameters() => null;
    protected override void RunCommand(String actionParameter) => this.remotePluginMessageHandler.ExecuteCommand(this.pluginName, this.Name, actionParameter);
    /// <summary>
    /// Button and touch events are left unhandled by returning false.
    /// </summary>
    protected override Boolean ProcessButtonEvent2(String actionParameter, DeviceButtonEvent2 buttonEvent) => false;
    protected override Boolean ProcessTouchEvent(String actionParameter, DeviceTouchEvent touchEvent) => false;
    protected override String GetCommandDisplayName(String actionParameter, PluginImageSize imageSize) => this.remotePluginMessageHandler.GetActionText(this.pluginName, this.Name, actionParameter);

    /// <summary>
    /// Asks the remote plugin for image bytes on each call and returns null when none come back, so
    /// no image is built from missing data.
    /// </summary>
    protected override BitmapImage GetCommandImage(String actionParameter, PluginImageSize imageSize)
    {
        var imageData = this.remotePluginMessageHandler.GetActionImage(this.pluginName, Name, actionParameter);

        return imageData is null ? null : BitmapImage.FromArray(imageData);
    }
}
