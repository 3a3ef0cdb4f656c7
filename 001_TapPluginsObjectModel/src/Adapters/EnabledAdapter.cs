/*
 * Handles Enabled<T> members by reflecting an "Enabled" flag plus a nested "Value" object. The
 * nested object is produced by running AdapterEngine on the wrapper's own Value member.
 * ReflectChanges applies "Enabled" first, then "Value", to the wrapper instance read from the
 * member. It then reflects everything again, and the inner ReadOnly flag is removed in both paths.
 */
using System.Collections.Generic;
using OpenTap;
namespace Tap.Plugins.ObjectModel.Adapters
{
    /// <summary>
    /// Gets the value/"enabled" pairs from objects of type OpenTap.Enabled
    /// </summary>
    internal class EnabledAdapter : ITapMemberInfoAdapter
    {
        public bool HandleProperty(IMemberData memberInfo)
        {
            if (memberInfo.TypeDescriptor is TypeData type)
                return type.Type.DescendsTo(typeof(Enabled<>));
            return false;
        }

        public void Reflect(ref DataObject value, IMemberData memberInfo, object obj, Stack<AdapterAction> actions)
        {
            if (value is DObject dVal)
            {
                var enabled = memberInfo.GetValue(obj) as IEnabled;
                dVal["Enabled"] = new DValue(enabled.IsEnabled);
                DataObject dataObject = new DObject();

                // The Value member is found on the member's type descriptor and read from the
                // wrapper instance, not from the owning object.
                var valueMember = memberInfo.TypeDescriptor.GetMember("Value");
                AdapterEngine.Reflect(ref dataObject, valueMember, enabled, actions);
                var valHidden = dataObject as DObject;
                // don't show 'ReadOnly' flag as it is not a ReadOnly member
                if (valHidden?.ContainsKey("ReadOnly") ?? false)
                    valHidden.Remove("ReadOnly");

                dVal["Value"] = dataObject;
            }
        }

        public DataObject ReflectChanges(DataObject changes, IMemberData memberInfo, ref object obj, Stack<AdapterAction> actions)
        {
            if (changes is DObject dataObj)
            {
                var enabled = memberInfo.GetValue(obj) as IEnabled;
                if (dataObj.ContainsKey("Enabled"))
                {
                    // The flag must parse as a bool. bool.TryParse accepts "true" or "false" in
                    // any letter case, and other text is ignored without adding an error.
                    if (dataObj["Enabled"] is DValue enabledValue && bool.TryParse(enabledValue.Value.ToString(), out bool newEnabled))
                    {
                        // Nothing is written or recorded when the flag already has the submitted
                        // value.
                        if (enabled.IsEnabled != newEnabled)
                        {
                            // IsEnabled is set by reflection directly on the wrapper instance.
                            // Because this bypasses Utilities.SetValue, the next line records the
                            // PropertyChanged option on the action stack itself.
                            enabled.GetType().GetProperty("IsEnabled").SetValue(enabled, newEnabled);
                            Utilities.SetOption(actions,Utilities.PropertyChanged, "");
                        }
                    }
                }
                if (dataObj.ContainsKey("Value"))
                {
                    if (dataObj["Value"] is DObject valueChanges)
                    {
                        var valueMember = memberInfo.TypeDescriptor.GetMember("Value");
                        // ReflectBack applies the nested value edits to the wrapper through the
                        // ref. The result stored here is replaced again by the final Reflect.
                        dataObj["Value"] = AdapterEngine.ReflectBack<IEnabled>(valueChanges, valueMember, ref enabled, actions);

                        // don't show 'ReadOnly' flag as it is not a ReadOnly member
                        var valHidden = dataObj["Value"] as DObject;
                        if (valHidden?.ContainsKey("ReadOnly") ?? false)
                            valHidden.Remove("ReadOnly");
                    }
                }                
            }
            Reflect(ref changes, memberInfo, obj, actions);
            return changes;
        }
    }
}
