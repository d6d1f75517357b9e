// Stand-in for the macOS accessibility server (HIServices AXUIElement): the user interface elements of
// the applications that MacHost runs. A test plays an application by giving it a tree of elements
// (AddApplication), a run by a tree file (ReadTree); what the program writes into them or asks them to do
// is kept in MacHost's record. An element may have panels, of which one is shown: a key press posted
// while its application is in front shows the panel of that shortcut.
namespace MacFrameworks
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text.Json;

    using AppKit;

    using CoreGraphics;

    public sealed class AXElement
    {
        private readonly Dictionary<String, Object> _attributes = new Dictionary<String, Object>();

        private readonly HashSet<String> _settable = new HashSet<String>();

        private readonly List<AXElement> _children = new List<AXElement>();

        private readonly List<(String Name, UInt16 KeyCode, CGEventFlags Flags, AXElement[] Children)> _panels = new List<(String, UInt16, CGEventFlags, AXElement[])>();

        private Int32 _shownPanel;

        private Int32 _panelsAt;

        public AXElement(String role, String title = null, String identifier = null, String description = null)
        {
            this._attributes["AXRole"] = role;
            if (title != null)
            {
                this._attributes["AXTitle"] = title;
            }

            if (identifier != null)
            {
                this._attributes["AXIdentifier"] = identifier;
            }

            if (description != null)
            {
                this._attributes["AXDescription"] = description;
            }
        }

        public AXElement Parent { get; private set; }

        /// <summary>Its own children, with those of the panel shown where the panels were added.</summary>
        public IReadOnlyList<AXElement> Children
        {
            get
            {
                lock (this._panels)
                {
                    return this._panels.Count == 0 ? this._children
                        : this._children.Take(this._panelsAt).Concat(this._panels[this._shownPanel].Children).Concat(this._children.Skip(this._panelsAt)).ToList();
                }
            }
        }

        public String[] Actions { get; set; } = new String[0];

        public AXElement Add(AXElement child)
        {
            child.Parent = this;
            this._children.Add(child);
            return this;
        }

        /// <summary>
        /// A panel of children, shown by the key (a virtual key code with its modifier flags) after the children added
        /// before the first panel; the first is shown at the start.
        /// </summary>
        public AXElement AddPanel(String name, UInt16 keyCode, CGEventFlags flags, params AXElement[] children)
        {
            foreach (var child in children)
            {
                child.Parent = this;
            }

            lock (this._panels)
            {
                this._panelsAt = this._panels.Count == 0 ? this._children.Count : this._panelsAt;
                this._panels.Add((name, keyCode, flags, children));
            }

            return this;
        }

        /// <summary>Shows the panel of the key, here or below; false when none has it.</summary>
        internal Boolean PressKey(UInt16 keyCode, CGEventFlags flags)
        {
            lock (this._panels)
            {
                var panel = this._panels.FindIndex(p => p.KeyCode == keyCode && p.Flags == flags);
                if (panel >= 0)
                {
                    this._shownPanel = panel;
                    MacHost.Record("AXPanel", $"{this} {this._panels[panel].Name}");
                    return true;
                }
            }

            return this.Children.Any(child => child.PressKey(keyCode, flags));
        }

        /// <summary>An attribute (a String, a Boolean, a number or an element); settable ones can be written by the program.</summary>
        public AXElement Set(String attribute, Object value, Boolean settable = false)
        {
            lock (this._attributes)
            {
                this._attributes[attribute] = value;
                if (settable)
                {
                    this._settable.Add(attribute);
                }
            }

            return this;
        }

        public Object Get(String attribute)
        {
            if (attribute == "AXChildren")
            {
                return this.Children.ToArray();
            }

            if (attribute == "AXParent")
            {
                return this.Parent;
            }

            lock (this._attributes)
            {
                return this._attributes.TryGetValue(attribute, out var value) ? value : null;
            }
        }

        public String[] AttributeNames
        {
            get
            {
                lock (this._attributes)
                {
                    return this._attributes.Keys.Concat(new[] { "AXChildren", "AXParent" }).ToArray();
                }
            }
        }

        public Boolean IsSettable(String attribute)
        {
            lock (this._attributes)
            {
                return this._settable.Contains(attribute);
            }
        }

        public override String ToString() => $"{this.Get("AXRole")} \"{this.Get("AXTitle") ?? this.Get("AXIdentifier") ?? this.Get("AXDescription")}\"";
    }

    public static class MacAccessibility
    {
        private static readonly Dictionary<Int32, AXElement> _applications = new Dictionary<Int32, AXElement>();

        /// <summary>The application element of a running process, with its windows as children.</summary>
        public static AXElement AddApplication(Int32 processId, AXElement application)
        {
            lock (_applications)
            {
                _applications[processId] = application;
            }

            return application;
        }

        public static AXElement GetApplication(Int32 processId)
        {
            lock (_applications)
            {
                return _applications.TryGetValue(processId, out var application) ? application : null;
            }
        }

        /// <summary>A key pressed on the keyboard goes to the application in front.</summary>
        internal static void PressKey(UInt16 keyCode, CGEventFlags flags)
            => GetApplication(NSWorkspace.SharedWorkspace.FrontmostApplication.ProcessIdentifier)?.PressKey(keyCode, flags & (CGEventFlags.Shift | CGEventFlags.Control | CGEventFlags.Alternate | CGEventFlags.Command));

        /// <summary>
        /// A tree of elements from a JSON file (comments allowed): each element has "role" and may have "title",
        /// "identifier", "description", "attributes" and "settable" (objects of attribute values: text, true/false,
        /// numbers), "actions" (names) and "children": elements, and where the panels' children go, one entry
        /// { "panels": [...] }, each panel with "name", "keycode", "flags" (CGEventFlags names, e.g. "Command, Alternate")
        /// and "children".
        /// </summary>
        public static AXElement ReadTree(String path)
        {
            using (var document = JsonDocument.Parse(File.ReadAllText(path), new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true }))
            {
                return ReadElement(document.RootElement);
            }
        }

        private static AXElement ReadElement(JsonElement json)
        {
            String text(String name) => json.TryGetProperty(name, out var value) ? value.GetString() : null;
            IEnumerable<JsonElement> items(JsonElement parent, String name) => parent.TryGetProperty(name, out var value) ? value.EnumerateArray() : Enumerable.Empty<JsonElement>();
            IEnumerable<JsonProperty> properties(String name) => json.TryGetProperty(name, out var value) ? value.EnumerateObject() : Enumerable.Empty<JsonProperty>();

            var element = new AXElement(text("role"), text("title"), text("identifier"), text("description"));
            foreach (var attribute in properties("attributes").Select(a => (a, false)).Concat(properties("settable").Select(a => (a, true))))
            {
                var value = attribute.a.Value;
                element.Set(attribute.a.Name, value.ValueKind switch
                {
                    JsonValueKind.String => value.GetString(),
                    JsonValueKind.Number => value.TryGetInt32(out var number) ? number : value.GetDouble(),
                    _ => value.GetBoolean(),
                }, attribute.Item2);
            }

            element.Actions = items(json, "actions").Select(action => action.GetString()).ToArray();
            foreach (var child in items(json, "children"))
            {
                if (!child.TryGetProperty("panels", out _))
                {
                    element.Add(ReadElement(child));
                }

                foreach (var panel in items(child, "panels"))
                {
                    element.AddPanel(panel.GetProperty("name").GetString(), panel.GetProperty("keycode").GetUInt16(), Enum.Parse<CGEventFlags>(panel.GetProperty("flags").GetString()),
                                     items(panel, "children").Select(ReadElement).ToArray());
                }
            }

            return element;
        }
    }
}
