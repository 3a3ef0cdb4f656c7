using System.Net.WebSockets;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;


namespace Keysight.Tap.Plugins.RestApi.TapNode.WebSocketMiddleware
{
    public class MonitorMessageHandler :WebSocketHandler
    {

        public MonitorMessageHandler(WebSocketConnectionManager webSocketConnectionManager):base(webSocketConnectionManager)
        {

        }

        // Defining the behavior to perform when a web socket is connected
        public async override Task OnConnected(WebSocket socket, HttpContext context)
        {
            await WebSocketConnectionManager.AddSocket(socket);
        }

        // Defining the behavior to perform when a web socket is closed
        public async override Task OnDisconnected(WebSocket socket)
        {
            await WebSocketConnectionManager.RemoveSocket(WebSocketConnectionManager.GetId(socket));
        }

        /// <summary>
        /// Monitor clients only receive messages, so incoming data is ignored.
        /// </summary>
        public async override Task ReceiveAsync(WebSocket socket, WebSocketReceiveResult result, byte[] buffer)
        {
            await Task.CompletedTask;
        }

        public override string ToString()
        {
            return "Monitor";
        }

    }
}
