// Stand-in for the macOS accessibility server (HIServices AXUIElement): the user interface elements of
// the applications that MacHost runs. A test plays an application by giving it a tree of elements
// (AddApplication); what the program writes into them or asks them to do is kept in MacHost's record.
namespace MacFrameworks
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public sealed class AXElement
    {
        private readonly Dictionary<String, Object> _attributes = new Dictionary<String, Object>();

        private readonly HashSet<String> _settable = new HashSet<String>();

        private readonly List<AXElement> _children = new List<AXElement>();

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

        public IReadOnlyList<AXElement> Children => this._children;

        public String[] Actions { get; set; } = new String[0];

        public AXElement Add(AXElement child)
        {
            child.Parent = this;
            this._children.Add(child);
            return this;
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
                return this._children.ToArray();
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
    }
}
