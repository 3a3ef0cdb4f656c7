using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using Keysight.Tap.Plugins.RestApi.TapManager.Middlewares;
using OpenTap;

namespace Keysight.Tap.Plugins.RestApi.TapManager
{
    /// <summary>
    /// The proxy's sessions: it starts them, keeps their records and stops them, and tells the
    /// /proxyevents clients about each one added or stopped.
    /// </summary>
    public class TapSessionManager
    {
        private static readonly TraceSource RestLog = HelperMethods.CreateRestDebugSource(RestApiServer.StandardLogSourceName);
        private static readonly Lazy<TapSessionManager> instance = new Lazy<TapSessionManager>(() => new TapSessionManager());
        private readonly object _lock = new object();
        private readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        public static TapSessionManager Instance => instance.Value;

        public ISessionImageTable SessionImageTable { get; } = new MemoryTable();

        public List<ISessionCreator> SessionCreators { get; } = new List<ISessionCreator>
        {
            new SelfRegisteredSessionCreator()
        };

        private TapSessionManager()
        {
        }

        public static Image DefaultImage => throw new NotImplementedException();

        public static Image CloneImage => throw new NotImplementedException();

        public Session NewSession(CancellationToken cancellationToken, Image image = null)
        {
            throw new NotImplementedException();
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
                session = SessionImageTable.GetSessionIds().Select(SessionImageTable.GetSession).FirstOrDefault(s => s.Url == sessionUrl);
                if (session != null)
                    SessionImageTable.RemoveSession(session.Id);
            }
            if (session == null)
                return;
            Notify(session, ProxyUpdateStatus.Removed);
            try
            {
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
            Startup.ProxyWebSockets?.SendMessageToAllAsync(new ProxyUpdateMessage(session, status).ToJson()).Wait();
        }
    }
}
