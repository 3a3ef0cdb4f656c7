/*
 * Presents an enum member as a choice by index. "Values" maps "0", "1" and so on to the display
 * names of the browsable enum values, and "Value" holds the index of the current one. Both
 * directions rebuild the list with EnumValueDescriptor.FromType, so an index means the same thing
 * on the way out and on the way back. EnumValueDescriptor pairs each enum value with its field's
 * member data, and reads its display name from that.
 */
using System;
using System.Collections.Generic;
using OpenTap;
using System.Linq;
using System.ComponentModel;
namespace Tap.Plugins.ObjectModel.Adapters
{

    internal class EnumValuesAdapter : ITapMemberInfoAdapter
    {
        public bool HandleProperty(IMemberData memberInfo)
        {
            //get the descriptor
            if (memberInfo.TypeDescriptor is TypeData type && type.Type.IsEnum)
            {
                return true;
            }
            return false;
        }

        public void Reflect(ref DataObject value, IMemberData memberInfo, object obj, Stack<AdapterAction> actions)
        {
            var memberData = memberInfo.TypeDescriptor as TypeData;
            object currentValue = memberInfo.GetValue(obj);
            List<EnumValueDescriptor> availableValues = EnumValueDescriptor.FromType(memberData.Type);

            // If no listed value matches, for example because the current value is hidden by
            // Browsable(false), FirstOrDefault gives a default descriptor. That descriptor equals
            // no list element, so the index is -1.
            int currentIndex = availableValues.IndexOf((availableValues.FirstOrDefault(o => o.Value.Equals(currentValue))));
            (value as DObject)["Value"] = new DValue(currentIndex.ToString());

            var values = new DObject();
            foreach (int index in Enumerable.Range(0, availableValues.Count()))
            {
                // Keys are list positions as strings. For A, B and C with B hidden, this gives "0"
                // for A and "1" for C.
                values.Add(index.ToString(), availableValues[index].Name);
            }

            (value as DObject)["Values"] = values;
        }

        public DataObject ReflectChanges(DataObject changes, IMemberData memberInfo, ref object obj, Stack<AdapterAction> actions)
        {
            var memberData = memberInfo.TypeDescriptor as TypeData;
            if (changes is DObject dobj && dobj.ContainsKey("Value"))
            {
                if (dobj["Value"] is DValue dvalue)
                {
                    // Setting all available values in case Author do customize some new Enum values during simulation/debugging in runtime
                    int newValIndex = int.Parse(dvalue.Value.ToString());
                    List<EnumValueDescriptor> availableValues = EnumValueDescriptor.FromType(memberData.Type);
                    try
                    {
                        object val = availableValues[newValIndex].Value;
                        Utilities.SetValue(memberInfo, obj, val,actions);    
                    }
                    catch (ArgumentOutOfRangeException ex)
                    {
                        dobj.AddError(ex.Message);
                    }
                    
                }
                else
                {
                    // "Value" was present but not a DValue.
                    dobj.AddError("Format error on property 'Value'");
                }
            }
                
            // reflect consistency
            Reflect(ref changes, memberInfo, obj, actions);
            return changes;
        }
    }

    /// <summary>
    /// Pairs an enum value with the member data of its field, so display attributes can be read per
    /// value.
    /// </summary>
    public struct EnumValueDescriptor
    {
        public string Name
        {
            get {
                // The name is read from the field's display attribute on every access; nothing is
                // cached.
                return Helpers.GetDisplayAttribute(Member).Name;
            }
        }
        public Enum Value { get; set; }
        public IMemberData Member { get; set; }
     
        public static List<EnumValueDescriptor> FromType(Type type)
        {
            // GetEnumValues and GetEnumNames are both ordered by underlying value, so zipping them
            // by position pairs each value with its own field name.
            return type.GetEnumValues().Cast<Enum>().Zip(
                type.GetEnumNames(), (val, name) =>
                    new EnumValueDescriptor
                    {
                        Value = val,
                        Member = MemberData.Create(type.GetMember(name).First())
                    }).Where(item =>
                    {
                        // Only an explicit Browsable(false) hides a value. Fields without the
                        // attribute are kept.
                        var browsableAttr = item.Member.GetAttribute<BrowsableAttribute>();
                        if (browsableAttr == null)
                            return true;
                        return browsableAttr.Browsable;
                    }).ToList();
        }
    }
}
