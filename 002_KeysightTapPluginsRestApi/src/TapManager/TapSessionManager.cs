/*
 * Keeps the proxy's single registry of sessions, created on first use, and runs each session's
 * lifecycle. NewSession prepares a folder, installs a non-default image into it, picks a port and
 * has the process creator start the session. StopSession removes the record and asks the session
 * to shut down. Reads and writes of the table go through one lock, and starts go through a second
 * one, so port choice and registration happen as one step. Each addition and removal is pushed as
 * a JSON update to the proxy web-socket clients.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using Keysight.Tap.Plugins.RestApi.TapManager.Middlewares;
using OpenTap;
using OpenTap.Package;

namespace Keysight.Tap.Plugins.RestApi.TapManager
{
    /// <summary>
    /// The proxy's sessions: it starts them, keeps their records and stops them, and tells the
    /// /proxyevents clients about each one added or stopped.
    /// </summary>
    public class TapSessionManager
    {
        private static readonly TraceSource RestLog = HelperMethods.CreateRestDebugSource(RestApiServer.StandardLogSourceName);
        /// <summary>
        /// Lazy makes the instance on the first use of Instance, so the constructor's folder
        /// cleanup runs at that point, and only once.
        /// </summary>
        private static readonly Lazy<TapSessionManager> instance = new Lazy<TapSessionManager>(() => new TapSessionManager());
        private readonly object _lock = new object();
        private readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        public static TapSessionManager Instance => instance.Value;

        public ISessionImageTable SessionImageTable { get; } = new MemoryTable();

        public List<ISessionCreator> SessionCreators { get; } = new List<ISessionCreator>
        {
            new SelfRegisteredSessionCreator(),
            new ProcessSessionCreator()
        };

        private TapSessionManager()
        {
            // With the Clean option, only folders that carry the session prefix are deleted, so
            // other content of the session directory stays.
            if (RestApiServer.Instance.Clean)
            {
                foreach (var folder in Directory.EnumerateDirectories(RestApiServer.Instance.SessionDirectory, SessionFolderPrefix + "*"))
                {
                    Log.Debug(RestLog, $"Removing session folder {folder}");
                    Directory.Delete(folder, true);
                }
            }
        }

        private const string SessionFolderPrefix = "RestApiSession-";

        /// <summary>
        /// Built once, on first use, from the packages installed in the tap root.
        /// </summary>
        private static readonly Lazy<Image> defaultImage = new Lazy<Image>(() =>
            new DefaultImage(Image.CreateImageFromPackages(new Installation(Image.TapRootDirectory).GetPackages(), new List<string>())));

        /// <summary>
        /// The packages of this installation. Sessions of it run from the installation itself.
        /// </summary>
        public static Image DefaultImage => defaultImage.Value;

        public static Image CloneImage => new DefaultImageClone(DefaultImage);

        /// <summary>
        /// Starts a session process in a new folder under the session directory, on a free port of
        /// the session port range, and records it. An image other than the default or clone image
        /// is first installed into the folder. Throws InvalidOperationException when the session
        /// does not start.
        /// </summary>
        public Session NewSession(CancellationToken cancellationToken, Image image = null)
        {
            image = image ?? DefaultImage;
            var id = Guid.NewGuid().ToString();
            var folder = Path.Combine(RestApiServer.Instance.SessionDirectory, SessionFolderPrefix + id);
            // New sessions always use the process creator, which is found in SessionCreators by
            // its type.
            var creator = SessionCreators.OfType<ProcessSessionCreator>().First();
            Directory.CreateDirectory(folder);
            try
            {
                var installation = Image.TapRootDirectory;
                // Default and clone images run from the tap root. Any other image is installed
                // into the session folder, which then becomes the installation.
                if (!(image is DefaultImage || image is DefaultImageClone))
                {
                    if (!new CliActions.ImageInstall().Modify(image, folder, cancellationToken, ImageFactory.CacheDirectory))
                        throw new InvalidOperationException($"Image {image.Id} could not be installed.");
                    installation = folder;
                }

                // The lock keeps two starts from choosing the same port. A port counts as taken
                // only once AddSession records it, which happens after the process answers.
                lock (_startLock)
                {
                    var session = new Session(id) { Address = "127.0.0.1", Image = image, Origin = creator };
                    session.Port = FreePort().ToString();
                    creator.Start(session, installation, folder, cancellationToken);
                    AddSession(session);
                    return session;
                }
            }
            catch
            {
                // On any failure, including a failed install or start, the new folder is removed
                // before the exception is rethrown.
                Directory.Delete(folder, true);
                throw;
            }
        }

        private readonly object _startLock = new object();

        private int FreePort()
        {
            var used = SessionImageTable.GetPorts();
            var server = RestApiServer.Instance;
            for (int port = server.SessionStartPort; port <= server.SessionEndPort; port++)
            {
                // Ports recorded for sessions are skipped even if nothing listens on them yet.
                if (used.Contains(port.ToString()))
                    continue;
                try
                {
                    // A one-port range tests just this port: it is returned if a loopback listener
                    // can bind to it, and an exception is thrown otherwise.
                    return HelperMethods.FindAvailablePort(port, port);
                }
                catch (InvalidOperationException)
                {
                    // In use by another program.
                }
            }
            throw new InvalidOperationException($"No free port between {server.SessionStartPort} and {server.SessionEndPort}.");
        }

        public Session GetSession(string sessionId)
        {
            lock (_lock)
                return SessionImageTable.GetSession(sessionId);
        }

        public void AddSession(Session session)
        {
            lock (_lock)
                SessionImageTable.AddSession(session);
            Notify(session, ProxyUpdateStatus.Added);
        }

        /// <summary>
        /// Asks the session at sessionUrl to stop (DELETE /session) and removes its record.
        /// </summary>
        public void StopSession(string sessionUrl)
        {
            Session session;
            lock (_lock)
            {
                // Sessions are matched by address:port, not by id. A url that matches no session
                // returns without notifying or sending a request.
                session = SessionImageTable.GetSessionIds().Select(SessionImageTable.GetSession).FirstOrDefault(s => s.Url == sessionUrl);
                if (session != null)
                    SessionImageTable.RemoveSession(session.Id);
            }
            if (session == null)
                return;
            // Removal is announced before the stop request, so clients hear of it even when the
            // session does not answer.
            Notify(session, ProxyUpdateStatus.Removed);
            try
            {
                // Blocks for up to the client's 30-second timeout. Errors are logged, not thrown,
                // because the record is already gone.
                _httpClient.DeleteAsync($"http://{sessionUrl}/session").Wait();
            }
            catch (Exception e)
            {
                Log.Warning(RestLog, $"Session at {sessionUrl} did not answer the stop request: {e.InnerException?.Message ?? e.Message}");
            }
        }

        /// <summary>
        /// The session's address:port, or null for an unknown id.
        /// </summary>
        public string GetSessionUrl(string sessionId)
        {
            return GetSession(sessionId)?.Url;
        }

        public IEnumerable<string> GetSessionsGuids()
        {
            lock (_lock)
                return SessionImageTable.GetSessionIds();
        }

        public int GetSessionCount()
        {
            return GetSessionsGuids().Count();
        }

        private static void Notify(Session session, ProxyUpdateStatus status)
        {
            // Waits for the broadcast to finish; when no proxy web-socket handler exists, nothing
            // is sent.
            Startup.ProxyWebSockets?.SendMessageToAllAsync(new ProxyUpdateMessage(session, status).ToJson()).Wait();
        }
    }
}
