/*
 * Rebuilds an incoming request for a session's server, sends it through one shared HttpClient, and
 * streams the answer back into the current response.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace Keysight.Tap.Plugins.RestApi.TapManager
{
    /// <summary>
    /// Forwards a request to a session.
    /// </summary>
    public interface IProxyRouter
    {
        Task StandardProxy(HttpContext context, string url);
    }

    /// <summary>
    /// Sends the request on to the session at url (address:port) with its method, path, query,
    /// headers and body, and copies the session's status, headers and body into the response.
    /// </summary>
    public class ProxyRouter : IProxyRouter
    {
        /// <summary>
        /// Dropped in both directions: HttpClient then sets Host from the session url, and each
        /// side's own connection handles transfer encoding and connection control.
        /// </summary>
        private static readonly string[] NotForwardedHeaders = { "Host", "Transfer-Encoding", "Connection" };

        /// <summary>
        /// There is no timeout, so long calls such as waiting for a run to end are not cut off;
        /// only the client aborting the request cancels it.
        /// </summary>
        private readonly HttpClient _httpClient = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        public async Task StandardProxy(HttpContext context, string url)
        {
            var request = context.Request;
            var message = new HttpRequestMessage(new HttpMethod(request.Method),
                $"http://{url}{request.PathBase}{request.Path}{request.QueryString}");

            // A body is attached only when there is a length or chunked encoding, so requests
            // without a body carry no content.
            if (request.ContentLength > 0 || request.Headers.ContainsKey("Transfer-Encoding"))
                message.Content = new StreamContent(request.Body);

            foreach (var header in request.Headers.Where(h => !NotForwardedHeaders.Contains(h.Key, StringComparer.OrdinalIgnoreCase)))
            {
                // Headers that the request rejects, such as Content-Type, are content headers;
                // they go on the content when there is any.
                if (!message.Headers.TryAddWithoutValidation(header.Key, header.Value.ToArray()))
                    message.Content?.Headers.TryAddWithoutValidation(header.Key, header.Value.ToArray());
            }

            // ResponseHeadersRead returns as soon as headers arrive, so the body is streamed
            // rather than buffered first.
            using (var response = await _httpClient.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, context.RequestAborted))
            {
                context.Response.StatusCode = (int)response.StatusCode;
                foreach (var header in response.Headers.Concat(response.Content.Headers)
                    .Where(h => !NotForwardedHeaders.Contains(h.Key, StringComparer.OrdinalIgnoreCase)))
                {
                    context.Response.Headers[header.Key] = header.Value.ToArray();
                }
                await response.Content.CopyToAsync(context.Response.Body);
            }
        }
    }
}
