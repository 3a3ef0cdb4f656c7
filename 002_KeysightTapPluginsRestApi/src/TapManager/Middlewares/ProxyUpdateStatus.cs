namespace Keysight.Tap.Plugins.RestApi.TapManager.Middlewares
{
    /// <summary>
    /// What happened to the session of a ProxyUpdateMessage.
    /// </summary>
    public enum ProxyUpdateStatus
    {
        Added,
        Removed
    }
}
