/*
 * Turns a plugin's XML configuration into the object graph held by these properties.
 * TryReadFromAssembly finds the embedded file, loads it into a fresh instance and returns null
 * when it is missing or unreadable. LoadXml walks the root element and fills each section through
 * the static helpers (Attr, Bool, Items, List, ReadPage, ReadLayout, ReadMacro). Each helper turns
 * a missing element or attribute into null or an empty array rather than throwing. ApplyTo then
 * merges the loaded info into a Plugin and registers the commands and adjustments with it.
 */
namespace Zalbevan
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using System.Xml.Linq;

    /// <summary>
    /// A plugin's configuration file (XML): its info, commands and adjustments, macros, layouts
    /// (the fixed round and square pages and one layout per mode) and action texts.
    /// <code>
    /// &lt;PluginConfiguration&gt;
    ///   &lt;PluginInfo Name="" DisplayName="" Description="" Author="" Copyright="" Homepage="" Version=""/&gt;
    ///   &lt;Commands&gt;&lt;Command Name="" DisplayName="" GroupName="" Description="" HasParameter=""/&gt;&lt;/Commands&gt;
    ///   &lt;Adjustments&gt;&lt;Adjustment Name="" DisplayName="" GroupName="" Description="" HasReset=""/&gt;&lt;/Adjustments&gt;
    ///   &lt;MacroCommands User="false"&gt;&lt;MacroCommand Name="" DisplayName="" GroupName="" Modes="a,b"&gt;&lt;Action Name="" Parameter=""/&gt;...
    ///   &lt;MacroAdjustments&gt;&lt;MacroAdjustment ...&gt;&lt;Before|Left|Right|Reset&gt;&lt;Action .../&gt;...
    ///   &lt;RoundPage|SquarePage&gt;&lt;Item Action="" Parameter="" FnAction="" FnParameter=""/&gt;...
    ///   &lt;Layout Mode=""&gt;&lt;Workspace Name="" DisplayName="" TouchPages="" EncoderPages="" WheelPages=""/&gt;
    ///     &lt;TouchPage|EncoderPage Name="" DisplayName=""&gt;&lt;Item Action="" Parameter="" Adjustment="" AdjustmentParameter=""/&gt;...
    ///     &lt;WheelPage Name="" DisplayName="" Template=""&gt;&lt;Parameter Name="" Value=""/&gt;...
    ///   &lt;ActionStrings&gt;&lt;String Action="" Text=""/&gt;...
    /// </code>
    /// </summary>
    public class PluginConfiguration2
    {
        /// <summary>
        /// The name of the configuration file in a plugin's assembly resources or package.
        /// </summary>
        public const String FileName = "PluginConfiguration.xml";

        /// <summary>
        /// Every property starts as an empty object or an empty array, so an instance that was
        /// never loaded yields no nulls here.
        /// </summary>
        public PluginInfo PluginInfo { get; private set; } = new PluginInfo();

        public PluginAction[] Commands { get; private set; } = Array.Empty<PluginAction>();

        public PluginAction[] Adjustments { get; private set; } = Array.Empty<PluginAction>();

        public PluginMacroCollection<PluginMacroCommand> MacroCommands { get; private set; } = new PluginMacroCollection<PluginMacroCommand>();

        public PluginMacroCollection<PluginMacroCommand> UserMacroCommands { get; private set; } = new PluginMacroCollection<PluginMacroCommand>();

        public PluginMacroCollection<PluginMacroAdjustment> MacroAdjustments { get; private set; } = new PluginMacroCollection<PluginMacroAdjustment>();

        public PluginMacroCollection<PluginMacroAdjustment> UserMacroAdjustments { get; private set; } = new PluginMacroCollection<PluginMacroAdjustment>();

        public PluginLayout2FnPage RoundPage { get; private set; } = new PluginLayout2FnPage();

        public PluginLayout2FnPage SquarePage { get; private set; } = new PluginLayout2FnPage();

        public PluginLayout2[] PluginLayouts { get; private set; } = Array.Empty<PluginLayout2>();

        public PluginActionStrings ActionStrings { get; private set; } = new PluginActionStrings();

        /// <summary>
        /// The configuration embedded in a plugin assembly; null when it has none.
        /// </summary>
        public static PluginConfiguration2 TryReadFromAssembly(Assembly assembly)
        {
            // A null or empty result means the assembly has no embedded file matching the
            // configuration file name.
            var resourceName = assembly.FindFile(PluginConfiguration2.FileName);
            if (String.IsNullOrEmpty(resourceName))
            {
                return null;
            }

            // A new instance is needed because LoadXml appends to the macro collections and action
            // strings rather than replacing them, so a reused instance would carry earlier
            // entries.
            var configuration = new PluginConfiguration2();
            if (!configuration.LoadXml(assembly.ReadTextFile(resourceName)))
            {
                Tracer.Warning($"Plugin configuration of {assembly.GetName().Name} cannot be read");
                return null;
            }

            return configuration;
        }

        /// <summary>
        /// Reads the configuration; false (and nothing read) for text that is not a configuration.
        /// </summary>
        public Boolean LoadXml(String xml)
        {
            XElement root;
            try
            {
                // A null text is parsed as an empty string, which throws XmlException and so
                // returns false like any other malformed text.
                root = XDocument.Parse(xml ?? "").Root;
            }
            catch (System.Xml.XmlException ex)
            {
                Tracer.Warning(ex, "Plugin configuration is not valid XML");
                return false;
            }

            // Only the local name is compared, so a namespaced root is accepted. This check runs
            // before any property is assigned, so on false the earlier values stay.
            if (root == null || root.Name.LocalName != "PluginConfiguration")
            {
                return false;
            }

            // When PluginInfo is absent, info is null and Attr gives null for every field, so
            // ApplyTo keeps all of the plugin's own values.
            var info = root.Element("PluginInfo");
            this.PluginInfo = new PluginInfo
            {
                Name = Attr(info, "Name"),
                DisplayName = Attr(info, "DisplayName"),
                Description = Attr(info, "Description"),
                Author = Attr(info, "Author"),
                Copyright = Attr(info, "Copyright"),
                Homepage = Attr(info, "Homepage"),
                Version = Attr(info, "Version"),
            };

            // Elements("Commands") covers every Commands section, so several sections merge in
            // document order. Commands are always built without a reset.
            this.Commands = root.Elements("Commands").Elements("Command")
                .Select(e => new PluginAction(true, Attr(e, "Name"), Attr(e, "DisplayName"), Attr(e, "Description"), Attr(e, "GroupName"), Bool(e, "HasParameter"), false))
                .ToArray();
            this.Adjustments = root.Elements("Adjustments").Elements("Adjustment")
                .Select(e => new PluginAction(false, Attr(e, "Name"), Attr(e, "DisplayName"), Attr(e, "Description"), Attr(e, "GroupName"), Bool(e, "HasParameter"), Bool(e, "HasReset")))
                .ToArray();

            // Bool is true only for text Boolean.TryParse accepts as true, such as "true" or
            // "True". A missing User attribute or User="yes" therefore sends the macros to
            // MacroCommands.
            foreach (var macros in root.Elements("MacroCommands"))
            {
                var target = Bool(macros, "User") ? this.UserMacroCommands : this.MacroCommands;
                foreach (var e in macros.Elements("MacroCommand"))
                {
                    // Only direct Action children are read. A MacroCommand with none gets an empty
                    // Actions array.
                    var macro = new PluginMacroCommand { Actions = Items(e) };
                    ReadMacro(e, macro);
                    target.Add(macro);
                }
            }

            foreach (var macros in root.Elements("MacroAdjustments"))
            {
                var target = Bool(macros, "User") ? this.UserMacroAdjustments : this.MacroAdjustments;
                foreach (var e in macros.Elements("MacroAdjustment"))
                {
                    // A missing Before, Left, Right or Reset child reaches Items as null and
                    // becomes an empty array.
                    var macro = new PluginMacroAdjustment
                    {
                        ActionsBefore = Items(e.Element("Before")),
                        ActionsLeft = Items(e.Element("Left")),
                        ActionsRight = Items(e.Element("Right")),
                        ActionsReset = Items(e.Element("Reset")),
                    };
                    ReadMacro(e, macro);
                    target.Add(macro);
                }
            }

            // A missing page element still yields a page with null names and empty arrays, never a
            // null page.
            this.RoundPage = ReadPage(root.Element("RoundPage"));
            this.SquarePage = ReadPage(root.Element("SquarePage"));
            this.PluginLayouts = root.Elements("Layout").Select(ReadLayout).ToArray();

            // Adding an action name that is already present replaces its earlier text, so the last
            // String for an action wins.
            foreach (var e in root.Elements("ActionStrings").Elements("String"))
            {
                this.ActionStrings.Add(Attr(e, "Action"), Attr(e, "Text"));
            }

            return true;
        }

        /// <summary>
        /// Gives the plugin the configuration's info (where the plugin has none) and its actions.
        /// </summary>
        internal void ApplyTo(Plugin plugin)
        {
            // Name and the other ??= fields keep the plugin's value and take the configuration's
            // only where the plugin has null. DisplayName runs the other way: the configuration's
            // value wins whenever it is non-null.
            plugin.Info.Name ??= this.PluginInfo.Name;
            plugin.Info.DisplayName = this.PluginInfo.DisplayName ?? plugin.Info.DisplayName;
            plugin.Info.Description ??= this.PluginInfo.Description;
            plugin.Info.Author ??= this.PluginInfo.Author;
            plugin.Info.Copyright ??= this.PluginInfo.Copyright;
            plugin.Info.Homepage ??= this.PluginInfo.Homepage;
            plugin.Info.Version ??= this.PluginInfo.Version;
            // The commands are passed ahead of the adjustments, in one sequence.
            plugin.AddActions(this.Commands.Concat(this.Adjustments), false);
        }

        /// <summary>
        /// A workspace names its pages through comma lists. The pages themselves are the TouchPage,
        /// EncoderPage and WheelPage elements of the same Layout.
        /// </summary>
        private static PluginLayout2 ReadLayout(XElement e) => new PluginLayout2
        {
            PluginModeName = Attr(e, "Mode"),
            Workspaces = e.Elements("Workspace").Select(w => new PluginLayout2Workspace
            {
                Name = Attr(w, "Name"),
                DisplayName = Attr(w, "DisplayName"),
                TouchPages = List(w, "TouchPages"),
                EncoderPages = List(w, "EncoderPages"),
                WheelPages = List(w, "WheelPages"),
            }).ToArray(),
            TouchPages = e.Elements("TouchPage").Select(ReadPage).ToArray(),
            EncoderPages = e.Elements("EncoderPage").Select(ReadPage).ToArray(),
            WheelPages = e.Elements("WheelPage").Select(w => new PluginLayout2WheelPage
            {
                Name = Attr(w, "Name"),
                DisplayName = Attr(w, "DisplayName"),
                TemplateName = Attr(w, "Template"),
                Parameters = w.Elements("Parameter").Select(p => new KeyValuePair<String, String>(Attr(p, "Name"), Attr(p, "Value"))).ToArray(),
            }).ToArray(),
        };

        private static PluginLayout2FnPage ReadPage(XElement e)
        {
            // The three arrays are parallel, with one entry per Item at the same index. For
            // example, Item Action="A" with no FnAction gives Commands[0] = A, CommandsFn[0] =
            // null and Adjustments[0] = null. ItemsCount relies on this alignment.
            var items = e?.Elements("Item").ToArray() ?? Array.Empty<XElement>();
            return new PluginLayout2FnPage
            {
                Name = Attr(e, "Name"),
                DisplayName = Attr(e, "DisplayName"),
                Commands = items.Select(i => PageItem(i, "Action", "Parameter")).ToArray(),
                CommandsFn = items.Select(i => PageItem(i, "FnAction", "FnParameter")).ToArray(),
                Adjustments = items.Select(i => PageItem(i, "Adjustment", "AdjustmentParameter")).ToArray(),
            };
        }

        /// <summary>
        /// The property pattern matches any non-null value. Action="" therefore still yields an
        /// item with an empty name, and only a missing attribute gives null.
        /// </summary>
        private static PluginLayout2PageItem PageItem(XElement e, String actionAttribute, String parameterAttribute)
            => Attr(e, actionAttribute) is { } action ? new PluginLayout2PageItem(action, Attr(e, parameterAttribute)) : null;

        private static void ReadMacro(XElement e, PluginMacroAction macro)
        {
            macro.Value = Attr(e, "Name");
            // When DisplayName is absent, the macro's name is shown instead.
            macro.DisplayName = Attr(e, "DisplayName") ?? macro.Value;
            macro.GroupName = Attr(e, "GroupName");
            // Modes=" a, ,b" gives ["a", "b"]. A missing Modes gives null rather than an empty
            // array, unlike List.
            macro.ModeNames = Attr(e, "Modes")?.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // The Os value is matched case-insensitively. A missing or unknown value leaves
            // SupportedOs at its default of All.
            if (Enum.TryParse<ZalbevanOperatingSystem>(Attr(e, "Os"), true, out var os))
            {
                macro.SupportedOs = os;
            }
        }

        /// <summary>
        /// A null element, such as an absent Before, yields an empty array.
        /// </summary>
        private static PluginActionItem[] Items(XElement e) => e?.Elements("Action").Select(a => new PluginActionItem(Attr(a, "Name"), Attr(a, "Parameter"))).ToArray() ?? Array.Empty<PluginActionItem>();

        /// <summary>
        /// "p1, p2,,p3 " gives ["p1", "p2", "p3"]. A missing attribute gives an empty array.
        /// </summary>
        private static String[] List(XElement e, String name) => Attr(e, name)?.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) ?? Array.Empty<String>();

        /// <summary>
        /// A null element or a missing attribute both give null, which lets callers chain lookups
        /// without checks.
        /// </summary>
        private static String Attr(XElement e, String name) => e?.Attribute(name)?.Value;

        /// <summary>
        /// Unparsable or missing text counts as false.
        /// </summary>
        private static Boolean Bool(XElement e, String name) => Boolean.TryParse(Attr(e, name), out var value) && value;
    }
}
