namespace EvteFen
{
    using System;

    using Zalbevan;

    /// <summary>
    /// An adjustment made of two commands of the plugin: one run when it is turned up, one when it
    /// is turned down (each with its parameter), and the command its reset runs.
    /// </summary>
    public class PluginDoubleAction : PluginAction
    {
        public PluginDoubleAction(String name, String displayName, String description, String groupName, String commandUp, String parameterUp, String commandDown, String parameterDown, String commandReset, String parameterReset)
            : base(false, name, displayName, description, groupName, false, commandReset != null)
        {
            this.CommandUp = commandUp;
            this.ParameterUp = parameterUp;
            this.CommandDown = commandDown;
            this.ParameterDown = parameterDown;
            this.CommandReset = commandReset;
            this.ParameterReset = parameterReset;
        }

        public String CommandUp { get; }

        public String ParameterUp { get; }

        public String CommandDown { get; }

        public String ParameterDown { get; }

        public String CommandReset { get; }

        public String ParameterReset { get; }
    }
}
