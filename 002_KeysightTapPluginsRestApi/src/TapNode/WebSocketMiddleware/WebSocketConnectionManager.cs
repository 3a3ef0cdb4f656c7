/*
 * Keeps open WebSockets in a concurrent map, each under a fresh GUID string, and looks them up by
 * id or by socket. Removing a socket takes it out of the map first. It then sends a normal close
 * frame if the socket can still send, and ignores a WebSocketException.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

namespace Keysight.Tap.Plugins.RestApi.TapNode.WebSocketMiddleware
{
    /// <summary>
    /// The connected sockets of one handler, each under an id of its own.
    /// </summary>
    public class WebSocketConnectionManager
    {
        private readonly ConcurrentDictionary<string, WebSocket> _sockets = new ConcurrentDictionary<string, WebSocket>();

        public WebSocket GetSocketById(string id)
        {
            // The null check is needed because ConcurrentDictionary throws on a null key.
            return id != null && _sockets.TryGetValue(id, out var socket) ? socket : null;
        }

        public ICollection<WebSocket> GetAll()
        {
            return _sockets.Values.ToList();
        }

        public string GetId(WebSocket socket)
        {
            // Scans every entry. A socket not in the map gives the default pair, whose Key is
            // null.
            return _sockets.FirstOrDefault(p => p.Value == socket).Key;
        }

        public Task AddSocket(WebSocket socket)
        {
            // The same socket added twice gets two ids.
            _sockets.TryAdd(Guid.NewGuid().ToString(), socket);
            return Task.CompletedTask;
        }

        public async Task RemoveSocket(string id)
        {
            if (id != null && _sockets.TryRemove(id, out var socket))
                await Close(socket);
        }

        /// <summary>
        /// Closes every socket.
        /// </summary>
        public void Shutdown()
        {
            // Copies the keys before removing any, and waits five seconds at most. Closes still
            // running then are not awaited.
            Task.WhenAll(_sockets.Keys.ToList().Select(RemoveSocket)).Wait(TimeSpan.FromSeconds(5));
        }

        private static async Task Close(WebSocket socket)
        {
            try
            {
                if (socket.State == WebSocketState.Open || socket.State == WebSocketState.CloseReceived)
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "Closed by the server", CancellationToken.None);
            }
            catch (WebSocketException)
            {
                // The peer is already gone.
            }
        }
    }
}
