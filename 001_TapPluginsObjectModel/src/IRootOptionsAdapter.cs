/*
 * Describes an adapter that exposes a name and string-keyed string options.
 */
using System.Collections.Generic;
using OpenTap;

namespace Tap.Plugins.ObjectModel
{
    public interface IRootOptionsAdapter : ITapInfoAdapter
    {
        Dictionary<string, string> Options { get; }
        string Name { get; }
    }
}
