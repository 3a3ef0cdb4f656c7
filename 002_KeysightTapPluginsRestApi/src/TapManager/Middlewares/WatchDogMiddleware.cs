/*
 * Keeps sessions alive only while clients keep calling: a request with a "watchdog" header
 * (milliseconds) restarts a one-shot timer for its session. The timer is set after the rest of the
 * pipeline has run. For POST /session the new session's id comes from HttpContext.Items["Id"],
 * placed there further down the pipeline; every other request uses its "id" header. WatchDog keeps
 * one timer per session id. A value of 0 cancels the timer, and when a timer fires the session is
 * stopped through TapSessionManager.
 */
using Microsoft.AspNetCore.Http;
using OpenTap;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Keysight.Tap.Plugins.RestApi.TapManager.Middlewares
{
    public class WatchDogMiddleware
    {
        private readonly RequestDelegate _next;
        private readonly WatchDog WatchDog;

        public WatchDogMiddleware(RequestDelegate next, IServiceProvider serviceProvider)
        {
            _next = next;
            WatchDog = new WatchDog(serviceProvider);
        }

        public async Task InvokeAsync(HttpContext context)
        {
            if(context.WebSockets.IsWebSocketRequest)
            {
                await _next.Invoke(context);
                return;
            }

            // Runs the request first, so a session created by POST /session already has its id in
            // Items, and the countdown starts when the request ends.
            await _next.Invoke(context);

            if(context.Request.Headers.ContainsKey("watchdog"))
            {
                var path = context.Request.Path;

                // StartsWithSegments matches "/session" and "/session/…" but not "/sessions".
                if (context.Request.Method == "POST" && path.StartsWithSegments(new PathString("/session")))
                {
                    // Only the first header value is parsed; a non-integer value leaves the
                    // existing timer untouched.
                    if(context.Request.Headers.TryGetValue("watchdog", out var watchdog) && int.TryParse(watchdog.First().ToString(), out var watchdogtime))
                    {
                        context.Items.TryGetValue("Id", out var id);

                        if (id == null)
                        {
                            // No session Id back from server.
                            return;
                        }

                        WatchDog.SetTimer(watchdogtime, id as string);
                    }
                }
                else
                {
                    // For example, headers id: abc and watchdog: 30000 restart session abc's
                    // countdown at 30 seconds from now.
                    if(context.Request.Headers.TryGetValue("id", out var id) && context.Request.Headers.TryGetValue("watchdog", out var watchdog) && int.TryParse(watchdog.First().ToString(), out var watchtime))
                    {
                        WatchDog.SetTimer(watchtime, id);
                    }
                }
            }
        }


    }

    internal class WatchDog
    {

        private static readonly TraceSource WatchDogLog = HelperMethods.CreateRestDebugSource("WatchDog");

        readonly TapSessionManager TapSessionManager;
        readonly ProxyRouter ProxyRouter;
        /// <summary>
        /// Keyed by session id, so each session has at most one live timer.
        /// </summary>
        private ConcurrentDictionary<string, Timer> watchDogTimers = new ConcurrentDictionary<string, Timer>();

        public WatchDog(IServiceProvider serviceProvider)
        {
            TapSessionManager = TapSessionManager.Instance;
            ProxyRouter = (ProxyRouter)serviceProvider.GetService(typeof(IProxyRouter));
        }

        /// <summary>
        /// Any existing timer for the session is stopped and disposed first, so each call replaces
        /// the countdown and never adds a second one.
        /// </summary>
        internal void SetTimer(int watchDogTimerValue, string sessionId)
        {
            Log.Debug(WatchDogLog, $"Watchdog timer set for session {sessionId}. Timeout is {watchDogTimerValue} ms");

            if (watchDogTimers.ContainsKey(sessionId))
            {
                if (watchDogTimers.TryRemove(sessionId, out var timer))
                {
                    timer.Change(Timeout.Infinite, Timeout.Infinite);
                    timer.Dispose();
                }
            }

            if (watchDogTimerValue == 0)
            {
                Log.Debug(WatchDogLog, $"Disabled Watchdog timer for session {sessionId}.");
                return;
            }

            // The period is Timeout.Infinite, so the timer fires once after watchDogTimerValue
            // milliseconds unless it is reset first.
            Timer watchDogTimer = new Timer(new TimerCallback(TimerTask), sessionId, watchDogTimerValue, Timeout.Infinite);
            // A timer that a concurrent request added meanwhile is replaced and disposed.
            watchDogTimers.AddOrUpdate(sessionId, watchDogTimer, (key, oldTimer) => { oldTimer.Dispose(); return watchDogTimer; });
        }

        /// <summary>
        /// Runs on a thread-pool thread. It drops the session's timer entry, does nothing if the
        /// session is already gone, and otherwise stops it. Exceptions from StopSession are logged
        /// here because nothing else would catch them on this thread.
        /// </summary>
        private void TimerTask(object timerState)
        {
            string id = timerState as string;
            if (watchDogTimers.TryRemove(id, out var timer))
            {
                timer.Dispose();
            }
            string url = TapSessionManager.GetSessionUrl(id);

            if (url == null)
            {
                return;
            }

            Log.Warning(WatchDogLog, $"Watchdog timeout hit for session {id}. Closing session.");

            try
            {
                TapSessionManager.StopSession(url);
            }
            catch(Exception ex)
            {
                Log.Error(WatchDogLog, ex);
            }
        }
    }
}
