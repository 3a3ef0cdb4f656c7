/*
 * Forwards any HTTP request that carries an "id" header to the session that id names, through the
 * injected IProxyRouter. Requests without the header pass on to the next middleware unchanged. An
 * id that TapSessionManager does not know gets a plain-text 404. A TaskCanceledException thrown
 * while proxying is logged and not rethrown.
 */
using Microsoft.AspNetCore.Http;
using OpenTap;
using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Keysight.Tap.Plugins.RestApi.TapManager.Middlewares
{
    public class ProxyMiddleware
    {
        private readonly RequestDelegate _next;
        private readonly HttpClient _httpClient;
        private IProxyRouter _proxyRouter;

        private static readonly TraceSource RestLog = HelperMethods.CreateRestDebugSource(RestApiServer.StandardLogSourceName);

        public ProxyMiddleware(RequestDelegate next, IProxyRouter proxyRouter)
        {
            _next = next;
            _proxyRouter = proxyRouter;
            _httpClient = new HttpClient
            {
                Timeout = Timeout.InfiniteTimeSpan
            };
        }

        public async Task Invoke(HttpContext context)
        {
            if(!context.Request.Headers.TryGetValue("id", out var id))
            {
                await _next.Invoke(context);
                return;
            }

            // Only the first value of the "id" header is used to find the session.
            var url = TapSessionManager.Instance.GetSessionUrl(id.FirstOrDefault());
            if (url == null)
            {
                await ReturnRequest(context, "No Session found with ID specified in header", StatusCodes.Status404NotFound);
                return;
            }

            try
            {
                await _proxyRouter.StandardProxy(context, url);
            }
            catch (TaskCanceledException ex)
            {
                // The cancellation is only logged, so the response is left in whatever state the
                // router reached.
                Log.Error(RestLog, $"Request was cancelled. (Session: {url}). Exception:");
                Log.Error(RestLog, ex);
            }
        }

        /// <summary>
        /// Writes the message as the plain-text body; the status defaults to 200 when none is
        /// given.
        /// </summary>
        private async Task ReturnRequest(HttpContext context, string message, int statusCode = StatusCodes.Status200OK)
        {
            context.Response.StatusCode = statusCode;
            context.Response.ContentLength = message.Length;
            await context.Response.WriteAsync(message);
        }
    }
}
