/*
 * WebSocket handler that discards every incoming message and keeps the base class's connection
 * tracking and sending; its ToString text "Events" labels the base class's connection log lines.
 */
using System;
using System.Net.WebSockets;
using System.Threading.Tasks;

namespace Keysight.Tap.Plugins.RestApi.TapNode.WebSocketMiddleware
{
    public class EventsMessageHandler : WebSocketHandler
    {

        public EventsMessageHandler(WebSocketConnectionManager webSocketConnectionManager) : base(webSocketConnectionManager)
        {

        }

        public async override Task ReceiveAsync(WebSocket socket, WebSocketReceiveResult result, byte[] buffer)
        {
            await Task.CompletedTask;
        }

        public override string ToString()
        {
            return "Events";
        }
    }
}
