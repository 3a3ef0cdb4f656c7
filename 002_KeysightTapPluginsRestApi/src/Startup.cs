/*
 * Sets up the ASP.NET Core host for the REST API, for both the proxy (TapManager) and the session
 * host types. ConfigureServices registers a trimmed MVC core with JSON and plain-text input, plus
 * the singletons for the current host type. Configure then builds the request pipeline:
 * loopback-only CORS, timing, WebSockets, and the proxy middlewares or the session WebSocket
 * endpoints, with MVC added last. Both methods read RestApiServer.Instance.HostType, so it must be
 * set before the host is built. Unhandled exceptions in the app domain are written to the
 * "Unhandled Exception" log source.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Cors.Infrastructure;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc.Formatters;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using System;
using System.Threading.Tasks;
using OpenTap;
using System.Linq.Expressions;
using OperatingSystem = System.OperatingSystem;
using Keysight.Tap.Plugins.RestApi.TapNode.WebSocketMiddleware;
using Keysight.Tap.Plugins.RestApi.Listeners;
using Keysight.Tap.Plugins.RestApi.TapNode;
using Keysight.Tap.Plugins.RestApi.TapManager;
using Keysight.Tap.Plugins.RestApi.TapManager.Middlewares;

namespace Keysight.Tap.Plugins.RestApi
{
    public class Startup
    {
        private static readonly TraceSource RestLog = HelperMethods.CreateRestDebugSource(RestApiServer.StandardLogSourceName);
        public static readonly TraceSource Unhandled = HelperMethods.CreateRestDebugSource("Unhandled Exception");

        public Startup(IConfiguration configuration)
        {
            Configuration = configuration;
        }

        public IConfiguration Configuration { get; }

        /// <summary>
        /// Set only in TapManager mode, during Configure; it stays null for sessions and before
        /// Configure runs.
        /// </summary>
        public static ProxyEventsMessageHandler ProxyWebSockets { get; private set; }

        // This method gets called by the runtime. Use this method to add services to the container.
        public void ConfigureServices(IServiceCollection services)
        {
            // Configure fetches the WebSocket handlers with GetService, which returns null for
            // types that were never registered, so they must be in the container by this point.
            services.AddWebSocketManager();

            // Make a restrcited api ...
            var mvcBuild = services.AddMvcCore(options =>
            {
                options.InputFormatters.Add(new TextPlainInputFormatter());
            });
            // The set of exposed controllers depends on the host type, so HostType has to be final
            // before services are configured.
            mvcBuild.ConfigureApplicationPartManager(manager => ControllerTypeFeatureProvider.Register(manager, RestApiServer.Instance.HostType));
            mvcBuild.AddFormatterMappings();
            mvcBuild.AddJsonFormatters(settings =>
            {
                settings.MaxDepth = 4002;//2**N - 2 this is the max but its basically infinite for our purposes
            });

            mvcBuild.AddCors(); // maybe not best practice. see https://docs.microsoft.com/en-us/aspnet/core/security/cors?view=aspnetcore-2.1

            // A host type other than Session or TapManager gets neither set of singletons.
            if (RestApiServer.Instance.HostType == RestType.Session)
            {
                // These are session only
                services.AddSingleton<EventListener>();
                services.AddSingleton<ITapSession, TapSession>();
                services.AddSingleton<IResultListener, ApiResultListener>();
            }
            else if (RestApiServer.Instance.HostType == RestType.TapManager)
            {
                // These are proxy only
                services.AddSingleton<IProxyRouter, ProxyRouter>();
            }

            Console.Out.Flush();
        }

        // This method gets called by the runtime. Use this method to configure the HTTP request pipeline.
        public void Configure(IApplicationBuilder app, IHostingEnvironment env, IServiceProvider serviceProvider)
        {
            if (env.IsDevelopment())
            {
                app.UseDeveloperExceptionPage();
            }

            // Only pages served from this machine may call the API from a browser.
            app.UseCors(builder => builder.SetIsOriginAllowed(origin => Uri.TryCreate(origin, UriKind.Absolute, out var uri) && uri.IsLoopback).AllowAnyMethod().AllowAnyHeader());

            // Middleware runs in the order it is registered: the stopwatch wraps everything after
            // it, and UseWebSockets must come before any WebSocket endpoint is mapped.
            app.UseMiddleware<TapManager.Middlewares.StopwatchMiddleware>();
            app.UseWebSockets();

            if(RestApiServer.Instance.HostType == RestType.TapManager)
            {
                // The watchdog and proxy middlewares run ahead of the /proxyevents mapping and the
                // WebSocket proxy.
                app.UseMiddleware<WatchDogMiddleware>();
                app.UseMiddleware<ProxyMiddleware>();

                // Stored before mapping so the static property and the /proxyevents endpoint share
                // one handler instance.
                ProxyWebSockets = serviceProvider.GetService<ProxyEventsMessageHandler>();

                app.MapWebSocketManager("/proxyevents", ProxyWebSockets);

                app.UseMiddleware<WebSocketProxyMiddleware>();
            }
            else if (RestApiServer.Instance.HostType == RestType.Session)
            {
                app.MapWebSocketManager("/events", serviceProvider.GetService<EventsMessageHandler>());
                app.MapWebSocketManager("/results", serviceProvider.GetService<ResultsMessageHandler>());
                app.MapWebSocketManager("/logs", serviceProvider.GetService<TracesMessageHandler>());
                app.MapWebSocketManager("/interactions", serviceProvider.GetService<PlatformInteractionHandler>());
                app.MapWebSocketManager("/monitor", serviceProvider.GetService<MonitorMessageHandler>());
            }

            // The handler is added each time Configure runs, and it is attached to the whole app
            // domain, not only to request threads.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            // Added last, so controllers only see requests that the earlier middlewares pass on.
            app.UseMvc();
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Unhandled.Error($"A critical unhandled error has occured.");
            // If the thrown object is not an Exception, the cast yields null.
            Unhandled.Error(e.ExceptionObject as Exception);
            Unhandled.Flush();
        }
    }

    // Allow Text based input formatter for our api. see https://docs.microsoft.com/en-us/aspnet/core/web-api/advanced/custom-formatters?view=aspnetcore-2.2#add-a-plain-text-formatter
    class TextPlainInputFormatter : TextInputFormatter
    {
        public TextPlainInputFormatter()
        {
            // Lets actions take the raw request body of a text/plain request as a string
            // parameter.
            SupportedMediaTypes.Add("text/plain");
            SupportedEncodings.Add(UTF8EncodingWithoutBOM);
            SupportedEncodings.Add(UTF16EncodingLittleEndian);
        }

        /// <summary>
        /// Only string targets are read; every other type is left to the other input formatters.
        /// </summary>
        protected override bool CanReadType(Type type)
        {
            return type == typeof(string);
        }

        /// <summary>
        /// Reads the whole body into one string with the chosen encoding; an empty body yields an
        /// empty string and still succeeds.
        /// </summary>
        public override async Task<InputFormatterResult> ReadRequestBodyAsync(InputFormatterContext context, System.Text.Encoding encoding)
        {
            string data = null;
            using (var streamReader = context.ReaderFactory(context.HttpContext.Request.Body, encoding))
            {
                data = await streamReader.ReadToEndAsync();
            }
            return InputFormatterResult.Success(data);
        }
    }
}
