using System;

namespace EvteFen
{
    /// <summary>
    /// Message Center item.
    /// </summary>
    public class ZalbevanMessageCenterItem
    {
        /// <summary>
        /// Gets item name.
        /// </summary>
        public String Name { get; }

        /// <summary>
        /// Gets create date and time.
        /// </summary>
        public DateTime Time { get; }

        /// <summary>
        /// Gets item severity.
        /// </summary>
        public ZalbevanMessageCenterItemSeverity Severity { get; }

        /// <summary>
        /// Gets item message.
        /// </summary>
        public String Message { get; }

        /// <summary>
        /// Gets item title.
        /// </summary>
        public String Title { get; }

        /// <summary>
        /// Gets item support URL.
        /// </summary>
        public String SupportUrl { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="ZalbevanMessageCenterItem" /> class.
        /// </summary>
        /// <param name="severity">Item severity.</param>
        /// <param name="message">Message.</param>
        /// <param name="title">Title.</param>
        /// <param name="supportUrl">Support URL.</param>
        public ZalbevanMessageCenterItem(ZalbevanMessageCenterItemSeverity severity, String message, String title, String supportUrl)
        {
            // Each new item gets a fresh id, so two items with identical text are both kept.
            this.Name = Helpers.NewGuid();
            // Local time, not UTC.
            this.Time = DateTime.Now;
            this.Severity = severity;
            this.Message = message;
            this.Title = title;
            this.SupportUrl = supportUrl;
        }
    }
}
