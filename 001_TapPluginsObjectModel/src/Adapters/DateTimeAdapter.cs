using System;
using System.Collections.Generic;
using System.ComponentModel;
using OpenTap;

namespace Tap.Plugins.ObjectModel.Adapters
{
    /// <summary>
    /// DateTime members travel as text in both directions, formatted and parsed with the current
    /// culture.
    /// </summary>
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
            object dst = memberInfo.GetValue(obj);
            if (value is DObject dobj)
            {
                // Culture-dependent ToString; the front end must send back text that
                // DateTime.TryParse accepts under the same culture.
                dobj["Value"] = new DValue(dst.ToString());
            }
        }

        public DataObject ReflectChanges(DataObject changes, IMemberData memberInfo, ref object obj, Stack<AdapterAction> actions)
        {
            if (changes is DObject dobj && dobj.ContainsKey("Value"))
            {
                if (dobj["Value"] is DValue dObjVal)
                {
                    var validInput = NewValueSet(memberInfo, obj, dObjVal.Value.ToString(), actions);
                    if (!validInput)
                        dobj.AddError($"Value '{dObjVal.Value.ToString()}' could not be parsed as a DateTime type");
                }
            }
            Reflect(ref changes, memberInfo, obj, actions);
            return changes;
        }

        /// <summary>
        /// Returns false without touching the member when the text cannot be parsed.
        /// </summary>
        private bool NewValueSet(IMemberData memberInfo, object obj, string v , Stack<AdapterAction> actions)
        {
           if (DateTime.TryParse(v, out var dateTime))
           {
                Utilities.SetValue(memberInfo, obj, dateTime, actions);
           }
           else
                return false;

           return true;
        }
    }
}
