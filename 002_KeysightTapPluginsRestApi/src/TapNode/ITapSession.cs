namespace Keysight.Tap.Plugins.RestApi.TapNode
{
    /// <summary>
    /// The service type of the session's one TapSession.
    /// </summary>
    public interface ITapSession
    {
    }
}
