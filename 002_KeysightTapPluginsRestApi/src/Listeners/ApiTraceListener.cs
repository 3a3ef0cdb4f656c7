/*
 * Forwards OpenTAP log events to the trace web-socket handler as one JSON message per event. Each
 * event is reflected into a fresh data object and serialized with one serializer that all events
 * share.
 */
using System.Collections.Generic;
using Keysight.Tap.Plugins.RestApi.TapNode.WebSocketMiddleware;
using OpenTap.Diagnostic;
using Tap.Plugins.ObjectModel;
using Tap.Plugins.ObjectModel.Serializers;

namespace Keysight.Tap.Plugins.RestApi.Listeners
{
    /// <summary>
    /// Sends each log event, as JSON, to the /logs clients.
    /// </summary>
    public class ApiTraceListener : ILogListener
    {
        private readonly TracesMessageHandler _handler;
        private readonly JsonSerializer _serializer = new JsonSerializer();

        public ApiTraceListener(TracesMessageHandler handler)
        {
            _handler = handler;
        }

        public void EventsLogged(IEnumerable<Event> events)
        {
            foreach (var logEvent in events)
            {
                DataObject dataObject = new DObject();
                AdapterEngine.Reflect(ref dataObject, logEvent);
                _handler.SendTrace(_serializer.Serialize(dataObject));
            }
        }

        /// <summary>
        /// Nothing is buffered, because each event is sent as it arrives, so there is nothing to
        /// flush.
        /// </summary>
        public void Flush()
        {
        }
    }
}
