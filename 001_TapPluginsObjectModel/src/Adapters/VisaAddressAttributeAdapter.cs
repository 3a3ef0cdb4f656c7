/*
 * Offers address suggestions for members marked with DeviceAddressAttribute. Each Reflect creates
 * every IDeviceDiscovery plugin type and asks those that can detect the attribute for addresses.
 * It gathers the addresses in a set and writes them under "Values" as a DArray. ReflectChanges
 * applies nothing itself and only refreshes that list.
 */
using System;
using System.Collections.Generic;
using OpenTap;

namespace Tap.Plugins.ObjectModel.Adapters
{
    internal class VisaAddressAttributeAdapter : ITapMemberInfoAdapter
    {
        public bool HandleProperty(IMemberData memberInfo) => memberInfo.GetAttribute<DeviceAddressAttribute>() != null;

        public void Reflect(ref DataObject value, IMemberData memberInfo, object obj, Stack<AdapterAction> actions)
        {
            if (value is DObject dObj)
            {
                var addressAttribute = memberInfo.GetAttribute<DeviceAddressAttribute>();
                // This needs to be done every time the propogate is called in case the instruments are changed.
                var discoveryTypes = PluginManager.GetPlugins<IDeviceDiscovery>();
                
                // Make sure there are no duplicates
                var addresses = new HashSet<string>();
                foreach (var type in discoveryTypes)
                {
                    // A plugin that fails to construct or detect is skipped, so the addresses from
                    // the other plugins are still offered.
                    try
                    {
                        var discovery = (IDeviceDiscovery)Activator.CreateInstance(type);

                        if (!discovery.CanDetect(addressAttribute))
                            continue;

                        foreach (var address in discovery.DetectDeviceAddresses(addressAttribute))
                        {
                            addresses.Add(address);
                        }
                    }
                    catch
                    {
                    }
                }

                var values = new DArray();

                // Order follows the HashSet enumeration, not the order in which the plugins
                // returned the addresses.
                foreach (var addr in addresses)
                {
                    values.Add(new DValue(addr));
                }

                dObj["Values"] = values;
            }
        }
        public DataObject ReflectChanges(DataObject changes, IMemberData memberInfo, ref object obj, Stack<AdapterAction> actions)
        {
            Reflect(ref changes, memberInfo, obj, actions);
            return changes;
        }
    }
}
