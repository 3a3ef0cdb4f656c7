/*
 * Converts bool, string and numeric values between OpenTap members or bare objects and the
 * DObject/DValue tree. For a member, Reflect writes the current value under "Value", with numbers
 * as invariant-culture strings. ReflectChanges turns the incoming "Value" back into the member's
 * type, stores it through Utilities.SetValue, then reflects again so the caller gets what the
 * member now holds. For a bare value, Reflect and ReflectChanges produce or parse a DValue. When a
 * UnitAttributeAdapter action on the stack belongs to a member with a UnitAttribute, numbers go
 * through NumberFormatter with that unit instead of a plain conversion.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using OpenTap;

namespace Tap.Plugins.ObjectModel.Adapters
{
    internal class SimpleAdapter : ITapObjectAdapter, ITapMemberInfoAdapter // implement ITapObjectAdapter to act as an object adapter
    {
        /// <summary>
        /// Accepts a member only when its descriptor is a TypeData for bool, string or a type
        /// Helpers.IsNumeric accepts; any other descriptor is refused.
        /// </summary>
        public bool HandleProperty(IMemberData memberInfo)
        {
            if (memberInfo.TypeDescriptor is TypeData type)
            {
                if (type.Type == typeof(bool) || type.Type == typeof(string) || Helpers.IsNumeric(type.Type))
                    return true;
            }

            return false;
        }

        public void Reflect(ref DataObject value, IMemberData memberInfo, object obj, Stack<AdapterAction> actions)
        {
            // Only a DObject container is filled; a DValue or any other DataObject is left as it
            // was.
            if (!(value is DObject dproperty))
                return;

            object propValue = memberInfo.GetValue(obj);

            var type = (memberInfo.TypeDescriptor as TypeData);

            object reflectedValue = null;
            // The three checks are independent: a string passes through, a bool is boxed, and a
            // number becomes an invariant string, so a double 1.5 is written as "1.5" whatever the
            // current culture is. Any other type leaves null.
            if (type.Type == typeof(string))
                reflectedValue = propValue as string;
            if (type.Type == typeof(bool))
                reflectedValue = (bool) propValue;
            if(Helpers.IsNumeric(type.Type))
                reflectedValue = Convert.ToString(propValue, CultureInfo.InvariantCulture);

            dproperty["Value"] = new DValue(reflectedValue);
            value = dproperty;
        }

        public DataObject ReflectChanges(DataObject changes, IMemberData memberInfo, ref object obj, Stack<AdapterAction> actions)
        {
            if(!(changes is DObject dproperty))
                return changes;
            
            var type = (memberInfo.TypeDescriptor as TypeData);

            // A member that cannot be both read and written is not set; the incoming change is
            // replaced by a fresh reflection of the current state.
            if (!memberInfo.Writable || !memberInfo.Readable)
            {
                Reflect(ref changes, memberInfo, obj, actions);
                return changes;
            }

            // The incoming value is turned into an invariant string first so one ChangeType call
            // covers bools, strings and numbers alike, as Reflect writes them; a null value stays
            // null and is set as is.
            object value = ((DValue)dproperty["Value"]).Value is object raw ? Convert.ToString(raw, CultureInfo.InvariantCulture) : null;
            // ChangeType parses the invariant string: "42" for an int member gives 42, while "abc"
            // throws and is rethrown below with its message.
            try
            {
                if(value != null)
                    value = Convert.ChangeType(value, type.Type, CultureInfo.InvariantCulture);

                Utilities.SetValue(memberInfo, obj, value, actions);
            }
            catch (TargetInvocationException tiex)
            {
                throw tiex.InnerException;
            }
            catch (Exception ex)
            {
                throw new Exception($"Could not set value '{value}'. Incorrect type: {ex.Message}");
            }


            // Reflecting after the set returns the value the member actually holds, not the value
            // that was sent.
            Reflect(ref changes, memberInfo, obj, actions);
            return changes;
        }

        public void Reflect(ref DataObject value, object obj, Stack<AdapterAction> actions)
        {
            object directValue = null;
            if (obj is string)
                directValue = obj as string;
            if (obj is bool)
                directValue = (bool)obj;
            if(Helpers.IsNumeric(obj.GetType()))
                directValue = Convert.ToString(obj, CultureInfo.InvariantCulture);

            value = new DValue(directValue);

            // Enumerating a Stack starts at its top, so First picks the most recently pushed
            // UnitAttributeAdapter action.
            if (Helpers.IsNumeric(obj.GetType()) && actions.Any(s => s.Adapter is UnitAttributeAdapter))
            {
                var unitAction = actions.Where(s => s.Adapter is UnitAttributeAdapter).First();
                // If that member has no UnitAttribute, the plain DValue built above is kept.
                if(!Helpers.HasAttribute<UnitAttribute>(unitAction.MemberInfo))
                    return;
                var unit = unitAction.MemberInfo.Attributes.OfType<UnitAttribute>()
                    .FirstOrDefault();

                string formattedValue = new NumberFormatter(CultureInfo.InvariantCulture, unit)
                    .FormatNumber(directValue);
                value = new DValue(StringConvertProvider.GetString(formattedValue, CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// With a unit, obj is replaced by the number NumberFormatter parses for obj's current
        /// type, and the returned change is that number formatted again. Parse errors become an
        /// ArgumentException that names the rejected text.
        /// </summary>
        public DataObject ReflectChanges(DataObject changes, ref object obj, Stack<AdapterAction> actions)
        {
            DValue val = changes as DValue;

            if (Helpers.IsNumeric(obj.GetType()) && actions.Any(s => s.Adapter is UnitAttributeAdapter))
            {
                var unitAction = actions.Where(s => s.Adapter is UnitAttributeAdapter).First();
                // Without a UnitAttribute, this falls back to a plain conversion.
                if (!Helpers.HasAttribute<UnitAttribute>(unitAction.MemberInfo))
                    return SimpleConvert(changes, ref obj, actions);

                var unit = unitAction.MemberInfo.Attributes.OfType<UnitAttribute>()
                    .FirstOrDefault();

                try
                {
                    
                    obj = new NumberFormatter(CultureInfo.InvariantCulture, unit).ParseNumber(val.Value.ToString(), obj.GetType());
                    changes = new DValue(StringConvertProvider.GetString(new NumberFormatter(CultureInfo.InvariantCulture,unit).FormatNumber(obj), CultureInfo.InvariantCulture));
                    return changes;

                }
                catch (Exception e)
                {
                    throw new ArgumentException("Could not set value: '" + val.Value.ToString() + "' - Exception: " + e.Message);
                }

            }
            return SimpleConvert(changes, ref obj, actions);
        }

        /// <summary>
        /// Converts the DValue's content to an invariant string and then to obj's current runtime
        /// type. For example, an int obj of 5 and an incoming "7" leave obj as 7. The changes are
        /// returned unaltered.
        /// </summary>
        private DataObject SimpleConvert(DataObject changes, ref object obj, Stack<AdapterAction> actions)
        {
            DValue val = changes as DValue;
            obj = Convert.ChangeType(Convert.ToString(val.Value, CultureInfo.InvariantCulture), obj.GetType(), CultureInfo.InvariantCulture);
            return changes;
        }

        public bool HandlesObject(object obj)
        {
            return obj is bool || obj is string || Helpers.IsNumeric(obj.GetType());
        }
    }
}
