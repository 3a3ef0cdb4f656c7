using Keysight.Tap.Plugins.RestApi.TapManager;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using OpenTap;

namespace Keysight.Tap.Plugins.RestApi.Controllers
{
    [ControllerType(RestType.Proxy)]
    [Route("[controller]")]public class ProxyController:ControllerBase
    {
        private readonly IProxyRouter _proxyRouter;
        private readonly IApplicationLifetime _applicationLifetime;
        private static readonly TraceSource RestLog = HelperMethods.CreateRestDebugSource(RestApiServer.StandardLogSourceName);

        /// <summary>
        /// Provides API access to the REST-API proxy
        /// </summary>
        public ProxyController(IProxyRouter proxyRouter, IApplicationLifetime applicationLifetime)
        {
            _proxyRouter = proxyRouter;
            _applicationLifetime = applicationLifetime;
        }

        /// <summary>
        /// Shuts down the proxy
        /// </summary>
        /// <param name="pass">
        /// The current REST-API Server instance password required to shutdown the proxy. This can be found in the REST-API Server instance GUI.
        /// </param>
        /// <response code="200">Proxy Shut Down</response>
        /// <response code="400">Wrong Password</response>
        [HttpDelete]
        public IActionResult Stop([FromBody] string pass)
        {
            // A null password means the plugin allows unauthenticated access. Shutdown is then
            // refused for every caller instead of being open to anyone.
            if (RestApiServer.Instance.Password == null)
            {
                return BadRequest("No password has been set for this REST-API Proxy instance"); //REST-API plugin is configured to allow unauthenticated / no password access.
            }

            if (RestApiServer.Instance.Password != pass)
            {
                return BadRequest("Wrong password");
            }

            // Each session is stopped before the host stops. The logged count is read after each
            // stop, so it shows the sessions still running.
            foreach (var sessionId in TapSessionManager.Instance.GetSessionsGuids())
            {
                TapSessionManager.Instance.StopSession(TapSessionManager.Instance.GetSessionUrl(sessionId));
                Log.Debug(RestLog, $"Node shutdown at {sessionId} ({TapSessionManager.Instance.GetSessionCount()} sessions running)");
            }
            Log.Debug(RestLog, "Proxy received stop signal - Shutting down...");
            // The flush comes before StopApplication so the shutdown log lines are written while
            // the host is still up.
            RestLog.Flush();
            _applicationLifetime.StopApplication();

            return Ok("Proxy shutdown");
        }
    }
}
