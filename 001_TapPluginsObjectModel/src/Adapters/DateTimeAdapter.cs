/*
 * Shows a DateTime member as text under "Value" and parses edits back with DateTime.TryParse. If
 * parsing fails, an error is added and the member is left unchanged. Every call to ReflectChanges
 * ends by reflecting the stored value.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using OpenTap;

namespace Tap.Plugins.ObjectModel.Adapters
{
    internal class DateTimeAdapter : ITapMemberInfoAdapter
    {
        public bool HandleProperty(IMemberData memberInfo)
        {
            if (memberInfo.TypeDescriptor is TypeData type)
                return type.Type == typeof(DateTime);
            return false;
        }

        public void Reflect(ref DataObject value, IMemberData memberInfo, object obj, Stack<AdapterAction> actions)
        {
            object currentValue = memberInfo.GetValue(obj);
            if (value is DObject dobj)
            {
                // ToString and TryParse both follow the current culture, so the text sent out is
                // in a form the parse can read back.
                dobj["Value"] = new DValue(currentValue.ToString());
            }
        }

        public DataObject ReflectChanges(DataObject changes, IMemberData memberInfo, ref object obj, Stack<AdapterAction> actions)
        {
            if (changes is DObject dobj && dobj.ContainsKey("Value"))
            {
                if (dobj["Value"] is DValue dvalue)
                {
                    // Only a DValue under "Value" is considered, and other shapes are ignored
                    // without an error.
                    var validInput = NewValueSet(memberInfo, obj, dvalue.Value.ToString(), actions);
                    if (!validInput)
                        dobj.AddError($"Value '{dvalue.Value.ToString()}' could not be parsed as a DateTime type");
                }
            }
            // After a failed parse, "Value" shows the previously stored DateTime again, next to
            // the error.
            Reflect(ref changes, memberInfo, obj, actions);
            return changes;
        }

        /// <summary>
        /// Returns true only when the text parsed and the value was set. For example, "not a date"
        /// returns false and nothing is written.
        /// </summary>
        private bool NewValueSet(IMemberData memberInfo, object obj, string text , Stack<AdapterAction> actions)
        {
           if (DateTime.TryParse(text, out var dateTime))
           {
                Utilities.SetValue(memberInfo, obj, dateTime, actions);
           }
           else
                return false;

           return true;
        }
    }
}
