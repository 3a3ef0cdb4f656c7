/*
 * Presents ViaPoint list members as a single choice among all via points that the configured
 * instruments expose. Reflect lists those points under "Values", keyed by their position, and sets
 * "Value" to the selected position or empty. ReflectChanges turns a position back into a
 * one-element list, or clears it on empty text. Both methods gather the points the same way, so
 * positions match only while the instrument settings stay unchanged between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OpenTap;

namespace Tap.Plugins.ObjectModel.Adapters
{
    [TapMemberInfo]
    internal class ViaPointAdapter : ITapMemberInfoAdapter
    {
        public bool HandleProperty(IMemberData memberInfo) =>
            memberInfo.TypeDescriptor is TypeData type && type.Type == typeof(List<ViaPoint>);

        public void Reflect(ref DataObject value, IMemberData memberInfo, object obj, Stack<AdapterAction> actions)
        {
            if (value is DObject dObj)
            {
                var selectedViaPoints = memberInfo.GetValue(obj) as List<ViaPoint>;

                var instrumentViaPoints = ComponentSettings<InstrumentSettings>.Current
                    .SelectMany(instr => instr.GetConstProperties<ViaPoint>()).ToList();
                // Defaults to empty so that a selection with no matching instrument point shows as
                // none.
                dObj["Value"] = new DValue("");

                var valuesObject = new DObject();
                for (int i = 0; i < instrumentViaPoints.Count; i++)
                {
                    // If several selected points match, the last wins; for points [A,B,C] and
                    // selection [A,C], "Value" ends as "2".
                    if (selectedViaPoints.Contains(instrumentViaPoints[i]))
                        dObj["Value"] = new DValue($"{i}");
                    var viaPoint = new DObject
                    {
                        ["Name"] = new DValue(instrumentViaPoints[i].Name),
                        ["IsActive"] = new DValue(instrumentViaPoints[i].IsActive),
                        ["DeviceName"] = new DValue(instrumentViaPoints[i].Device.Name),
                        ["DeviceConnected"] = new DValue(instrumentViaPoints[i].Device.IsConnected)
                    };
                    valuesObject.Add($"{i}", viaPoint);
                }

                dObj["Values"] = valuesObject;
            }
        }

        public DataObject ReflectChanges(DataObject changes, IMemberData memberInfo, ref object obj, Stack<AdapterAction> actions)
        {
            if (changes is DObject dObj && dObj.ContainsKey("Value"))
            {
                if (dObj["Value"] is DValue val)
                {
                    // New ViaPoint is set
                    if (val.Value is string text)
                    {
                        // An index outside the gathered list throws from the list indexer; text
                        // that is neither a number nor empty changes nothing.
                        if (int.TryParse(text, out int index))
                        {
                            var instrumentViaPoints = ComponentSettings<InstrumentSettings>.Current
                                .SelectMany(instr => instr.GetConstProperties<ViaPoint>()).ToList();
                            Utilities.SetValue(memberInfo, obj, new List<ViaPoint>() { instrumentViaPoints[index] }, actions);
                        }
                        else if (string.IsNullOrEmpty(text))
                        {
                            Utilities.SetValue(memberInfo, obj, new List<ViaPoint>(), actions);
                        }
                    }
                }
            }
            Reflect(ref changes, memberInfo, obj, actions);
            return changes;
        }
    }
}
