/*
 * An immutable record of one message-center entry. At construction it is stamped with a new name
 * from Helpers.NewGuid and the creation time, and the other values are stored as given.
 */
namespace EvteFen
{
    using System;

    public class ZalbevanMessageCenterItem
    {
        private readonly String _name;
        private readonly DateTime _time;
        private readonly ZalbevanMessageCenterItemSeverity _severity;
        private readonly String _message;
        private readonly String _title;
        private readonly String _supportUrl;

        public String Name => this._name;

        public DateTime Time => this._time;

        public ZalbevanMessageCenterItemSeverity Severity => this._severity;

        public String Message => this._message;

        public String Title => this._title;

        public String SupportUrl => this._supportUrl;

        public ZalbevanMessageCenterItem(ZalbevanMessageCenterItemSeverity severity, String message, String title, String supportUrl)
        {
            // This name is the key the message center stores the item under and removes it by.
            this._name = Helpers.NewGuid();
            // Local time, not UTC, so the value follows the machine's time zone.
            this._time = DateTime.Now;
            this._severity = severity;
            this._message = message;
            this._title = title;
            this._supportUrl = supportUrl;
        }
    }
}
