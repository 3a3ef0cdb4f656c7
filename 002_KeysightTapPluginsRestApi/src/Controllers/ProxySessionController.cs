using OpenTap;
using Keysight.Tap.Plugins.RestApi.TapManager;
using Keysight.Tap.Plugins.RestApi.TapManager.Middlewares;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Linq;
using Tap.Plugins.ObjectModel;
using Tap.Plugins.ObjectModel.Serializers;

namespace Keysight.Tap.Plugins.RestApi.Controllers
{
    [Route("session")]
    [ControllerType(RestType.Proxy)]
    public class ProxySessionController: ControllerBase
    {
        private static readonly TraceSource RestLog = HelperMethods.CreateRestDebugSource(RestApiServer.StandardLogSourceName);

        public ProxyEventsMessageHandler ProxyWebSocket { get; }

        /// <summary>
        /// Stops and removes a TapSession from the RestApi proxy instance and sessions list
        /// E.g. Url "http://localhost:8080"
        /// </summary>
        /// <remarks>
        /// DELETE http://localhost:8080/session/{guid}
        /// </remarks>
        /// <response code="200">Successful stop</response>
        /// <response code="400">The specified session id was not found, see the Proxy root page for available session ids / urls or create a new session</response>
        /// <response code="400">The specified session id was null,refer to the sample for correct syntax</response>
        [HttpDelete("{guid}")]
        public IActionResult Delete(string guid)
        {
            // The null check and the Guid parse below give the same kind of 400. The lookup itself
            // still uses the original string.
            if (guid == null)
            {
                return BadRequest("No Session ID specified in url.Use format \"/session/{id}\"");
            }
            
            Guid sessionGuid;
            // A malformed id gets the same "not found" message as a well-formed id that matches no
            // session.
            if (!Guid.TryParse(guid, out sessionGuid))
            {
                return BadRequest("No Session found with ID specified in url");
            }
            
            Session session = TapSessionManager.Instance.GetSession(guid);
            if (session == null)
            {
                return BadRequest("No Session found with ID specified in url");
            }

            // The session is known to exist here. Any exception from stopping it becomes a 500
            // carrying the exception message.
            try
            {
                TapSessionManager.Instance.StopSession(session.Url);
            }
            catch (Exception e)
            {
                Log.Error(RestLog, e);
                return StatusCode(500, e.Message);
            }

            Log.Debug(RestLog, $"DELETE /session - Node shutdown at {session.Url} with ID {session.Id} ({TapSessionManager.Instance.GetSessionCount()} sessions running)");
            
            return Ok();
        }

        /// <summary>
        /// Start a new session using the default image
        /// </summary>
        /// <remarks>
        /// POST http://localhost:8080/session
        /// </remarks>
        [HttpPost]
        public IActionResult Start()
        {
            // This Post method is going to be used if and only if T.A.P is installed
            if (!TapSessionManager.DefaultImage.Packages.Any(s=>s.Name == "REST-API"))
            {
                return BadRequest("REST-API Plugin is not installed as a TapPackage. POST /session only works with installed packages");
            }
            
            Session session;
            try
            {
                // RequestAborted lets session creation be cancelled if the client disconnects.
                // Only InvalidOperationException is mapped to a 500; other exceptions propagate.
                session = TapSessionManager.Instance.NewSession(HttpContext.RequestAborted);
            }
            catch (InvalidOperationException e)
            {
                Log.Error(RestLog, e.Message);
                return StatusCode(500, e.Message);
            }
            
            Log.Debug(RestLog, $"POST /session - Node created at {session.Url} with ID {session.Id} ({TapSessionManager.Instance.GetSessionCount()} sessions running)");
            // The id is stored for later stages of this same request. The Url header tells the
            // client where the new node listens.
            HttpContext.Items.Add("Id",session.Id);
            HttpContext.Response.Headers.Add("Url",session.Url);
            return Ok(session.Id);
        }

        /// <summary>
        /// Start a new session using the image with the id specified
        /// </summary>
        /// <remarks>
        /// POST http://localhost:8080/session/{imageID}
        /// imageID: SampleImageId
        /// </remarks>
        [HttpPost("{imageId}")]
        public IActionResult StartWithImage(string imageId)
        {
            if (string.IsNullOrWhiteSpace(imageId))
            {
                return BadRequest("No image ID specified");
            }

            try
            {
                Session session;
                // "clone" is matched case-insensitively and selects the clone image, so it is
                // never looked up in the image table.
                if (imageId.ToLower() == "clone")
                {
                    session = TapSessionManager.Instance.NewSession(HttpContext.RequestAborted,TapSessionManager.CloneImage);    
                }
                else
                {
                    // An unknown id returns 400 before any session is created. A
                    // KeyNotFoundException thrown during creation is also reported as 400 below.
                    if (TapSessionManager.Instance.SessionImageTable.GetImage(imageId) == null)
                    {
                        return BadRequest("Unknown image id: "+imageId); //400 - RE-Enter RequestParameters (uriTemplate is wrong) 
                    }
                    var image = TapSessionManager.Instance.SessionImageTable.GetImage(imageId);
                    session = TapSessionManager.Instance.NewSession(HttpContext.RequestAborted, image);
                }
                Log.Debug(RestLog, $"POST /session - Node created at {session.Url} with ID {session.Id} ({TapSessionManager.Instance.GetSessionCount()} sessions running)");
                HttpContext.Items.Add("Id",session.Id);
                HttpContext.Response.Headers.Add("Url",session.Url);
                return Ok(session.Id);
            }
            catch (System.Collections.Generic.KeyNotFoundException)
            {
                return BadRequest("No image exists with id: "+imageId);
            }
            catch (InvalidOperationException e)
            {
                Log.Error(RestLog, e.Message);
                return StatusCode(500, e.Message);
            }
        }

        /// <summary>
        /// Lists all TapSessions
        /// </summary>
        /// <response code="200">OK</response>
        [HttpGet]
        public IActionResult Get()
        {
            // The result is a JSON array of session ids. It is an empty array when no sessions are
            // running.
            var arr = new DArray();
            
            foreach (var sessionId in TapSessionManager.Instance.GetSessionsGuids())
            {
                arr.Add(new DValue(sessionId));
            }

            string result = new JsonSerializer().Serialize(arr);
            Log.Debug(RestLog,$"GET /session - Retrieved session IDs. ({TapSessionManager.Instance.GetSessionCount()} sessions running)");
            return Ok(result);
        }
        
        /// <summary>
        /// This is used to register a new session on this Proxy
        /// </summary>
        /// <param name="port">Url port to register</param>
        /// <remarks>
        /// POST http://localhost:8080/session/register/9000
        /// </remarks>
        /// <response code="200">Session registered</response>
        /// <response code="400">Port not specified</response>
        [HttpPost("register/{port}")]
        public IActionResult Register(string port)
        {
            if (string.IsNullOrEmpty(port))
            {
                return BadRequest("Port must be specified, e.g. /session/register/9000");
            }
            
            // Every registration gets a fresh random id. Origin is the first self-registered
            // creator, or null if there is none.
            var session = new Session(Guid.NewGuid().ToString())
            {
                Origin = TapSessionManager.Instance.SessionCreators.OfType<SelfRegisteredSessionCreator>()
                    .FirstOrDefault()
            };
            // Local callers are registered under loopback. Registering the proxy's own port would
            // make the proxy a session of itself, so it is refused. Remote callers use the
            // connection address.
            if (HttpContext.Request.IsLocal())
            {
                session.Address = "127.0.0.1";
                if (port == RestApiServer.Instance.Port.ToString())
                {
                    return BadRequest("Unacceptable registration! "+session.Address+":"+port+" is the address to the Proxy itself!");
                }
            }else if (HttpContext.Connection.RemoteIpAddress.IsIPv4MappedToIPv6)
            {
                session.Address = HttpContext.Connection.RemoteIpAddress.MapToIPv4().ToString();
            }
            else
            {
                session.Address = HttpContext.Connection.RemoteIpAddress.ToString();
            }

            // The port is stored as the text given. It is not checked to be numeric.
            session.Port = port;
            TapSessionManager.Instance.AddSession(session);
            return Ok();
        }
    }
}
