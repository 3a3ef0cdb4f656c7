using System.Collections.Generic;

namespace Keysight.Tap.Plugins.RestApi.TapManager
{
    /// <summary>
    /// Where the proxy keeps its sessions and images.
    /// </summary>
    public interface ISessionImageTable
    {
        void AddImage(Image image);
        Image GetImage(string imageId);
        List<Image> GetImages();
        void AddSession(Session session);
        Session GetSession(string sessionId);
        List<string> GetSessionIds();
        List<string> GetPorts();
        void RemoveSession(string sessionID);
    }
}
