namespace Zalbevan
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// One action a macro runs: an action name with its parameter.
    /// </summary>
    public class PluginActionItem
    {
        public PluginActionItem(String name, String parameter)
        {
            this.Name = name;
            this.Parameter = parameter;
        }

        public String Name { get; }

        public String Parameter { get; }
    }

    /// <summary>
    /// A macro a plugin's configuration declares (Value is its name).
    /// </summary>
    public abstract class PluginMacroAction
    {
        public String Value { get; set; }

        public String DisplayName { get; set; }

        public String GroupName { get; set; }

        public Boolean IsCommand { get; protected set; }

        public ZalbevanOperatingSystem SupportedOs { get; set; } = ZalbevanOperatingSystem.All;

        public String[] ModeNames { get; set; }
    }

    public class PluginMacroCommand : PluginMacroAction
    {
        public PluginMacroCommand()
        {
            this.IsCommand = true;
        }

        public PluginActionItem[] Actions { get; set; } = Array.Empty<PluginActionItem>();
    }

    /// <summary>
    /// A macro adjustment: actions before turning, per step left and right, and on reset.
    /// </summary>
    public class PluginMacroAdjustment : PluginMacroAction
    {
        public PluginActionItem[] ActionsBefore { get; set; } = Array.Empty<PluginActionItem>();

        public PluginActionItem[] ActionsLeft { get; set; } = Array.Empty<PluginActionItem>();

        public PluginActionItem[] ActionsRight { get; set; } = Array.Empty<PluginActionItem>();

        public PluginActionItem[] ActionsReset { get; set; } = Array.Empty<PluginActionItem>();
    }

    /// <summary>
    /// The macros of one kind in a configuration.
    /// </summary>
    public class PluginMacroCollection<T> where T : PluginMacroAction
    {
        private readonly List<T> _macros = new List<T>();

        public void Add(T macro) => this._macros.Add(macro);

        public T[] GetParameters() => this._macros.ToArray();
    }

    public class PluginLayout2PageItem
    {
        public PluginLayout2PageItem(String actionName, String actionParameter)
        {
            this.ActionName = actionName;
            this.ActionParameter = actionParameter;
        }

        public String ActionName { get; }

        public String ActionParameter { get; }
    }

    /// <summary>
    /// A page of a layout: its controls' actions by position (commands; adjustments on encoder
    /// pages; the Fn layer on the fixed pages).
    /// </summary>
    public class PluginLayout2FnPage
    {
        public String Name { get; set; }

        public String DisplayName { get; set; }

        public PluginLayout2PageItem[] Commands { get; set; } = Array.Empty<PluginLayout2PageItem>();

        public PluginLayout2PageItem[] CommandsFn { get; set; } = Array.Empty<PluginLayout2PageItem>();

        public PluginLayout2PageItem[] Adjustments { get; set; } = Array.Empty<PluginLayout2PageItem>();

        public Int32 ItemsCount => Math.Max(this.Commands.Length, Math.Max(this.CommandsFn.Length, this.Adjustments.Length));
    }

    public class PluginLayout2WheelPage
    {
        public String Name { get; set; }

        public String DisplayName { get; set; }

        public String TemplateName { get; set; }

        public KeyValuePair<String, String>[] Parameters { get; set; } = Array.Empty<KeyValuePair<String, String>>();
    }

    public class PluginLayout2Workspace
    {
        public String Name { get; set; }

        public String DisplayName { get; set; }

        public String[] TouchPages { get; set; } = Array.Empty<String>();

        public String[] EncoderPages { get; set; } = Array.Empty<String>();

        public String[] WheelPages { get; set; } = Array.Empty<String>();
    }

    /// <summary>
    /// The layout of one plugin mode: its workspaces and the pages they show.
    /// </summary>
    public class PluginLayout2
    {
        public String PluginModeName { get; set; }

        public PluginLayout2Workspace[] Workspaces { get; set; } = Array.Empty<PluginLayout2Workspace>();

        public PluginLayout2FnPage[] TouchPages { get; set; } = Array.Empty<PluginLayout2FnPage>();

        public PluginLayout2FnPage[] EncoderPages { get; set; } = Array.Empty<PluginLayout2FnPage>();

        public PluginLayout2WheelPage[] WheelPages { get; set; } = Array.Empty<PluginLayout2WheelPage>();
    }

    public class PluginActionStringResource
    {
        public PluginActionStringResource(String text) => this.Text = text;

        public String Text { get; }
    }

    /// <summary>
    /// Texts a configuration gives for actions (display names by action name).
    /// </summary>
    public class PluginActionStrings
    {
        private readonly DictionaryNoCase<String> _texts = new DictionaryNoCase<String>();

        public void Add(String actionName, String text) => this._texts[actionName] = text;

        public IEnumerable<KeyValuePair<String, PluginActionStringResource>> AsEnumerable(PluginImageSize imageSize)
            => this._texts.Select(t => new KeyValuePair<String, PluginActionStringResource>(t.Key, new PluginActionStringResource(t.Value))).ToArray();
    }
}
