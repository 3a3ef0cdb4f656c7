namespace Tap.Plugins.ObjectModel
{
    /// <summary>
    /// Common base of the member, object and root-options adapters; the adapter engine discovers
    /// adapter plug-ins by the interfaces that derive from it.
    /// </summary>
    public interface ITapInfoAdapter
    {
    }
}
