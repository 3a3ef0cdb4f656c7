/*
 * Extension helpers for attribute lookups. IsBrowsable returns the Browsable attribute's flag, or
 * true when the attribute is absent. GetDisplayAttribute falls back to a display attribute named
 * after the type, with order -10000, when none is declared.
 */
using OpenTap;
using System;
using System.ComponentModel;
using System.Reflection;

namespace Tap.Plugins.ObjectModel.Adapters
{
    internal static class Utils
    {
        public static bool IsBrowsable(this IMemberData m) {
            return m.GetAttribute<BrowsableAttribute>() is { Browsable: var value } ? value : true;
        }

        public static bool IsBrowsable(this Type t) {
            return t.GetCustomAttribute<BrowsableAttribute>() is { Browsable: var value } ? value : true;
        }
        public static DisplayAttribute GetDisplayAttribute(this Type t)
        {
            var attr = t.GetCustomAttribute<DisplayAttribute>();

            if (attr == null)
                return new DisplayAttribute(t.Name, null, null, -10000, false, null);

            return attr;
        }
    }

}
