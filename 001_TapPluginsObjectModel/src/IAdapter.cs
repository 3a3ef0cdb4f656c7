using System;
using System.Collections.Generic;
using OpenTap;

namespace Tap.Plugins.ObjectModel
{
    /// <summary>
    /// An adapter that can be used to customize member information.
    /// </summary>
    public interface ITapMemberInfoAdapter : ITapInfoAdapter
    {
        /// <summary>
        /// Modifies the given data object. 
        /// </summary>
        void Reflect(ref DataObject value, IMemberData memberInfo, object obj, Stack<AdapterAction> actions);

        /// <summary>
        /// Handles modification of the data. Optionally modifies the value or the 
        /// source object.
        /// </summary>
        /// <param name="memberInfo">The reflection information.</param>
        /// <param name="obj">Object containing the member (could be a sub-member).</param>
        DataObject ReflectChanges(DataObject changes, IMemberData memberInfo, ref object obj, Stack<AdapterAction> actions);

        /// <summary>
        /// Determines if this object can handle the specified member described by the reflection 
        /// information.
        /// </summary>
        bool HandleProperty(IMemberData memberInfo);
    }

    /// <summary>
    /// The counterpart of ITapMemberInfoAdapter for a whole object rather than a single member. Its
    /// methods therefore take no member description, and HandlesObject decides from the object
    /// instance itself.
    /// </summary>
    public interface ITapObjectAdapter : ITapInfoAdapter
    {
        /// <summary>
        /// Mofifies the given data object.
        /// </summary>
        void Reflect(ref DataObject value, object obj, Stack<AdapterAction> actions);

        /// <summary>
        /// Handles modification of the data. Optionally modifies the value or the 
        /// source object.
        /// </summary>
        DataObject ReflectChanges(DataObject changes, ref object obj, Stack<AdapterAction> actions);

        /// <summary>
        /// Determines if this object can handle the specified object.
        /// </summary>
        bool HandlesObject(object obj);
    }
}
