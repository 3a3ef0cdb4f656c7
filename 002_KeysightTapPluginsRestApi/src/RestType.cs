namespace Keysight.Tap.Plugins.RestApi
{
    /// <summary>
    /// The mode a host runs in. TapManager, the default, is the proxy that starts and forwards to
    /// sessions; Proxy names the same mode on the proxy's controllers. Session is one session.
    /// </summary>
    public enum RestType
    {
        TapManager = 0,
        Proxy = TapManager,
        Session = 1
    }
}
