/*
 * Streams OpenTAP log output to clients. The first instance creates a single ApiTraceListener
 * bound to itself and registers it with the log system; the listener then calls SendTrace. Sockets
 * are added to and removed from a static list under a static lock, and SendTrace sends to a
 * snapshot of that list.
 */
using Keysight.Tap.Plugins.RestApi.Listeners;
using Microsoft.AspNetCore.Http;
using OpenTap;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Threading.Tasks;

namespace Keysight.Tap.Plugins.RestApi.TapNode.WebSocketMiddleware
{
    public class TracesMessageHandler : WebSocketHandler
    {
        /// <summary>
        /// Static, so every instance shares the same set of log subscribers.
        /// </summary>
        private static readonly List<WebSocket> TraceWebSockets = new List<WebSocket>();
        /// <summary>
        /// Created once by the first constructor call, and later instances reuse it.
        /// </summary>
        static ApiTraceListener apiTraceListener;
        public void SendTrace(string trace)
        {
            List<WebSocket> sockets;
            lock (lockObject)
                sockets = TraceWebSockets.ToList();
            // Blocks the logging thread until the trace has been sent to every socket in the
            // snapshot.
            SendMessageToListAsync(sockets, trace).Wait();
        }

        static readonly object lockObject = new object();

        public TracesMessageHandler(WebSocketConnectionManager webSocketConnectionManager) : base(webSocketConnectionManager)
        {
            if (apiTraceListener == null)
            {
                apiTraceListener = new ApiTraceListener(this);
                Log.AddListener(apiTraceListener);
            }
        }

        public override async Task ReceiveAsync(WebSocket socket, WebSocketReceiveResult result, byte[] buffer)
        {
            // Messages received from the client
            await Task.CompletedTask;
        }

        public override async Task OnConnected(WebSocket socket, HttpContext context)
        {
            await base.OnConnected(socket, context);
            lock (lockObject)
            {
                TraceWebSockets.Add(socket);
            }
        }

        public override async Task OnDisconnected(WebSocket socket)
        {
            lock (lockObject)
            {
                TraceWebSockets.Remove(socket);
            }
            await base.OnDisconnected(socket);
        }
        public override string ToString()
        {
            return "Logs";
        }
    }
}
