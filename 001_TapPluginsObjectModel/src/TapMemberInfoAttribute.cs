/*
 * Marks a member adapter plugin for discovery, giving its sort Order and exclusive Group.
 */
using System;

namespace Tap.Plugins.ObjectModel
{
    public class TapMemberInfoAttribute : Attribute
    {
        public double Order { get; set; }
        public string Group { get; set; }
    }
}
