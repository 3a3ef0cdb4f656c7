/*
 * Shows a Port member declared on a Connection type as a choice among the ports of all configured
 * instruments and DUTs. "Values" lists each port's Name and FullName under its index, and "Value"
 * holds the current port's index. ReflectChanges reads an index back and resolves it against the
 * same port list.
 */
using OpenTap;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Tap.Plugins.ObjectModel.Adapters
{
    [TapMemberInfo(Group = "Generic", Order= 0)]
    class PortAdapter : ITapMemberInfoAdapter
    {
        public bool HandleProperty(IMemberData memberInfo)
        {
            if (memberInfo.TypeDescriptor is TypeData type)
            {
                if ((type.Type == typeof(Port)) && memberInfo.DeclaringType is TypeData declaring && Helpers.DescendsTo(declaring.Type, typeof(Connection)))
                    return true;
            }
            return false;
        }

        IEnumerable<Port> GetPorts(IResource device)
        {
            
            return device.GetConstProperties<Port>();
            
        }

        public void Reflect(ref DataObject value, IMemberData memberInfo, object obj, Stack<AdapterAction> actions)
        {
            if (value is DObject dObj)
            {
                // Instruments come first, then DUTs. An index stays meaningful only while this
                // list is unchanged between Reflect and ReflectChanges.
                List<Port> ports = GetPorts();
                var currentPort = memberInfo.GetValue(obj);
                DObject portObj = new DObject();
                // Stays "" when the current port is not in the list, including when it is null.
                dObj["Value"] = new DValue("");
                for (int i = 0; i < ports.Count; i++)
                {
                    if (currentPort == ports[i])
                        dObj["Value"] = new DValue(i.ToString());
                    DObject port = new DObject { ["Name"] = new DValue(ports[i].Name), ["FullName"] = new DValue(ports[i].ToString()) };

                    portObj.Add(new DProperty(i.ToString(), port));
                }
                dObj["Values"] = portObj;
            }
        }

        List<Port> GetPorts()
        {
            var dutPorts = ComponentSettings<DutSettings>.Current.SelectMany(GetPorts);
            return ComponentSettings<InstrumentSettings>.Current.SelectMany(GetPorts).Concat(dutPorts).ToList();
        }

        public DataObject ReflectChanges(DataObject changes, IMemberData memberInfo, ref object obj, Stack<AdapterAction> actions)
        {
            if (changes is DObject dObj)
            {
                if (dObj.ContainsKey("Value"))
                {
                    if (dObj["Value"] is DValue dValue)
                    {
                        // Only a numeric string is applied, and other values leave the member
                        // unchanged. An index outside the list makes the indexer throw.
                        if (dValue.Value is string str &&  int.TryParse(str, out int val))
                            Utilities.SetValue(memberInfo, obj, GetPorts()[val], actions);
                    }
                }
    
            }
            
            Reflect(ref changes, memberInfo, obj, actions);
            return changes;
        }
    }
}
