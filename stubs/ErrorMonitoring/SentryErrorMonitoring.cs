// Stand-in for the error monitoring service (crash and error reports, breadcrumbs and scope data that the
// service sends to its error-monitoring cloud). Nothing leaves the machine: the reports are written to the
// service log, and breadcrumbs and context are kept in memory for the next report.
namespace EvteFen
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public static class SentryErrorMonitoring
    {
        private const Int32 MaxBreadcrumbs = 100;

        private static readonly Object Lock = new Object();
        private static readonly Queue<String> Breadcrumbs = new Queue<String>();
        private static readonly Dictionary<String, Object> Contexts = new Dictionary<String, Object>();

        public static void AddBreadcrumb(String message, String type, String[] data)
            => Add($"[{type}] {message}{FormatPairs(data)}");

        public static void AddBreadcrumbWarning(String message, String category, params String[] data)
            => Add($"[warning] {category}: {message}{FormatPairs(data)}");

        public static void UpdateContext(String name, Object context)
        {
            lock (Lock)
            {
                Contexts[name] = context;
            }
        }

        public static void UpdateGlobalScopeDeviceData(IEnumerable<Dictionary<String, Object>> devices)
            => UpdateContext("devices", devices?.ToList());

        public static Guid CaptureFatalException(Exception exception, String pluginName = null, IDictionary<String, String> tags = null,
            IDictionary<String, Object> extras = null, String message = null, IEnumerable<String> attachments = null, Boolean flush = true)
        {
            var eventId = Guid.NewGuid();
            var tagText = tags == null ? "" : " " + String.Join(", ", tags.Select(t => $"{t.Key}={t.Value}"));
            var attachmentText = attachments == null ? "" : " attachments: " + String.Join(", ", attachments);
            Tracer.Error(exception, $"Error report {eventId} (kept on this machine){(pluginName == null ? "" : " plugin " + pluginName)}{tagText}{(message == null ? "" : " " + message)}{attachmentText}; {BreadcrumbSummary()}");
            return eventId;
        }

        public static void ReportPluginInstallationFailure(String operation, String packageName, String pluginName, ZalbevanErrorCodes errorCode,
            String errorMessage, Exception exception, String publisher)
        {
            var text = $"Plugin {operation} failed: package {packageName}, plugin {pluginName}, publisher {publisher}, error {errorCode}: {errorMessage}";
            if (exception != null)
            {
                Tracer.Error(exception, text);
            }
            else
            {
                Tracer.Error(text);
            }
        }

        /// <summary>Operating-system crash reports of the service's processes; this machine keeps none.</summary>
        public static void CheckAndReportOsCrashReports()
        {
        }

        public static void Flush()
        {
        }

        private static void Add(String breadcrumb)
        {
            lock (Lock)
            {
                Breadcrumbs.Enqueue($"{DateTime.UtcNow:O} {breadcrumb}");
                while (Breadcrumbs.Count > MaxBreadcrumbs)
                {
                    Breadcrumbs.Dequeue();
                }
            }
        }

        private static String BreadcrumbSummary()
        {
            lock (Lock)
            {
                return $"{Breadcrumbs.Count} breadcrumbs, contexts: {String.Join(", ", Contexts.Keys)}";
            }
        }

        private static String FormatPairs(String[] data)
        {
            if (data == null || data.Length == 0)
            {
                return "";
            }

            var pairs = new List<String>();
            for (var i = 0; i + 1 < data.Length; i += 2)
            {
                pairs.Add($"{data[i]}={data[i + 1]}");
            }

            return " (" + String.Join(", ", pairs) + ")";
        }
    }
}
