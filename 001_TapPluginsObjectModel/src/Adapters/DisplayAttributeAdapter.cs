/*
 * Adds a "Display" DObject with Name, Description, Collapsed, Order and Groups, both to reflected
 * objects and to any member with a TypeData descriptor. For an object, the attribute is taken from
 * the object itself if it is a DisplayAttribute, then from its type data, then from the object
 * viewed as a Type. If none of these yields one, nothing is added. Members without the attribute
 * get a generated one. Display info cannot be edited, so both ReflectChanges overloads only
 * reflect again.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using OpenTap;
namespace Tap.Plugins.ObjectModel.Adapters
{
    /// <summary>
    /// Covers adapting DataObjects to DisplayAttribute. This adapter does not handle Enabled types, there is a separate adapter for those.
    /// </summary>
    internal class DisplayAttributeAdapter : TapObjectAdapter, ITapMemberInfoAdapter
    {
        public bool HandleProperty(IMemberData memberInfo)
        {
            // Any member whose descriptor is a TypeData qualifies, so this adapter applies to
            // nearly every ordinary member.
            return memberInfo.TypeDescriptor is TypeData;
        }


        public override void Reflect(ref DataObject value, object obj, Stack<AdapterAction> actions)
        {
            // Values that are not DObject are left untouched.
            if (!(value is DObject val))
                return;

            DisplayAttribute displayAttribute = null;
            if (obj is DisplayAttribute)
            {
                displayAttribute = obj as DisplayAttribute;
            }
            else if (TypeData.GetTypeData(obj).HasAttribute<DisplayAttribute>())
            {
                displayAttribute = TypeData.GetTypeData(obj).GetDisplayAttribute();
            }
            else if (obj is Type type && Utils.GetDisplayAttribute(type ) != null)
                displayAttribute = Utils.GetDisplayAttribute(type);
            else
                return;

            val["Display"] = GetDisplayInfo(displayAttribute);
            value = val;
        }

        public void Reflect(ref DataObject value, IMemberData memberInfo, object obj, Stack<AdapterAction> actions)
        {
            if (!(value is DObject val))
                return;
            
            // A member without the attribute is shown under its member name, with order -10000 and
            // no description or group.
            if (!Helpers.HasAttribute<DisplayAttribute>(memberInfo))
                val["Display"] = GetDisplayInfo(new DisplayAttribute(memberInfo.Name, null, null, -10000, false, null));
            else
                val["Display"] = GetDisplayInfo(Helpers.GetDisplayAttribute(memberInfo));
            value = val;
        }

        /// <summary>
        /// Groups become an array with one DValue per group name, in the attribute's order.
        /// </summary>
        private DObject GetDisplayInfo(DisplayAttribute displayAttribute)
        {
            return new DObject
            {
                { nameof(DisplayAttribute.Name), new DValue(displayAttribute.Name) },
                { nameof(DisplayAttribute.Description), new DValue(displayAttribute.Description) },
                { nameof(DisplayAttribute.Collapsed), new DValue(displayAttribute.Collapsed) },
                { nameof(DisplayAttribute.Order), new DValue(displayAttribute.Order) },
                { "Groups", new DArray(displayAttribute.Group.Select(g => new DValue(g)))},
            };
        }

        public override DataObject ReflectChanges(DataObject changes, ref object obj, Stack<AdapterAction> actions)
        {
            // Incoming changes are discarded and replaced with the current display info.
            Reflect(ref changes, obj, actions);
            return changes;
        }

        public DataObject ReflectChanges(DataObject changes, IMemberData memberInfo, ref object obj, Stack<AdapterAction> actions)
        {
            Reflect(ref changes, memberInfo, obj, actions);
            return changes;
        }
    }
}
