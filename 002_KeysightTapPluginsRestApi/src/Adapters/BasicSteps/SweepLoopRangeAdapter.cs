/*
 * Exposes the list of swept properties on a SweepLoopRange step to the REST API as a multi-select
 * of indexes. Reflect gathers the eligible numeric properties of all descendant steps, numbers
 * them in collection order, and writes them as choices plus the currently selected indexes.
 * ReflectChanges turns a returned index list into additions and removals on the configured list,
 * stores it, then reflects again so the reply shows the new state. Both rebuild the candidates the
 * same way, so an index names the same property only while the child steps stay unchanged between
 * the two calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OpenTap;
using OpenTap.Plugins.BasicSteps;
using Tap.Plugins.ObjectModel;
using Xml = System.Xml;
using Serialization = System.Runtime.Serialization;
using System.ComponentModel;

namespace Keysight.Tap.Plugins.RestApi.Adapters.BasicSteps
{
    [TapMemberInfo(Group = "Generic", Order = -1000)]
    public class SweepLoopRangeAdapter : ITapMemberInfoAdapter
    {
        /// <summary>
        /// Exact type equality is used, so subclasses of SweepLoopRange and its other list members
        /// are not claimed here.
        /// </summary>
        public bool HandleProperty(IMemberData memberInfo)
        {
            if ((memberInfo.DeclaringType as TypeData)?.Type == typeof(SweepLoopRange) &&
                (memberInfo.TypeDescriptor as TypeData)?.Type == typeof(List<IMemberData>))
            {
                return true;
            }

            return false;
        }
        public void Reflect(ref DataObject value, IMemberData memberInfo, object obj, Stack<AdapterAction> actions)
        {
            ITestStep step = obj as ITestStep;
            HashSet<IMemberData> props = new HashSet<IMemberData>();
            // skipReadOnly follows the sweep step itself, so read-only children are skipped only
            // when the sweep step is editable.
            GetPropertiesFromChildSteps(step, props, !step.IsReadOnly);
            var configuredProps = (List<IMemberData>)memberInfo.GetValue(obj);

            // Only a DObject entry is filled in; any other DataObject passes through unchanged.
            if (value is DObject entry)
            {
                DObject values = new DObject();
                DArray valueArray = new DArray();
                var propIndex = 0;
                foreach(var prop in props)
                {
                    // The step part comes from the property's declaring type, taken from the first
                    // step that contributed the property.
                    var displayName = $"{prop.GetDisplayAttribute().Name} // {prop.DeclaringType.GetDisplayAttribute().Name}";
                    DObject valueItem = new DObject()
                    {
                        {"Text", new DValue(displayName)},
                        {"PropertyName", new DValue(prop.Name)},
                        {"StepName", new DValue(prop.DeclaringType.Name) }
                    };
                    // Keys are positions in the set: with three candidates where the first and
                    // third are configured, Values gets "0", "1" and "2", and Value becomes
                    // ["0","2"].
                    values.Add(propIndex.ToString(), valueItem);
                    if (configuredProps.Contains(prop))
                    {
                        valueArray.Add(new DValue(propIndex.ToString()));
                    }
                    ++propIndex;
                }

                entry["Value"] = valueArray;
                entry["Values"] = values;
            }
        }

        public DataObject ReflectChanges(DataObject changes, IMemberData memberInfo, ref object obj, Stack<AdapterAction> actions)
        {
            ITestStep step = obj as ITestStep;
            HashSet<IMemberData> props = new HashSet<IMemberData>();
            GetPropertiesFromChildSteps(step, props, !step.IsReadOnly);
            var configuredProps = (List<IMemberData>)memberInfo.GetValue(obj);

            if (changes is DObject entry && entry.ContainsKey("Value"))
            {
                if (entry["Value"] is DArray valueArray)
                {
                    // An entry that is not a DValue or does not parse as an int aborts the whole
                    // change with an ArgumentException, before any property is added or removed;
                    // for example ["0","2"] becomes [0,2].
                    var indexes = valueArray.Select(x => (x is DValue item && int.TryParse(item.Value.ToString(), out var v)) ? v : throw new ArgumentException("Value entry could not be parsed")).ToList();

                    var propIndex = 0;
                    foreach (var prop in props)
                    {
                        // Indexes that match no position are ignored, and configured properties
                        // that are not candidates, such as ones on skipped read-only children, are
                        // left in the list.
                        if (indexes.Contains(propIndex) && !configuredProps.Contains(prop))
                        {
                            //prop configured
                            configuredProps.Add(prop);
                        }
                        else if (!indexes.Contains(propIndex) && configuredProps.Contains(prop))
                        {
                            //prop no longer to be configured
                            configuredProps.Remove(prop);
                        }
                        ++propIndex;
                    }
                    Utilities.SetValue(memberInfo, obj, configuredProps, actions);
                }
            }

            // Re-reflecting into the same object makes the reply carry fresh choices and
            // selection; this also runs when no Value key was sent.
            Reflect(ref changes, memberInfo, obj, actions);
            return changes;
        }

        /// <summary>
        /// Get all parameters in the child steps
        /// properties is set by this method
        /// </summary>
        private void GetPropertiesFromChildSteps(ITestStep step, HashSet<IMemberData> properties, bool skipReadOnly = true)
        {
            foreach(ITestStep childStep in step.ChildTestSteps)
            {
                // With skipReadOnly false, read-only child steps are included as well.
                if ((skipReadOnly && !childStep.IsReadOnly) || !skipReadOnly)
                {
                    // Members are read from the runtime type of the child, so properties added by
                    // derived step types are included.
                    foreach(var prop in TypeData.FromType(childStep.GetType()).GetMembers())
                    {
                        // Sweep parameter lists and PropertyInfo members are excluded explicitly,
                        // on top of the numeric check below.
                        if (prop.Writable && prop.Readable &&
                            prop.TypeDescriptor != TypeData.FromType(typeof(List<SweepParam>)) &&
                            prop.TypeDescriptor != TypeData.FromType(typeof(System.Reflection.PropertyInfo)))
                        {
                            if (IsNumeric((prop.TypeDescriptor as TypeData)?.Type))
                            {
                                var browsable = prop.Attributes.OfType<BrowsableAttribute>().FirstOrDefault();
                                if (browsable == null || browsable.Browsable)
                                {
                                    if (!prop.Attributes.Any(s => s is Xml.Serialization.XmlIgnoreAttribute))
                                    {
                                        // Duplicates are matched by name and type descriptor, so
                                        // when two steps share such a property only the first
                                        // found, depth first in child order, is offered.
                                        if (properties.FirstOrDefault(pi => pi.Name == prop.Name && pi.TypeDescriptor == prop.TypeDescriptor) is null)
                                        {
                                            properties.Add(prop);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // Recursion happens even when the child itself was skipped, so descendants of a
                // read-only child can still contribute properties.
                GetPropertiesFromChildSteps(childStep, properties, skipReadOnly);
            }
        }

        /// <summary>
        /// Accepts decimal and the primitive integer and floating-point types; for example int
        /// gives Int32 and true, while bool, char and IntPtr (whose code is Object) give false.
        /// </summary>
        private static bool IsNumeric(Type type, TypeCode typeCode)
        {
            return typeCode == TypeCode.Decimal || 
                type.IsPrimitive
                    && typeCode != TypeCode.Object 
                    && typeCode != TypeCode.Boolean 
                    && typeCode != TypeCode.Char;
        }
        private static bool IsNumeric(Type type)
        {
            return IsNumeric(type, Type.GetTypeCode(type));
        }
    }
}
