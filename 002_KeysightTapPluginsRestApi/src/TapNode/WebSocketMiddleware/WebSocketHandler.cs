/*
 * Base class for WebSocket endpoints. Each instance adds itself to the static Handlers list in its
 * constructor, so ShutdownWebsockets shuts down the connection manager of every handler created.
 * Connecting and disconnecting delegate to the manager and log the connection count, labelled by
 * the subclass's ToString. Sending skips sockets that are not open, sends UTF-8 text as one
 * complete frame, and logs failures instead of throwing, so a broadcast through Task.WhenAll
 * completes even when one socket fails.
 */
using Microsoft.AspNetCore.Http;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading.Tasks;
using OpenTap;

namespace Keysight.Tap.Plugins.RestApi.TapNode.WebSocketMiddleware
{
    public abstract class WebSocketHandler
    {
        public abstract Task ReceiveAsync(WebSocket socket, WebSocketReceiveResult result, byte[] buffer);
        public static List<WebSocketHandler> Handlers = new List<WebSocketHandler>();
        protected WebSocketConnectionManager WebSocketConnectionManager { get; set; }
        public readonly TraceSource SocketLog = HelperMethods.CreateRestDebugSource(RestApiServer.StandardLogSourceName);

        public WebSocketHandler(WebSocketConnectionManager webSocketConnectionManager)
        {
            WebSocketConnectionManager = webSocketConnectionManager;
            Handlers.Add(this);
        }

        public void Close()
        {
            WebSocketConnectionManager.Shutdown();
        }

        public static void ShutdownWebsockets()
        {
            foreach(var handler in Handlers)
            {
                handler.Close();
            }
        }

        public virtual async Task OnConnected(WebSocket socket, HttpContext context)
        {
            await WebSocketConnectionManager.AddSocket(socket);
            Log.Debug(SocketLog, $"WebSocket connected to {this.ToString()} ({WebSocketConnectionManager.GetAll().Count} connections)");
        }

        public virtual async Task OnDisconnected(WebSocket socket)
        {
            // The socket's id is looked up in the manager first, because removal is keyed by id.
            await WebSocketConnectionManager.RemoveSocket(WebSocketConnectionManager.GetId(socket));
            Log.Debug(SocketLog, $"WebSocket disconnected to {this.ToString()} ({WebSocketConnectionManager.GetAll().Count} connections)");

        }

        public async Task SendMessageAsync(WebSocket socket, string message)
        {
            // Sockets that are not open are skipped silently; the state can still change before
            // SendAsync, and the catch below handles that case.
            if(socket.State != WebSocketState.Open)
            {
                return;
            }
            try
            {
                await socket.SendAsync(buffer: new ArraySegment<byte>(array: Encoding.UTF8.GetBytes(message)), messageType: WebSocketMessageType.Text, endOfMessage: true, cancellationToken: System.Threading.CancellationToken.None);
            }
            catch (Exception e)
            {
                // Only a short message is logged at error level; the exception details go to the
                // debug level.
                Log.Error(SocketLog, "Error in Websocket SendMessage");
                Log.Debug(SocketLog, e);
            }
        }

        public async Task SendMessageAsync(string socketId, string message)
        {
            await SendMessageAsync(WebSocketConnectionManager.GetSocketById(socketId), message);
        }

        public async Task SendMessageToAllAsync(string message)
        {
            // Sends to all open sockets concurrently and completes when the slowest send
            // completes.
            await Task.WhenAll(WebSocketConnectionManager.GetAll().Where(s => s.State == WebSocketState.Open).Select(p => SendMessageAsync(p, message)));
        }

        public async Task SendMessageToListAsync(List<WebSocket> websockets, string message)
        {
            await Task.WhenAll(websockets.Where(s => s.State == WebSocketState.Open).Select(p => SendMessageAsync(p, message)));
        }

    }
}
