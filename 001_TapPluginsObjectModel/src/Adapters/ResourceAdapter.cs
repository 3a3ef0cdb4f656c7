/*
 * Exposes OpenTAP resources to a client in two ways. A resource object appears with an editable
 * Name and a reported IsConnected state. A member that holds a resource appears as a numbered list
 * of candidates, plus the index of the current one. The candidates come from the
 * ComponentSettingsList container for the member's type. Listing and assignment fetch and filter
 * them the same way, so an index the client got from Reflect picks the same item in ReflectChanges
 * as long as the container keeps its order.
 */
using OpenTap;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Tap.Plugins.ObjectModel.Adapters
{
    [Display("Resource")]
    internal class ResourceAdapter : TapObjectAdapter, ITapMemberInfoAdapter
    {
        public override void Reflect(ref DataObject value, object obj, Stack<AdapterAction> actions)
        {
            // The cast throws if obj is not an IResource, and fields are only written when value
            // is a DObject.
            var resource = (IResource)obj;
            if(value is DObject dvalue)
            {
                dvalue["Name"] = new DValue(resource.Name);
                dvalue["IsConnected"] = new DValue(resource.IsConnected);
            }
        }
        /// <summary>
        /// Only a plain value under Name is applied to the resource. IsConnected is read-only and
        /// is overwritten with the live state, and the closing Reflect writes both fields again
        /// from the resource.
        /// </summary>
        public override DataObject ReflectChanges(DataObject changes, ref object obj, Stack<AdapterAction> actions)
        {
            var resource = (IResource)obj;

            if (changes is DObject dobject)
            {
                if (dobject.ContainsKey("Name"))
                {
                    if (dobject["Name"] is DValue dvalue) // Only update data if it is a changeable property.
                    {
                        resource.Name = dvalue.Value.ToString();
                        dvalue = new DValue(resource.Name);
                    }
                }

                dobject["IsConnected"] = new DValue(resource.IsConnected);
            }

            Reflect(ref changes, obj, actions);
            return changes;
        }

        /// <summary>
        /// Adds display metadata to each selectable entry built in the member Reflect, for resource
        /// types that carry a Display attribute.
        /// </summary>
        private DisplayAttributeAdapter displayAttributeAdapter = new DisplayAttributeAdapter();
        public DataObject ReflectChanges(DataObject changes, IMemberData memberInfo, ref object obj, Stack<AdapterAction> actions)
        {
            // If member info is a member, get its type descriptor. Else, get it as a type.
            // This is beacuse this function is the first reached when menu buttons with value sources are clicked.
            TypeData type = memberInfo as TypeData;
            if (type is null) type = memberInfo.TypeDescriptor as TypeData;
            if (type is null) throw new Exception("Unable to identify the type for "+memberInfo.Name+" ");

            // Without a Value key there is nothing to assign, so the reply is just the current
            // selection list.
            if (!(changes is DObject) || !(changes as DObject).ContainsKey("Value"))
            {
                Reflect(ref changes, memberInfo, obj, actions);
                return changes;
            }
            else
            {
                int result;
                // A Value that does not parse as an integer leaves the member unchanged and
                // returns changes as received, without the selection list.
                if (int.TryParse(((changes as DObject)["Value"] as DValue).Value.ToString(), out result))
                {
                    var selectables = GetSelectables(type.Type);
                    SetNewValue(ref obj, memberInfo, result, selectables, actions);

                    Reflect(ref changes, memberInfo, obj, actions);

                    // Example: with three selectables, Value "1" assigns the second one. Value "5"
                    // or "-1" matches no position in SetNewValue, so the member keeps its value,
                    // the list is reflected and an out-of-bounds error is attached.
                    if (result > selectables.Count - 1 || result < 0)
                    {
                        (changes as DObject).AddError(ListAdapter.OutOfBoundsMessage);
                    }
                }

                return changes;
            }
        }

        /// <summary>
        /// Walks the list counting positions and assigns the item at position result through
        /// Utilities.SetValue. An index outside the list assigns nothing.
        /// </summary>
        private void SetNewValue(ref object obj, IMemberData memberData, int result, List<object> selectables, Stack<AdapterAction> actions)
        {
            var counter = 0;
            foreach (var item in selectables)
            {
                if (counter == result)
                {
                    Utilities.SetValue(memberData, obj, item, actions);
                    return;
                }
                counter++;
            }
        }

        /// <summary>
        /// Takes every item in the container for the type and keeps those whose runtime type
        /// Helpers.DescendsTo accepts against it, in container order. That order gives the indexes
        /// used by both Reflect and ReflectChanges.
        /// </summary>
        private List<object> GetSelectables(Type propertyType)
        {
            return ComponentSettingsList.GetContainer(propertyType).Cast<object>().Where(item => Helpers.DescendsTo(item.GetType(), propertyType)).ToList();
        }

        public void Reflect(ref DataObject value, IMemberData memberInfo, object obj, Stack<AdapterAction> actions)
        {
            TypeData type = memberInfo.TypeDescriptor as TypeData;
            var selectables = GetSelectables(type.Type);

            var selectedItem = memberInfo.GetValue(obj);

            DValue selectedValue = new DValue("");
            DObject selections = new DObject();

            // Entries are keyed by their position as a string, "0", "1" and so on, which is the
            // index ReflectChanges parses back.
            int counter = 0;

            foreach (IResource comp in selectables)
            {
                DataObject values = new DObject()
                {
                    { "Text", new DValue((comp.ToString()??""))},
                    {"Name",new DValue(comp.Name??"") },
                    {"ValueType", new DValue(ValueTypes.Resource.ToString()) },
                    {"TypeName",new DValue(comp.GetType().FullName) }
                };

                if (TypeData.GetTypeData(comp).HasAttribute<DisplayAttribute>())
                {
                    displayAttributeAdapter.Reflect(ref values, comp, actions);
                }

                selections.Add(counter.ToString(), values);
                // The selection is matched by reference. Example: if the current value is the
                // second item, Value becomes "1". If the current value is null or not in the list,
                // Value stays the empty string.
                if (selectedItem != null && selectedItem == comp)
                {
                    selectedValue = new DValue(counter.ToString());
                }
                counter++;
            }

            if (value is DObject dvalue)
            {

                dvalue.Add("Value", selectedValue);
                dvalue.Add("Values", selections);
            }
        }

        /// <summary>
        /// Claims a member only when a ComponentSettingsList container exists for its declared
        /// type.
        /// </summary>
        public bool HandleProperty(IMemberData memberInfo)
        {
            if (memberInfo.TypeDescriptor is TypeData typeData)
            {
                return (ComponentSettingsList.GetContainer(typeData.Type) != null);
            }
            else
                return false;
        }
    }
}
