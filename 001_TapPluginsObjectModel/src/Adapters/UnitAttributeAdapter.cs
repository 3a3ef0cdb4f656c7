/*
 * Publishes a member's UnitAttribute settings and its value in two forms: "Value", reflected with
 * the caller's actions so SimpleAdapter formats the number with the unit, and "RawValue",
 * reflected with an empty stack so no unit applies. ReflectChanges parses each of the two keys
 * present back into the member, then returns a fresh reflection.
 */
using System.Collections;
using System.Collections.Generic;
using OpenTap;

namespace Tap.Plugins.ObjectModel.Adapters
{
    class UnitAttributeAdapter : ITapMemberInfoAdapter
    {
        public bool HandleProperty(IMemberData memberInfo)
        {
            return memberInfo.GetAttribute<UnitAttribute>() != null;
        }

        public void Reflect(ref DataObject value, IMemberData memberInfo, object obj, Stack<AdapterAction> actions)
        {
            DObject dprop = value as DObject;
            if (dprop == null)
                return;
            if (!Helpers.HasAttribute<UnitAttribute>(memberInfo))
                return;
            UnitAttribute unit = memberInfo.GetAttribute<UnitAttribute>();
            DObject dUnit = new DObject
            {
                {"PreScaling", unit.PreScaling},
                {"StringFormat", unit.StringFormat},
                {"Unit", unit.Unit},
                {"UseEngineeringPrefix", unit.UseEngineeringPrefix},
                {"UseRanges", unit.UseRanges}
            };

            dprop["Unit"] = dUnit;

            DataObject scaledValue = new DValue("");
            // The caller's actions are passed on; SimpleAdapter looks among them for a
            // UnitAttributeAdapter action.
            AdapterEngine.Reflect(ref scaledValue, memberInfo.GetValue(obj), actions);

            dprop["Value"] = scaledValue;

            DataObject scaledBackValue = new DValue("");
            // An empty stack means SimpleAdapter finds no unit action and writes the number
            // plainly.
            AdapterEngine.Reflect(ref scaledBackValue, memberInfo.GetValue(obj), new Stack<AdapterAction>());
            dprop["RawValue"] = scaledBackValue;

            value = dprop;
        }

        public DataObject ReflectChanges(DataObject changes, IMemberData memberInfo, ref object obj, Stack<AdapterAction> actions)
        {
            DObject dprop = changes as DObject;
            // A non-DObject change yields an empty dprop, so nothing is set.
            if (dprop == null)
                dprop = new DObject();
            if (!Helpers.HasAttribute<UnitAttribute>(memberInfo))
                return changes;
            var currentValue = memberInfo.GetValue(obj);
            // RawValue is parsed without actions, so no unit applies. If both keys are present,
            // Value is applied last and wins.
            if (dprop.ContainsKey("RawValue"))
            {
                dprop["RawValue"] = AdapterEngine.ReflectBack<object>(dprop["RawValue"], ref currentValue);
                Utilities.SetValue(memberInfo, obj, currentValue, actions);
            }

            if (dprop.ContainsKey("Value"))
            {
                dprop["Value"] = AdapterEngine.ReflectBack<object>(dprop["Value"], ref currentValue, actions);
                Utilities.SetValue(memberInfo, obj, currentValue, actions);
            }
            // The result shows the stored value in both forms.
            Reflect(ref changes, memberInfo, obj, actions);
            return changes;
        }
    }
}
