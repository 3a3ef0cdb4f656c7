namespace Keysight.Tap.Plugins.RestApi.TapManager
{
    /// <summary>
    /// One running session as the proxy knows it.
    /// </summary>
    public class Session
    {
        public Session(string id)
        {
            Id = id;
        }

        public string Id { get; }

        /// <summary>
        /// address:port, e.g. 127.0.0.1:7000.
        /// </summary>
        public string Url => $"{Address}:{Port}";

        public string Port { get; set; }

        public string Address { get; set; }

        public Image Image { get; internal set; }

        public ISessionCreator Origin { get; set; }
    }
}
