/*
 * Relays WebSocket connections from clients to a session's own WebSocket endpoint. The session is
 * picked by the "id" query parameter; the other query parameters, the path and most request
 * headers are passed on. The middleware connects to the session first and only then accepts the
 * client, so the client gets the subprotocol the session chose, and a failed connection can still
 * be answered with a plain 400. Two PumpWebSocket loops then copy frames in each direction until
 * both sides have closed. Non-WebSocket requests go to the next middleware.
 */
using Microsoft.AspNetCore.Http;
using OpenTap;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

namespace Keysight.Tap.Plugins.RestApi.TapManager.Middlewares
{
    public class WebSocketProxyMiddleware
    {
        /// <summary>
        /// These are all headers that is not to be forwarded from the client to the session.
        /// </summary>
        private static readonly string[] NotForwardedWebSocketHeaders = new[] {
            "Connection", "Host", "Upgrade", "Sec-WebSocket-Key", "Sec-WebSocket-Version"
        };

        private static readonly TraceSource RestLog = HelperMethods.CreateRestDebugSource(RestApiServer.StandardLogSourceName);

        private readonly RequestDelegate _next;

        /// <summary>
        /// 4 Kb
        /// </summary>
        private const int DefaultWebSocketBufferSize = 4096;

        public WebSocketProxyMiddleware(RequestDelegate next)
        {
            // A null next delegate is rejected at construction.
            _next = next ?? throw new ArgumentNullException(nameof(next));
        }

        public Task Invoke(HttpContext context)
        {
            if (context.WebSockets.IsWebSocketRequest == false)
                return _next.Invoke(context);

            return HandleWebSocketRequest(context);
        }

        private async Task HandleWebSocketRequest(HttpContext context)
        {
            try
            {
                using (var sessionSocket = new ClientWebSocket())
                {
                    // Handshake headers are left out because ClientWebSocket makes its own;
                    // headers that WebHeaderCollection marks as restricted are skipped too.
                    foreach (var pair in context.Request.Headers)
                    {
                        if (NotForwardedWebSocketHeaders.Contains(pair.Key, StringComparer.OrdinalIgnoreCase)) continue;
                        if (WebHeaderCollection.IsRestricted(pair.Key) == false)
                            sessionSocket.Options.SetRequestHeader(pair.Key, pair.Value);
                    }

                    var queryStrings = context.Request.Query;

                    // These 400 responses are sent before any WebSocket is accepted, so the client
                    // gets an ordinary HTTP reply.
                    if(!queryStrings.ContainsKey("id"))
                    {
                        context.Response.StatusCode = StatusCodes.Status400BadRequest;
                        return;
                    }

                    string sessionId = queryStrings["id"];
                    var url = TapSessionManager.Instance.GetSessionUrl(sessionId);

                    if (url == null)
                    {
                        context.Response.StatusCode = StatusCodes.Status400BadRequest;
                        return;
                    }

                    var nextQueries = new Dictionary<string, Microsoft.Extensions.Primitives.StringValues>();
                    // The session id is dropped case-insensitively. For example, ?ID=7&x=2
                    // forwards only ?x=2.
                    foreach(var query in queryStrings.Where(s => s.Key.ToLower() != "id"))
                    {
                        nextQueries.Add(query.Key, query.Value);
                    }

                    string queryString = GenerateQueryString(nextQueries);

                    string uriString = $"ws://{url}{context.Request.PathBase}{context.Request.Path}{queryString}";
                    Log.Debug(RestLog, $"WebSocket connection to session '{url}'. Redirect URI: {uriString}");

                    try
                    {
                        // A refused connection gives 400. If the client aborts the request during
                        // the connect, the resulting cancellation reaches the outer catch and is
                        // only logged.
                        await sessionSocket.ConnectAsync(new Uri(uriString), context.RequestAborted);
                    }
                    catch (WebSocketException)
                    {
                        context.Response.StatusCode = StatusCodes.Status400BadRequest;
                        return;
                    }

                    // The client is accepted with the subprotocol the session negotiated, so both
                    // ends speak the same protocol.
                    using (var clientSocket = await context.WebSockets.AcceptWebSocketAsync(sessionSocket.SubProtocol))
                    {
                        // Both directions run at once and the call ends only when both pumps
                        // return; CancellationToken.None means they stop only on close or a
                        // receive error.
                        await Task.WhenAll(
                            PumpWebSocket(sessionSocket, clientSocket, CancellationToken.None),
                            PumpWebSocket(clientSocket, sessionSocket, CancellationToken.None, true));
                    }

                    Log.Debug(RestLog, $"WebSocket disconnected to '{sessionId}'. Redirect URI: {uriString}");
                }
            }
            catch(Exception ex)
            {
                Log.Error(RestLog, "WebSocket error!");
                Log.Error(RestLog, ex);
            }


        }

        /// <summary>
        /// A key with several values is joined by commas, and keys and values are escaped. For
        /// example, {a:["1","2"], b:"x&amp;y"} gives "?a=1%2C2&amp;b=x%26y".
        /// </summary>
        private string GenerateQueryString(Dictionary<string, Microsoft.Extensions.Primitives.StringValues> queryStrings)
        {
            // An empty dictionary gives "" so the URI gets no dangling "?".
            if (queryStrings.Count == 0)
            {
                return "";
            }

            var queryString = "?";

            foreach (var query in queryStrings)
            {
                queryString += $"{Uri.EscapeDataString(query.Key)}={Uri.EscapeDataString(query.Value)}&";
            }

            // Drops the trailing "&" left by the loop.
            queryString = queryString.Substring(0, queryString.Length - 1);

            return queryString;
        }

        /// <summary>
        /// Copies frames in 4 KB chunks and passes EndOfMessage through, so a larger message
        /// crosses as several frames and stays one message on the other side.
        /// </summary>
        private async Task PumpWebSocket(WebSocket source, WebSocket destination, CancellationToken cancellationToken, bool sourceIsClient = false)
        {
            var buffer = new byte[DefaultWebSocketBufferSize];
            var sourceName = sourceIsClient ? "client" : "session";
            while (true)
            {
                WebSocketReceiveResult result;
                try
                {
                    result = await source.ReceiveAsync(new ArraySegment<byte>(buffer), cancellationToken);
                }
                catch (Exception ex)
                {
                    Log.Error(RestLog, $"Exception at 'ReceiveAsync' in the {sourceName} Websocket with the exception message: '{ex.Message}'");
                    // A failed receive closes the destination's output with EndpointUnavailable,
                    // which lets the opposite pump finish too.
                    await destination.CloseOutputAsync(WebSocketCloseStatus.EndpointUnavailable, null, cancellationToken);
                    return;
                }

                if (result.MessageType == WebSocketMessageType.Close)
                {
                    // The source's close status and description are passed on, unless the
                    // destination has already aborted.
                    if (destination.State != WebSocketState.Aborted)
                    {
                        await destination.CloseOutputAsync(source.CloseStatus.Value, source.CloseStatusDescription, cancellationToken);
                    }
                    return;
                }
                
                try
                {
                    // A failed send is logged and the loop goes on receiving.
                    await destination.SendAsync(new ArraySegment<byte>(buffer, 0, result.Count), result.MessageType, result.EndOfMessage, cancellationToken);
                }
                catch(Exception ex)
                {
                    Log.Debug(RestLog, $"WebSocket exception. 'SendAsync'. Source is {sourceName}");
                    Log.Error(RestLog, ex);
                }
            }
        }
    }
}
