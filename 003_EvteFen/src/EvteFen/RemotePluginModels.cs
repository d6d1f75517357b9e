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
}
