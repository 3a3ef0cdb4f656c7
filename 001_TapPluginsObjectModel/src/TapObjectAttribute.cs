/*
 * Marks an object adapter plugin for discovery; an unset ObjectType matches every type.
 */
using System;

namespace Tap.Plugins.ObjectModel
{
    public class TapObjectAttribute : Attribute
    {
        public double Order { get; set; }
        public Type ObjectType { get; set; } = typeof(object);
        public Type[] Attributes { get; set; }
        public string Group { get; set; }
    }
}
