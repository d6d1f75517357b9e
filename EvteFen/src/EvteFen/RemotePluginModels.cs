namespace EvteFen
{
    using System;
    using System.Collections.Generic;

    /// <summary>How a remote plugin runs: on the .NET 10 host the service provides, another .NET host, or as a web page.</summary>
    public enum PluginRuntimeType
    {
        Unknown,
        DotNet,
        DotNetV10,
        Url,
    }

    /// <summary>The actions a remote plugin reports when asked for its action list.</summary>
    public class RemotePluginActionListModel
    {
        public List<RemotePluginCommandModel> Commands { get; set; } = new List<RemotePluginCommandModel>();

        public List<RemotePluginAdjustmentModel> Adjustments { get; set; } = new List<RemotePluginAdjustmentModel>();
    }

    /// <summary>One command of a remote plugin.</summary>
    public class RemotePluginCommandModel
    {
        public String Name { get; set; }

        public String DisplayName { get; set; }

        public String Description { get; set; }

        public String GroupName { get; set; }
    }

    /// <summary>One adjustment of a remote plugin.</summary>
    public class RemotePluginAdjustmentModel : RemotePluginCommandModel
    {
        public Boolean HasReset { get; set; }
    }

    /// <summary>The commands the service sends to a remote plugin over the /remote endpoint.</summary>
    public static class RemoteCommand
    {
        public const String GetActionList = "getActionList";
        public const String ExecuteCommand = "executeCommand";
        public const String ExecuteAdjustment = "executeAdjustment";
        public const String GetActionText = "getActionText";
        public const String GetActionImage = "getActionImage";
        public const String StopPluginConfirmed = "stopPluginConfirmed";
    }

    /// <summary>The parameters of the messages between the service and a remote plugin.</summary>
    public static class RemotePluginMessageProperty
    {
        public const String PluginName = "pluginName";
        public const String ModuleId = "moduleId";
        public const String ActionId = "actionId";
        public const String AdjustmentId = "adjustmentId";
        public const String ActionParameter = "actionParameter";
        public const String TicksNumber = "ticks";
        public const String ItemName = "itemName";
        public const String CustomEvent = "customEvent";
    }
}
