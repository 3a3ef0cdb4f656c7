using OpenTap;

namespace Keysight.Tap.Plugins.RestApi.TapManager
{
    /// <summary>
    /// A way that sessions come about, known by the Display name of its type.
    /// </summary>
    public interface ISessionCreator
    {
    }

    /// <summary>
    /// The origin of sessions that register themselves with POST /session/register/{port}.
    /// </summary>
    [Display("Self Registered")]
    public class SelfRegisteredSessionCreator : ISessionCreator
    {
    }
}
