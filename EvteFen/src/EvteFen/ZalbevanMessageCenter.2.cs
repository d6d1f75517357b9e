/*
 * Holds message-center items keyed by their generated name and lets callers add, list, remove and
 * clear them. AddItem builds the item and stores it; only when storing succeeds does it raise
 * ItemAdded with that item and return its name.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Generic;

    public class ZalbevanMessageCenter : EvteFenManagerBase
    {
        public event EventHandler<ZalbevanMessageCenterItemAddedEventArgs> ItemAdded;

        private readonly ConcurrentDictionaryNoCase<ZalbevanMessageCenterItem> _items = new ConcurrentDictionaryNoCase<ZalbevanMessageCenterItem>();

        public ZalbevanMessageCenter(INativeApi nativeApi, EvteFen evteFen)
            : base(nativeApi, evteFen)
        { }

        public IEnumerable<ZalbevanMessageCenterItem> GetItems() => this._items.Values;

        public void Clear()
        {
            this._items.Clear();
            Tracer.Trace($@"Cleared message center list. ItemCount: {this._items.Count}");
        }

        public String AddItem(ZalbevanMessageCenterItemSeverity severity, String message, String title, String supportUrl)
        {
            // Only the message must be non-empty; title and supportUrl pass through unchecked.
            message.CheckNullOrEmptyArgument(nameof(message));
            var item = new ZalbevanMessageCenterItem(severity, message, title, supportUrl);
            // The key is the item's own newly generated name; a failed add returns null and raises
            // no event.
            var added = this._items.TryAdd(item.Name, item);
            Tracer.Trace($@"Added message center item. Name: {item.Name}, Succeeded: {added}, ItemCount: {this._items.Count}");

            if (added)
            {
                // Copying the handler first keeps a concurrent unsubscribe from clearing it
                // between the null check and the call.
                var handler = this.ItemAdded;
                handler?.Invoke(this, new ZalbevanMessageCenterItemAddedEventArgs(item));
                return item.Name;
            }

            return null;
        }

        public Boolean RemoveItem(String name)
        {
            name.CheckNullOrEmptyArgument(nameof(name));
            Tracer.Trace($@"Removing message center item. ExistingItemCount: {this._items.Count}");
            // The returned flag comes from this presence check taken before removal, not from the
            // TryRemove result.
            var removed = this._items.ContainsKey(name);
            this._items.TryRemove(name, out _);
            Tracer.Trace($@"Removed message center item. Succeeded: {removed}, Name: {name}.");
            return removed;
        }
    }
}
