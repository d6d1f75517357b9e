using System;
using System.Collections.Generic;

using JetBrains.Annotations;

namespace EvteFen
{
    using EvteFen = global::Zalbevan.EvteFen;
    /// <summary>
    /// Message Center service.
    /// </summary>
    [PublicAPI]
    public class ZalbevanMessageCenter : EvteFenManagerBase
    {
        /// <summary>
        /// New item added event.
        /// </summary>
        public event EventHandler<ZalbevanMessageCenterItemAddedEventArgs> ItemAdded;
        
        /// <summary>
        /// Keyed by each item's Name, which is also the id AddItem returns and RemoveItem takes.
        /// </summary>
        private readonly ConcurrentDictionaryNoCase<ZalbevanMessageCenterItem> _items = new ConcurrentDictionaryNoCase<ZalbevanMessageCenterItem>();

        /// <summary>
        /// Initializes a new instance of the <see cref="ZalbevanMessageCenter" /> class.
        /// </summary>
        /// <param name="nativeApi">The native API.</param>
        /// <param name="evteFen">The evtefen.</param>
        public ZalbevanMessageCenter(INativeApi nativeApi, EvteFen evteFen) : base(nativeApi, evteFen)
        {
        }

        /// <summary>
        /// Gets the message center items.
        /// </summary>
        public IEnumerable<ZalbevanMessageCenterItem> GetItems()
        {
            return this._items.Values;
        }

        /// <summary>
        /// Clear all items.
        /// </summary>
        public void Clear()
        {
            this._items.Clear();
            // Count is read after Clear, so an item added concurrently in between shows up here.
            Tracer.Trace($"{this.GetType().FullName}.Clear: Cleared; Count:{this._items.Count}");
        }

        /// <summary>
        /// Add item to Message Center.
        /// </summary>
        /// <param name="severity">Item severity.</param>
        /// <param name="message">Message.</param>
        /// <param name="title">Title.</param>
        /// <param name="supportUrl">Support URL.</param>
        /// <returns>(String) <see langword="null"/> if item was not added (probably was added before).</returns>
        public String AddItem(ZalbevanMessageCenterItemSeverity severity, String message, String title, String supportUrl = null)
        {
            // Only the message is required; title and supportUrl may be null or empty.
            message.CheckNullOrEmptyArgument(nameof(message));

            var item = new ZalbevanMessageCenterItem(severity, message, title, supportUrl);

            // TryAdd fails only when the key is already present, and then the caller gets null and
            // no event is raised.
            var added = this._items.TryAdd(item.Name, item);
            Tracer.Trace($"{this.GetType().FullName}.AddItem: Name:{item.Name}, Message:{item.Message.GetExtract()}, Added:{added}; Count:{this._items.Count}");

            if (added)
            {
                // Raised synchronously after the item is stored, so handlers already see it in
                // GetItems. A handler exception reaches the AddItem caller, but the item stays
                // added.
                this.ItemAdded?.Invoke(this, new ZalbevanMessageCenterItemAddedEventArgs(item));
                return item.Name;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Remove item from Message Center.
        /// </summary>
        /// <param name="name">Item name.</param>
        /// <returns><see langword="true"/> if succeeded.</returns>
        public Boolean RemoveItem(String name)
        {
            name.CheckNullOrEmptyArgument(nameof(name));

            var notExist = !this._items.ContainsKey(name);
            // item stays null when the name was absent, hence the null-conditional access in the
            // trace.
            this._items.TryRemove(name, out var item);
            Tracer.Trace($@"{this.GetType().FullName}.RemoveItem: Name:{name}, Message:{item?.Message.GetExtract()}, NotExist:{notExist}; Count:{this._items.Count}");

            return !notExist;
        }
    }
}
