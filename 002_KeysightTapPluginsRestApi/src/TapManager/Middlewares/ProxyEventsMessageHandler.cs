/*
 * A WebSocket handler for the proxy events connection: each received message is ignored and
 * completes at once; connection bookkeeping is left to the WebSocketHandler base, and ToString
 * names it "Proxy".
 */
using Keysight.Tap.Plugins.RestApi.TapNode.WebSocketMiddleware;
using System.Net.WebSockets;
using System.Threading.Tasks;

namespace Keysight.Tap.Plugins.RestApi.TapManager.Middlewares
{
    public class ProxyEventsMessageHandler : WebSocketHandler
    {
        public ProxyEventsMessageHandler(WebSocketConnectionManager webSocketConnectionManager) : base(webSocketConnectionManager)
        {
        }

        public override async Task ReceiveAsync(WebSocket socket, WebSocketReceiveResult result, byte[] buffer)
        {
            await Task.CompletedTask;
        }

        public override string ToString()
        {
            return "Proxy";
        }
    }
}
