/*
 * Adds an "ExternalParameter" section, with an Enabled flag and a Name, to the reflected data of a
 * test step property. It also turns edits of that flag into adding the property to, or removing it
 * from, the owning test plan's external parameters. Reflect and ReflectChanges share the same
 * guards: they do nothing while an ExternalParametersAdapter action is on the stack, when the
 * object is not a test step, or when CanBeExternalParameter rejects the property.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using OpenTap;

namespace Tap.Plugins.ObjectModel.Adapters
{
    internal class ExternalParameterOnStepAdapter : ITapMemberInfoAdapter
    {
        /// <summary>
        /// Claims every member; the real filtering happens in CanBeExternalParameter, and members
        /// that fail it get no section.
        /// </summary>
        public bool HandleProperty(IMemberData memberInfo)
        {
            return true;
        }

        public void Reflect(ref DataObject value, IMemberData memberInfo, object obj, Stack<AdapterAction> actions)
        {
            // ExternalParametersAdapter pushes itself on the stack when it reflects a parameter's
            // underlying property, so this keeps a second section out of data that already gets
            // its own ExternalParameter entry.
            if (actions.Any(s => s.Adapter is ExternalParametersAdapter))
                return;

            if (!(obj is ITestStep step))
                return;

            if (!CanBeExternalParameter(memberInfo, step, out var isExternalParameter))
                return;

            DObject valueObj = new DObject
            {
                new DProperty("Enabled", new DValue(isExternalParameter)),
                new DProperty("Name", new DValue(Utilities.GetExternalParameterName(obj, memberInfo)))
            };

            // The section can only be stored on a dictionary-shaped value.
            if (value is DObject dObj)
            {
                dObj[PropertyName] = valueObj;
            }
        }
        
        private string PropertyName = "ExternalParameter";

        /// <summary>
        /// isExternalParameter is assigned before any rejection, so callers see the current state
        /// even on false. A readable, writable, non-XmlIgnore property of a writable step passes
        /// unless its value fails the round trip through StringConvertProvider to a string and
        /// back; even then, string properties and properties that are already external pass.
        /// </summary>
        private bool CanBeExternalParameter(IMemberData property, ITestStep step, out bool isExternalParameter)
        {
            isExternalParameter = Utilities.IsExternalParameter(step, property);

            if (property != null && Helpers.HasAttribute<XmlIgnoreAttribute>(property))
                return false;

            if (step == null || step.IsReadOnly || property == null || !property.Writable || !property.Readable)
                return false;

            object value = null;
            try
            {
                value = StringConvertProvider.GetString(property.GetValue(step));
                StringConvertProvider.TryFromString(value as string, property.TypeDescriptor, step, out value);
            }
            catch { value = null; }

            if (value == null && property.TypeDescriptor != TypeData.FromType(typeof(string)) && !Utilities.IsExternalParameter(step, property) && !isExternalParameter)
                return false;

            return true;
        }

        public DataObject ReflectChanges(DataObject changes, IMemberData memberInfo, ref object obj, Stack<AdapterAction> actions)
        {
            if (actions.Any(s => s.Adapter is ExternalParametersAdapter))
                return changes;

            if (!(obj is ITestStep step))
                return changes;
            
            if (!CanBeExternalParameter(memberInfo, step, out var isExternalParameter))
                return changes;

            // Only a parsable Enabled that differs from the current state changes the plan; e.g.
            // "true" on a property that is not yet external adds it, while "true" on one that
            // already is does nothing.
            if (changes is DObject changesDict && changesDict.ContainsKey(PropertyName))
            {
                if (changesDict[PropertyName] is DObject dict && dict.ContainsKey("Enabled"))
                {
                    if (dict["Enabled"] is DValue enabled && bool.TryParse(enabled.Value.ToString(), out var isDynamic))
                    {
                        if (isExternalParameter != isDynamic)
                        {
                            var testPlan = Utilities.GetTestPlan(obj);

                            // With no plan, changes are returned without the refresh below.
                            if (testPlan == null)
                                return changes;

                            if (isDynamic)
                            {
                                // A blank or whitespace Name is passed to Add as null.
                                if (dict.ContainsKey("Name") && dict["Name"] is DValue name && !string.IsNullOrWhiteSpace(name.Value.ToString()))
                                    testPlan.ExternalParameters.Add(step, memberInfo, name.Value.ToString());
                                else
                                    testPlan?.ExternalParameters.Add(step, memberInfo, null);
                            }
                            else
                            {
                                testPlan.ExternalParameters.Remove(step, memberInfo, null);
                            }
                        }
                    }
                }
            }

            // Re-reflecting overwrites the incoming ExternalParameter section with the state after
            // the change.
            Reflect(ref changes, memberInfo, obj, actions);

            return changes;
        }
    }
}
