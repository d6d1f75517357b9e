using System;

namespace EvteFen
{
    /// <summary>
    /// Event occures when new Message Center item was added.
    /// </summary>
    public class ZalbevanMessageCenterItemAddedEventArgs : EventArgs
    {
        /// <summary>
        /// Gets added item.
        /// </summary>
        public ZalbevanMessageCenterItem Item { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="ZalbevanMessageCenterItemAddedEventArgs" /> class.
        /// </summary>
        /// <param name="item">Added item.</param>
        public ZalbevanMessageCenterItemAddedEventArgs(ZalbevanMessageCenterItem item)
        {
            // This is the same instance held by the message center, not a copy.
            this.Item = item;
        }
    }
}
