/*
 * Serves one session node over HTTP, using the session and application lifetime supplied by
 * dependency injection. DELETE blocks until the session's run-completed event is signaled, closes
 * the websockets and then stops the host application. GET reflects the session into a DObject and
 * flattens ImageId to a plain value. POST with a body writes its values back into the session;
 * without a body it answers like GET.
 */
using Keysight.Tap.Plugins.RestApi.TapManager;
using Keysight.Tap.Plugins.RestApi.TapNode;
using Keysight.Tap.Plugins.RestApi.TapNode.WebSocketMiddleware;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using OpenTap;
using Tap.Plugins.ObjectModel;
using System;
using System.Diagnostics;

namespace Keysight.Tap.Plugins.RestApi.Controllers
{
    [ControllerType(RestType.Session)]
    [Route("[controller]")]public class SessionController : ControllerBase
    {
        private TapSession _session;
        private readonly IApplicationLifetime _applicationLifetime;
        private static readonly OpenTap.TraceSource RestLog = HelperMethods.CreateRestDebugSource(RestApiServer.StandardLogSourceName);

        public SessionController(ITapSession tapSession,IApplicationLifetime applicationLifetime)
        {
            // The injected session must be a TapSession; otherwise the cast leaves the field null
            // for every action.
            _session = tapSession as TapSession;
            _applicationLifetime = applicationLifetime;
        }

        [HttpDelete]
        public IActionResult Stop()
        {
            var sw = Stopwatch.StartNew();
            try
            {
                Log.Debug(RestLog, $"Received session shutdown signal. Waiting for testplan execution and results...");
                // WaitOne has no timeout, so the DELETE request does not return while a test plan
                // run or its results are still in progress.
                _session.RunCompletedEvent.WaitOne();
                Log.Debug(RestLog, sw, $"Testplan execution and results completed. Closing websockets...");
                WebSocketHandler.ShutdownWebsockets();
            }
            catch (Exception ex)
            {
                Log.Error(RestLog, ex);
            }
            finally
            {
                // The log is flushed before the stop call so the shutdown messages are written
                // out.
                RestLog.Flush();
                Log.Debug(RestLog, sw, "Shutting down");                    
                // Being in finally, the application is stopped even when waiting or closing the
                // websockets throws.
                _applicationLifetime.StopApplication();
            }
            return Ok();
        }

        [HttpGet]
        public IActionResult Get()
        {
            DataObject dataObject = new DObject();
            AdapterEngine.Reflect(ref dataObject, _session);
            if (dataObject is DObject dObject)
            {
                if (dObject["Properties"] is DObject properties)
                {
                    // When reflection produced a nested object for ImageId, it is replaced by the
                    // raw id so clients read it as a single value.
                    if (properties["ImageId"] is DObject)
                    {
                        properties["ImageId"] = new DValue(_session.ImageId);
                    }
                }
            }

            return Ok(dataObject);
        }
        
        [HttpPost]
        public IActionResult Post([FromBody] DObject requestObject = null)
        {
            if (requestObject == null)
                return Get();
            // The session field is passed by ref, so the reflect-back step may replace the
            // instance held by this controller.
            var result = AdapterEngine.ReflectBack<TapSession>(requestObject, ref _session);
            return Ok(result);
        }
    }
}
