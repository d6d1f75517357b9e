namespace Zalbevan
{
    using System;

    /// <summary>
    /// Raises an event without waiting for its handlers (delegates have no BeginInvoke of their
    /// own on this runtime): each handler runs on the thread pool, as with Helpers.BeginInvoke.
    /// </summary>
    public static class EventHandlerExtensions
    {
        public static void BeginInvoke<T>(this EventHandler<T> handler, Object sender, T e) => Helpers.BeginInvoke(handler, sender, e);

        public static void BeginInvoke(this EventHandler handler, Object sender, EventArgs e) => Helpers.BeginInvoke(handler, sender, e);
    }
}
