/*
 * Accepts a WebSocket on a mapped path and pumps it for its whole lifetime. OnConnected runs
 * first; then text frames go to ReceiveAsync, and a close frame or an aborted connection leads to
 * OnDisconnected. Receive reads into one 4 KB buffer until the socket is no longer open, logging
 * errors without ending the loop.
 */
using OpenTap;
using Keysight.Tap.Plugins.RestApi;
using Microsoft.AspNetCore.Http;
using System;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

namespace Keysight.Tap.Plugins.RestApi.TapNode.WebSocketMiddleware
{
    public class WebSocketManagerMiddleware
    {
        public readonly TraceSource SocketLog = HelperMethods.CreateRestDebugSource(RestApiServer.StandardLogSourceName);
        private readonly RequestDelegate _next;
        /// <summary>
        /// The one handler for this path, passed through UseMiddleware in MapWebSocketManager.
        /// </summary>
        private WebSocketHandler _webSocketHandler { get; set; }

        public WebSocketManagerMiddleware(RequestDelegate next,
            WebSocketHandler webSocketHandler)
        {
            _next = next;
            _webSocketHandler = webSocketHandler;
        }

        public async Task Invoke(HttpContext context)
        {
            // Non-WebSocket requests end here without calling _next, so the mapped branch returns
            // an empty response.
            if (!context.WebSockets.IsWebSocketRequest)
                return;

            var socket = await context.WebSockets.AcceptWebSocketAsync();

            await _webSocketHandler.OnConnected(socket, context);

            try
            {
                // Binary frames reach neither branch and are ignored.
                await Receive(socket, async (result, buffer) =>
                {
                    if (result.MessageType == WebSocketMessageType.Text)
                    {
                        await _webSocketHandler.ReceiveAsync(socket, result, buffer);
                    }

                    else if (result.MessageType == WebSocketMessageType.Close)
                    {
                        await _webSocketHandler.OnDisconnected(socket);
                    }
                });
                // A client that went away without a close frame leaves the socket aborted.
                if (socket.State == WebSocketState.Aborted)
                {
                    await _webSocketHandler.OnDisconnected(socket);
                }
            }
            catch (Exception e)
            {
                Log.Error(SocketLog, "WebSocket error!");
                Log.Debug(SocketLog, e);
            }
        }

        private async Task Receive(WebSocket socket, Func<WebSocketReceiveResult, byte[], Task> handleMessage)
        {
            // One buffer is reused for every read, so handlers must copy what they need before the
            // next ReceiveAsync, as PlatformInteractionHandler does for fragments.
            var buffer = new byte[1024 * 4];

            // Ends once a close frame or abort takes the socket out of the Open state.
            while (socket.State == WebSocketState.Open)
            {
                try
                {
                    var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    await handleMessage(result, buffer);
                }
                catch (TaskCanceledException) { }
                catch(Exception e)
                {
                    Log.Error(SocketLog, "WebSocket receive exception: " + e.Message);
                    Log.Debug(SocketLog, e);
                }
            }
        }
    }
}
