/*
 * Hosts the REST API session server inside the test process on a free loopback port, configured
 * through the same Startup class. Tests can reach it over HTTP and web sockets and can also
 * inspect its services directly. The constructor cleans settings and switches the shared
 * RestApiServer instance into session mode before the host is built, so each host starts the same
 * way. Receive and ReceiveUntil read text messages from any socket with a timeout, returning null
 * on close or timeout.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Keysight.Tap.Plugins.RestApi;
using Keysight.Tap.Plugins.RestApi.TapNode;
using Microsoft.AspNetCore.Hosting;

namespace RestApi.Tests
{
    /// <summary>
    /// A session host built the way RestApiServer.Start builds it, less the licence check.
    /// </summary>
    public sealed class SessionHost : IDisposable
    {
        public readonly int Port = TapProcess.FreePort();
        public readonly IWebHost Host;
        public readonly HttpClient Client = new HttpClient();
        public string Url => $"http://127.0.0.1:{Port}";

        public SessionHost()
        {
            TestSetup.CleanSettings();
            RestApiServer.Instance.HostType = RestType.Session;
            Host = new WebHostBuilder()
                .SuppressStatusMessages(true)
                .UseShutdownTimeout(TimeSpan.FromSeconds(5))
                .UseKestrel()
                .UseContentRoot(Directory.GetCurrentDirectory())
                .UseStartup<Startup>()
                .UseUrls(Url)
                .Build();
            Host.Start();
            Client.BaseAddress = new Uri(Url);
        }

        public TapSession Session => (TapSession)Host.Services.GetService(typeof(ITapSession));

        public string Get(string path) => Client.GetStringAsync(path).Result;

        public HttpResponseMessage Send(HttpMethod method, string path, string body = null, string mediaType = "application/json")
        {
            var request = new HttpRequestMessage(method, path);
            if (body != null) request.Content = new StringContent(body, Encoding.UTF8, mediaType);
            return Client.SendAsync(request).Result;
        }

        public ClientWebSocket Connect(string path)
        {
            var socket = new ClientWebSocket();
            socket.ConnectAsync(new Uri($"ws://127.0.0.1:{Port}{path}"), CancellationToken.None).Wait();
            return socket;
        }

        /// <summary> The next text message, or null after the timeout. </summary>
        public static string Receive(WebSocket socket, int timeoutMs = 10000)
        {
            // 64 KiB per read; a longer message arrives over several reads, joined until
            // EndOfMessage.
            var buffer = new byte[1 << 16];
            var text = new StringBuilder();
            using var cancel = new CancellationTokenSource(timeoutMs);
            try
            {
                while (true)
                {
                    // Cancellation at the timeout makes .Result throw an AggregateException,
                    // turned into null below, the same answer as a close frame.
                    var result = socket.ReceiveAsync(new ArraySegment<byte>(buffer), cancel.Token).Result;
                    if (result.MessageType == WebSocketMessageType.Close) return null;
                    text.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));
                    if (result.EndOfMessage) return text.ToString();
                }
            }
            catch (AggregateException)
            {
                return null;
            }
        }

        /// <summary> Receives until a message holds the text, or null after the timeout. </summary>
        public static string ReceiveUntil(WebSocket socket, string text, int timeoutMs = 10000)
        {
            var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (DateTime.UtcNow < end)
            {
                // All reads share one deadline and each gets the time still left, at least 1 ms:
                // with 10000 ms and 3000 ms spent on non-matching messages, the next read may wait
                // 7000 ms.
                var message = Receive(socket, (int)Math.Max(1, (end - DateTime.UtcNow).TotalMilliseconds));
                // A timeout or close ends the search at once.
                if (message == null) return null;
                if (message.Contains(text)) return message;
            }
            return null;
        }

        public void Dispose()
        {
            // Waits up to 10 s for a graceful stop, then disposes either way.
            Host.StopAsync().Wait(TimeSpan.FromSeconds(10));
            Host.Dispose();
        }
    }
}
