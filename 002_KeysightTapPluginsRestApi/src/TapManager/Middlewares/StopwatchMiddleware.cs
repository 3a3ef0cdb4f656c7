/*
 * Times every non-WebSocket request through the rest of the pipeline and logs the duration with
 * the HTTP method and path. An exception thrown further down is logged to the "Internal Server
 * Error" source and turned into a 500 response with a plain-text body. WebSocket requests skip
 * both the timing and the error handling.
 */
using Microsoft.AspNetCore.Http;
using OpenTap;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using TraceSource = OpenTap.TraceSource;

namespace Keysight.Tap.Plugins.RestApi.TapManager.Middlewares
{
    public class StopwatchMiddleware
    {
        private readonly RequestDelegate _next; 

        private static readonly TraceSource TimerLog = HelperMethods.CreateRestDebugSource("REST-API Timer");
        private static readonly TraceSource ExceptionLog = Log.CreateSource("Internal Server Error");

        public StopwatchMiddleware(RequestDelegate next)
        {
            _next = next;
        }

        public async Task InvokeAsync(HttpContext context)
        {
            // WebSocket requests does not need to be checked.
            if (context.WebSockets.IsWebSocketRequest)
            {
                await _next.Invoke(context);
                return;
            }
            Stopwatch watch = Stopwatch.StartNew();
            try
            {
                await _next.Invoke(context);
            }
            catch (Exception ex)
            {
                Log.Error(ExceptionLog, ex);
                context.Response.StatusCode = StatusCodes.Status500InternalServerError;

                // Failures while writing the error body are swallowed, so the handler itself never
                // throws back into the server.
                using (var writer = new StreamWriter(context.Response.Body))
                {
                    try
                    {
                        writer.WriteLine("Internal Server Error");
                        writer.Flush();
                        return;
                    }
                    catch
                    {
                        return;
                    }
                }
            }
            finally
            {
                // The finally block also runs after the returns in the catch, so failed requests
                // get their duration logged as well.
                Log.Debug(TimerLog, watch, $"Endpoint request duration. {context.Request.Method} {context.Request.Path}");
            }
        }
    }
}
