/*
 * Broadcasts test plan and settings change notices to every client of the events handler, as a
 * JSON object whose Event field names the change.
 */
using Keysight.Tap.Plugins.RestApi.TapNode.WebSocketMiddleware;
using Tap.Plugins.ObjectModel;
using Tap.Plugins.ObjectModel.Serializers;

namespace Keysight.Tap.Plugins.RestApi.Listeners
{
    /// <summary>
    /// Tells the /events clients that the test plan or the settings changed.
    /// </summary>
    public class EventListener
    {
        private readonly EventsMessageHandler _eventsMessageHandler;

        public EventListener(EventsMessageHandler eventsMessageHandler)
        {
            _eventsMessageHandler = eventsMessageHandler;
        }

        public void TestPlanChanged()
        {
            Send("TestPlanChanged");
        }

        public void SettingsChanged()
        {
            Send("SettingsChanged");
        }

        private void Send(string eventName)
        {
            var message = new JsonSerializer().Serialize(new DObject { ["Event"] = new DValue(eventName) });
            // Blocks the caller until the send to all clients finishes; a failed send surfaces
            // here as an AggregateException.
            _eventsMessageHandler.SendMessageToAllAsync(message).Wait();
        }
    }
}
