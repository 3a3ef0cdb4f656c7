/*
 * Writes a Type's full name and its display attribute into a DObject, unless the type is marked
 * not browsable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OpenTap;

namespace Tap.Plugins.ObjectModel.Adapters
{
    /// <summary>
    /// Object adapter for Type
    /// </summary>
    class TypeAdapter : TapObjectAdapter
    {
        public override void Reflect(ref DataObject value, object obj, Stack<AdapterAction> actions)
        {
            // The cast requires the value to already be a DObject.
            var dObj = (DObject)value;
            var type = obj as Type;
            var typeData = TypeData.FromType(type);
            var browsable = typeData.GetAttributes<System.ComponentModel.BrowsableAttribute>().FirstOrDefault();
            // A type marked Browsable(false) gets no TypeName and no display data.
            if (browsable != null && !browsable.Browsable)
                return;
            dObj["TypeName"] = new DValue(type.FullName);
            if (typeData.GetDisplayAttribute() != null)
            {
                var display = typeData.GetDisplayAttribute();
                // The display attribute is reflected into the same value through AdapterEngine.
                AdapterEngine.Reflect(ref value, display, actions);
            }
        }

        /// <summary>
        /// Read-only: the current type info is written over the incoming changes.
        /// </summary>
        public override DataObject ReflectChanges(DataObject changes, ref object obj, Stack<AdapterAction> actions)
        {
            Reflect(ref changes, obj, actions);
            return changes;
        }
    }
}
