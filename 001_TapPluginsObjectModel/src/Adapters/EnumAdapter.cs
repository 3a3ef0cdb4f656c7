using System;
using System.Collections.Generic;
using System.Linq;
using OpenTap;

namespace Tap.Plugins.ObjectModel.Adapters
{
    /// <summary>
    /// Reflects a bare enum value as its name string.
    /// </summary>
    internal class EnumAdapter : TapObjectAdapter
    {
        public bool HandleProperty(IMemberData memberInfo)
        {
            //get the descriptor
            if (memberInfo.TypeDescriptor is TypeData type && type.Type.IsEnum)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        ///  Reflects the enum value. The enum string is always available with the ToString methods
        /// </summary>
        public override void Reflect(ref DataObject value, object obj, Stack<AdapterAction> actions)
        {
            string val = "";
            // Values that are not a single defined name (such as flag combinations) fall through
            // to the numeric branch. A number that is not a valid index into GetValues throws
            // there; otherwise the result is empty text.
            if (Enum.GetNames(obj.GetType()).Contains(obj.ToString()))
            {
                val = obj.ToString();
            }
            else if (int.TryParse(obj.ToString(), out int index))
            {
                val = (Enum.GetValues(obj.GetType()).GetValue(index).ToString());
            }

            value = new DValue(val);

        }

        /// <summary>
        /// Reflects the changes - gets the possible values and sets the value
        /// </summary>
        public override DataObject ReflectChanges(DataObject changes, ref object obj, Stack<AdapterAction> actions)
        {
            // get the value
            var value = (changes as DValue).Value.ToString();

            // check the value we want to set
            object newValue = Enum.Parse(obj.GetType(), value);
            // Reference comparison on boxed values is true for any freshly parsed value, so obj is
            // always replaced.
            if (obj != newValue)
                obj = newValue;
            // reflect consistency
            Reflect(ref changes, obj, actions);
            return changes;
        }
    }
}
