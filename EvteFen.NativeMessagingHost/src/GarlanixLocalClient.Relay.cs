namespace EvteFen
{
    using System;
    using System.Text;

    using Newtonsoft.Json.Linq;

    public sealed partial class GarlanixLocalClient
    {
        /// <summary>
        /// Relays one browser message to the service: the frame's JSON is read as a request and sent to the
        /// client's channel (the browser's web-extension channel). Text that is not a request is logged and
        /// dropped.
        /// </summary>
        public Boolean SendToService(Byte[] message)
        {
            if (_isTerminating || message == null || message.Length == 0)
            {
                return false;
            }

            if (!TryDeserializeMessage(Encoding.UTF8.GetString(message), out ZalbevanMessageRequest request) || request == null)
            {
                Log.Error("[GarlanixLocalClient.SendToService] Browser message is not a request - dropped");
                return false;
            }

            if (!base.SendMessage(request))
            {
                Log.Error($"[GarlanixLocalClient.SendToService] Sending '{request.Name}' to the service failed");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Undoes one level of escaping of a message that arrived as escaped JSON: a JSON string literal gives its
        /// content, otherwise escaped quotes and backslashes are unescaped. Null when there was nothing to undo.
        /// </summary>
        private static String ProcessEscapedJson(String messageString)
        {
            var trimmed = messageString?.Trim();
            if (String.IsNullOrEmpty(trimmed))
            {
                return null;
            }

            if (trimmed.Length >= 2 && trimmed[0] == '"' && trimmed[trimmed.Length - 1] == '"')
            {
                try
                {
                    return JToken.Parse(trimmed).Value<String>();
                }
                catch (Newtonsoft.Json.JsonException)
                {
                    trimmed = trimmed.Substring(1, trimmed.Length - 2);
                }
            }

            var unescaped = trimmed.Replace("\\\"", "\"").Replace("\\\\", "\\");
            return unescaped == messageString ? null : unescaped;
        }
    }
}
