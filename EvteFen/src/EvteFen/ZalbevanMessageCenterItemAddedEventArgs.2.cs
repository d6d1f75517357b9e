/*
 * Carries the newly stored item to ItemAdded subscribers, exposing it read-only through Item.
 */
namespace EvteFen
{
    using System;

    public class ZalbevanMessageCenterItemAddedEventArgs : EventArgs
    {
        private readonly ZalbevanMessageCenterItem _item;

        public ZalbevanMessageCenterItem Item => this._item;

        public ZalbevanMessageCenterItemAddedEventArgs(ZalbevanMessageCenterItem item)
        {
            this._item = item;
        }
    }
}
