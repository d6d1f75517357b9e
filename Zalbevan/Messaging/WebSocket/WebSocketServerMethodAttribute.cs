namespace Zalbevan
{
    using System;
    using System.Runtime.CompilerServices;

    /// <summary>Marks a method a websocket server calls for requests of the attribute's name (by default the method's own name).</summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = false)]
    public sealed class WebSocketServerMethodAttribute : Attribute
    {
        public WebSocketServerMethodAttribute([CallerMemberName] String name = null) => this.Name = name;

        public String Name { get; }
    }
}
