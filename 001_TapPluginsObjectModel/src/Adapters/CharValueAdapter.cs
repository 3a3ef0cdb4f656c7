/*
 * Exposes a char member as a single "Value" entry and parses edits back. An edit is applied only
 * when char.TryParse accepts the text, which means exactly one character. Anything else adds an
 * error to the changes object and leaves the member as it was, and a final Reflect reports the
 * stored char.
 */
using System.Collections.Generic;
using System.ComponentModel;
using OpenTap;

namespace Tap.Plugins.ObjectModel.Adapters
{
    class CharValueAdapter : ITapMemberInfoAdapter
    {

        public bool HandleProperty(IMemberData memberInfo)
        {
            if (memberInfo.TypeDescriptor is TypeData type)
                return type.Type == typeof(char);
            return false;
        }

        public void Reflect(ref DataObject value, IMemberData memberInfo, object obj, Stack<AdapterAction> actions)
        {
            if (value is DObject dataobject)
            {
                dataobject["Value"] = new DValue(memberInfo.GetValue(obj));
            }
        }

        public DataObject ReflectChanges(DataObject changes, IMemberData memberInfo, ref object obj, Stack<AdapterAction> actions)
        {
            if (changes is DObject dataobject && dataobject.ContainsKey("Value"))
            {
                if (dataobject["Value"] is DValue dvalue)
                {
                    // For example, "a" becomes 'a', while "ab" or an empty string fails TryParse
                    // and produces the error "Value 'ab' is not of type 'char'".
                    string value = dvalue.Value.ToString();
                    char newvalue;
                    if (char.TryParse(value, out newvalue))
                    {
                        Utilities.SetValue(memberInfo, obj, newvalue, actions);

                    }
                    else
                    {
                        dataobject.AddError($"Value '{value}' is not of type 'char'");
                    }
                }
            }

            // After a failed parse, "Value" is overwritten with the old char, so the front end
            // gets the stored value together with the error.
            Reflect(ref changes, memberInfo, obj, actions);
            return changes;
        }
    }
}
