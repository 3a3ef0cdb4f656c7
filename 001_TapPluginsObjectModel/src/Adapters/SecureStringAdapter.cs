/*
 * Handles members typed exactly as SecureString so the secret never leaves the object. Every
 * reflection reports a fixed placeholder. An incoming value is stored, converted by
 * Utilities.ToSecureString, only when it differs from that placeholder.
 */
using OpenTap;
using System;
using System.Collections.Generic;
using System.Security;

namespace Tap.Plugins.ObjectModel.Adapters
{
    [Display("SecureString", "An edit box with placeholder text that makes the shown text invisible. Has to be enabled with the attribute: [EditBoxHidePasswordText][PlaceholderText(\"Password\")]")]
    public class SecureStringAdapter : ITapMemberInfoAdapter
    {
        const string placeHolder = "******";

        public bool HandleProperty(IMemberData memberInfo)
        {
            if (memberInfo.TypeDescriptor is TypeData typeData)
            {
                return typeData.Type == typeof(SecureString);
            }
            return false;
        }

        public void Reflect(ref DataObject value, IMemberData memberInfo, object obj, Stack<AdapterAction> actions)
        {
            // The stored secret is never read: Value is always the placeholder, and IsPlaceholder
            // tells the client it is not real text.
            if (value is DObject dobject)
            {
                dobject["Value"] = new DValue(placeHolder);
                dobject["IsPlaceholder"] = new DValue(true);
            }
        }

        public DataObject ReflectChanges(DataObject changes, IMemberData memberInfo, ref object obj, Stack<AdapterAction> actions)
        {
            if (changes is DObject dobject)
            {
                if (dobject.ContainsKey("Value"))
                {
                    if (dobject["Value"] is DValue dvalue) // Only update data if it is a changeable property.
                    {
                        var text = dvalue.Value.ToString();
                        // A client echoing back the placeholder it was given leaves the stored
                        // secret as it is. Any other text, such as "abc", replaces it.
                        if (!placeHolder.Equals(text))
                            memberInfo.SetValue(obj, Utilities.ToSecureString(text));
                    }
                }
            }
            // The reply is reset to the placeholder, so newly set text is not sent back.
            Reflect(ref changes, memberInfo, obj, actions);
            return changes;
        }
    }
}
