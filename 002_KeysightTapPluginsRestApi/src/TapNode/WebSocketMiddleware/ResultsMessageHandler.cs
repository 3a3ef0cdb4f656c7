/*
 * Keeps a list of results sockets whose clients connected with the query "data=true"; any other
 * connection is passed on to the base handler without being added. The list is copied and replaced
 * under a lock on every change, so a reader holding the old reference sees a stable list. Client
 * messages are ignored.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace Keysight.Tap.Plugins.RestApi.TapNode.WebSocketMiddleware
{ 
    public class ResultsMessageHandler : WebSocketHandler
    {
        /// <summary>
        /// Only sockets that asked for result data; read by code that sends results.
        /// </summary>
        internal List<WebSocket> SendResultsWebSockets = new List<WebSocket>();
        readonly object lockObject = new object();
        
        public ResultsMessageHandler(WebSocketConnectionManager webSocketConnectionManager) : base(webSocketConnectionManager)
        {
        }
        
        public override async Task ReceiveAsync(WebSocket socket, WebSocketReceiveResult result, byte[] buffer)
        {
            // Messages received from the client
            await Task.CompletedTask;
        }

        public override Task OnConnected(WebSocket socket, HttpContext context)
        {
            // For example, "?data=true" adds the socket, while "?data=false" or no query only
            // registers the connection.
            if (context.Request.Query.ContainsKey("data") && context.Request.Query["data"] == "true")
            {
                // The list is replaced, never changed, so a send can walk it while sockets come and go.
                lock (lockObject)
                    SendResultsWebSockets = new List<WebSocket>(SendResultsWebSockets) { socket };
            }
            
            return base.OnConnected(socket, context);
        }

        public override Task OnDisconnected(WebSocket socket)
        {
            lock (lockObject)
            {
                var webSocketToRemove = SendResultsWebSockets.FirstOrDefault(s => s == socket);

                if (webSocketToRemove != null)
                {
                    // Builds a new list instead of removing in place, for the same reason as in
                    // OnConnected.
                    SendResultsWebSockets = SendResultsWebSockets.Where(s => s != webSocketToRemove).ToList();
                }
            }
            
            return base.OnDisconnected(socket);
        }
        public override string ToString()
        {
            return "Results";
        }
    }
}
