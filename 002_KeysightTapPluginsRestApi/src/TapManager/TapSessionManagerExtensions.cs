/*
 * Looks up session creators by the Name in their OpenTAP Display attribute, so serialized names
 * can be turned back into creators.
 */
using OpenTap;
using System.Collections.Generic;
using System.Linq;

namespace Keysight.Tap.Plugins.RestApi.TapManager
{
    public static class TapSessionManagerExtensions
    {
        public static ISessionCreator GetCreator(this List<ISessionCreator> creators, string displayName)
        {
            // Gives the first creator whose display name matches, or null if none does.
            return creators.Where(s => s.GetType().GetDisplayAttribute().Name == displayName).FirstOrDefault();
        }

        public static DisplayAttribute GetDisplayAttribute(this System.Type type)
        {
            // Returns null when the type has no Display attribute; inherited attributes are not
            // searched.
            return type.GetCustomAttributes(false).OfType<DisplayAttribute>().FirstOrDefault();
        }
    }
}
