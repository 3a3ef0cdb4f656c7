using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using OpenTap;

namespace Tap.Plugins.ObjectModel.Adapters
{
    /// <summary>
    /// Adapter for OpenTap enum properties
    /// </summary>
    /// <seealso cref="ITapMemberInfoAdapter" />
    internal class FlagsEnumAdapter : ITapMemberInfoAdapter
    {
        /// <summary>
        /// Handles the property.
        /// </summary>
        /// <param name="memberInfo">The property.</param>
        /// <returns></returns>
        public bool HandleProperty(IMemberData memberInfo)
        {
            // Only enums with [Flags] where every nonzero member is a single bit are handled,
            // because values are mapped one-to-one to checkbox indexes.
            if (memberInfo.TypeDescriptor is TypeData t && t.Type.IsEnum && t.Type.GetCustomAttribute<FlagsAttribute>() != null && ValidFlagsEnum(t.Type))
                return true;
            return false;
        }

        /// <summary>
        /// Reflects the specified property information.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="memberInfo">The property information.</param>
        /// <param name="obj">The object.</param>
        /// <param name="actions">The actions.</param>
        public void Reflect(ref DataObject value, IMemberData memberInfo, object obj, Stack<AdapterAction> actions)
        {
            // "Values" maps index strings to display names, and "Value" lists the indexes whose
            // flags are set. A zero member always shows as checked, because HasFlag(0) is true.
            var propValue = memberInfo.GetValue(obj);
            var values = EnumValueDescriptor.FromType((memberInfo.TypeDescriptor as TypeData).Type);

            DArray currentValues = new DArray();
            DObject possibleValues = new DObject();

            foreach (var index in Enumerable.Range(0, values.Count()))
            {
                possibleValues.Add(index.ToString(), values[index].Name);
                if (((Enum)propValue).HasFlag(values[index].Value))
                    currentValues.Add(new DValue(index.ToString()));
            }

            (value as DObject)["Value"] = currentValues;
            (value as DObject)["Values"] = possibleValues;
        }

        /// <summary>
        /// x &amp; ~(x - 1) keeps the lowest set bit, so it equals x only for one-bit values: 4
        /// gives 4 &amp; ~3 = 4, and 6 gives 6 &amp; ~5 = 2, which rejects 6. Values of any
        /// underlying type are compared as long.
        /// </summary>
        private bool ValidFlagsEnum(Type propertyType)
        {
            foreach(var val in Enum.GetValues(propertyType))
            {
                long value = Convert.ToInt64(val);
                if (value != 0 && ((value & ~(value - 1)) != value))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Reflects the changes.
        /// </summary>
        /// <param name="changes">The changes.</param>
        /// <param name="memberInfo">The property information.</param>
        /// <param name="obj">The object.</param>
        /// <param name="actions">The actions.</param>
        /// <returns></returns>
        public DataObject ReflectChanges(DataObject changes, IMemberData memberInfo, ref object obj, Stack<AdapterAction> actions)
        {
            // The sent indexes are positions in EnumValueDescriptor order. An index that is not a
            // number, or is out of range, throws.
            var indexList = ((changes as DObject)["Value"] as DArray).Cast<DValue>().Select(o => int.Parse(o.Value.ToString())).ToList();
            var enumTypes = EnumValueDescriptor.FromType((memberInfo.TypeDescriptor as TypeData).Type);
            var propValue = memberInfo.GetValue(obj);
            var dataType = Convert.ToUInt64(propValue);
            // The new value is built only from the sent indexes, not merged with the old value, so
            // an empty list sets the value to 0. For example, indexes of 1 and 4 give 5.
            var number = 0UL;
            foreach(var index in indexList)
            {
                number |= (Convert.ToUInt64(enumTypes[index].Value));
            }
            Utilities.SetValue(memberInfo, obj, Enum.ToObject(propValue.GetType(), number),actions);
            Reflect(ref changes, memberInfo, obj, actions);
            
            return changes;
        }
    }
}
