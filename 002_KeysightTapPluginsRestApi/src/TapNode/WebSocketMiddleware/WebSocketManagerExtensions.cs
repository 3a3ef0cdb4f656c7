/*
 * Sets up dependency injection and routing for the WebSocket handlers: each exported type whose
 * direct base is WebSocketHandler becomes a singleton, and each path is mapped to the middleware
 * with one handler instance.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using System.Reflection;

namespace Keysight.Tap.Plugins.RestApi.TapNode.WebSocketMiddleware
{
    public static class WebSocketManagerExtensions
    {
        public static IServiceCollection AddWebSocketManager(this IServiceCollection services)
        {
            // Transient, so each resolution creates a new connection manager.
            services.AddTransient<WebSocketConnectionManager>();

            foreach (var type in typeof(WebSocketManagerExtensions).Assembly.ExportedTypes)
            {
                // Matches only direct subclasses; a type deriving from a subclass is not
                // registered.
                if (type.GetTypeInfo().BaseType == typeof(WebSocketHandler))
                    services.AddSingleton(type);
            }
            return services;
        }

        public static IApplicationBuilder MapWebSocketManager(
        this IApplicationBuilder app,
        PathString path,
        WebSocketHandler handler)
        {
            return app.Map(path, (_app) => _app.UseMiddleware<WebSocketManagerMiddleware>(handler));
        }
    }
}
