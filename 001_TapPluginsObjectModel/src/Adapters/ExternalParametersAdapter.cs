/*
 * Exposes a test plan's external parameters as one dictionary keyed by parameter name, and writes
 * edits of that dictionary back to the plan. Each entry holds the reflected data of the
 * parameter's first step property, plus a StepProperties array listing every step property bound
 * to it and an ExternalParameter section with its name and enabled flag. ReflectChanges applies a
 * value first, then removals of step properties, then renames or disabling, in that order. It then
 * rebuilds the two extra sections from the plan and appends the parameters that were not edited.
 * When the changes are a dictionary, the result lists every parameter the plan has afterwards.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using OpenTap;

namespace Tap.Plugins.ObjectModel.Adapters
{
    public class ExternalParametersAdapter : TapObjectAdapter
    {
        /// <summary>
        /// Applied after each reflection of a parameter value, in both directions.
        /// </summary>
        private ValidationRulesAdapter _validationAdapter = new ValidationRulesAdapter();

        private static readonly TraceSource RestLog = Log.CreateSource(Helpers.StandardLogSourceName);

        public override void Reflect(ref DataObject value, object obj, Stack<AdapterAction> actions)
        {
            TestPlan plan = obj as TestPlan;
            // All steps, nested ones included, are collected once and reused to list the bound
            // step properties of each parameter.
            var steps = plan.ChildTestSteps.RecursivelyGetAllTestSteps(TestStepSearch.All);

            if (value is DObject dict)
            {
                foreach (var parameter in plan.ExternalParameters.Entries)
                {
                    DataObject parameterValue = new DObject();
                    ReflectParameter(ref parameterValue, parameter, steps, plan);
                    // Keys are parameter names, so ReflectChanges can look each entry up again
                    // with ExternalParameters.Get.
                    dict[parameter.Name] = parameterValue;
                }
            }
        }

        private void ReflectParameter(ref DataObject value, ExternalParameter parameter, IEnumerable<ITestStep> steps, TestPlan testPlan)
        {
            // The first bound step and its first property stand for the whole parameter; their
            // value and type shape the reflected entry.
            var step = parameter.Properties.FirstOrDefault().Key;
            var property = parameter.Properties.FirstOrDefault().Value.FirstOrDefault();
            Stack<AdapterAction> actions = new Stack<AdapterAction>();
            // This marker makes ExternalParameterOnStepAdapter skip the property, since the entry
            // gets its own ExternalParameter section below.
            actions.Push(new AdapterAction(new ExternalParametersAdapter(), null, value));
            AdapterEngine.Reflect(ref value, property, step, actions);
            _validationAdapter.Reflect(ref value, property, step, null);
            
            if (value is DObject dict)
            {
                // Set after the adapter engine and validation have run, so these keys replace
                // anything those produced under the same names.
                dict["StepProperties"] = CreateStepProperties(parameter, steps);
                dict["ExternalParameter"] = CreateExternalParameterInfo(parameter);
            }
        }

        private DataObject CreateExternalParameterInfo(ExternalParameter parameter)
        {
            return new DObject
            {
                ["Name"] = new DValue(parameter.Name),
                ["Enabled"] = new DValue(true)
            };
        }

        /// <summary>
        /// Produces one entry per bound step property, ordered by step and then by the step's bound
        /// properties. For example, a parameter bound to Frequency on two steps gives two entries
        /// that differ in StepId and StepName. Steps not bound to the parameter are skipped.
        /// </summary>
        private static DArray CreateStepProperties(ExternalParameter parameter, IEnumerable<ITestStep> steps)
        {
            DArray stepProperties = new DArray();
            foreach (var step in steps)
            {
                var props = parameter.GetProperties(step);

                if (props == null)
                    continue;

                foreach (var property in props)
                {
                    DObject dict = new DObject
                    {
                        ["StepId"] = new DValue(step.Id),
                        ["PropertyDisplayName"] = new DValue(Helpers.GetDisplayAttribute(property).Name),
                        ["PropertyName"] = new DValue(property.Name),
                        ["StepName"] = new DValue(step.GetFormattedName())
                    };

                    stepProperties.Add(dict);
                }
            }

            return stepProperties;
        }

        public override DataObject ReflectChanges(DataObject changes, ref object obj, Stack<AdapterAction> actions)
        {
            TestPlan plan = obj as TestPlan;
            DObject changed = new DObject();

            if (changes is DObject dict)
            {
                // Unknown names are collected into a list before removal, so dict is not modified
                // while it is being enumerated; each one is logged and ignored.
                var nonExistingParameters = dict.Where(s => plan.ExternalParameters.Get(s.Key) == null).Select(p => p.Key.ToString()).ToList();

                foreach (var key in nonExistingParameters)
                {
                    Log.Error(RestLog, $"External Parameter with name '{key}' could not be found.");
                    dict.Remove(key);
                }

                foreach (var change in dict)
                {
                    ExternalParameter parameter = plan.ExternalParameters.Get(change.Key);
                    DataObject val = change.Value;
                    // Errors from an earlier reflection are dropped so they are not fed back into
                    // the property.
                    RemoveErrors(ref val);
                    // The two extra sections are set aside because reflectBackValue replaces val
                    // with freshly reflected data. They are reattached afterwards for the later
                    // passes.
                    DObject savedProperties = SaveProperties(val);
                    var property = parameter.Properties.FirstOrDefault().Value.FirstOrDefault();
                    object step = parameter.Properties.FirstOrDefault().Key;
                    // The value is reflected into the first bound step property, and the converted
                    // result read back from it becomes the parameter's value.
                    parameter.Value = reflectBackValue(ref val, property, step, actions);
                    ReattachSavedProperties(val, savedProperties);
                    changed[change.Key] = val;
                }

                // Step-property removals run before renames because reflectBackStepProperties
                // finds the parameter by the name it has in the request.
                foreach (var change in dict)
                {
                    reflectBackStepProperties(changed[change.Key], change.Key, plan);
                }

                // A parameter can vanish in the previous pass, hence the null check.
                foreach (var change in dict)
                {
                    ExternalParameter parameter = plan.ExternalParameters.Get(change.Key);
                    if (parameter != null)
                    {
                        reflectBackExternalParameter(changed[change.Key], change.Key, plan, parameter, out var newParameter);
                        // The entry is copied under the new name. The old key stays in changed and
                        // is dropped by RemoveNonExistingParameters once no parameter carries that
                        // name; disabled parameters are dropped there as well.
                        changed[newParameter.Name] = changed[change.Key];
                    }
                }

                changed = RemoveNonExistingParameters(plan, changed);
                var steps = plan.ChildTestSteps.RecursivelyGetAllTestSteps(TestStepSearch.All);
                // Both sections are rebuilt from the plan, replacing what the request sent, so
                // they show removals, renames and merges.
                foreach (var change in changed)
                {
                    ExternalParameter parameter = plan.ExternalParameters.Get(change.Key);
                    (change.Value as DObject)["StepProperties"] = CreateStepProperties(parameter, steps);
                    (change.Value as DObject)["ExternalParameter"] = CreateExternalParameterInfo(parameter);
                }
                
                // Parameters not mentioned in the request are reflected fresh, so the result
                // covers the whole plan.
                foreach (var parameter in plan.ExternalParameters.Entries.Where(s => !changed.ContainsKey(s.Name)))
                {
                    DataObject parameterValue = new DObject();
                    ReflectParameter(ref parameterValue, parameter, steps, plan);
                    changed[parameter.Name] = parameterValue;
                }
            }

            return changed;
        }
        
        /// <summary>
        /// For each section, the saved copy is restored, or the key is removed when the request had
        /// none. This way, data produced by re-reflection never stands in for a missing section.
        /// </summary>
        private void ReattachSavedProperties(DataObject value, DObject savedProperties)
        {
            if (value is DObject dict)
            {
                foreach (var savedProperty in savingProperties)
                {
                    if (savedProperties.ContainsKey(savedProperty))
                        dict[savedProperty] = savedProperties[savedProperty];
                    else if (dict.ContainsKey(savedProperty))
                        dict.Remove(savedProperty);
                }
            }
        }
        
        private DObject SaveProperties(DataObject value)
        {
            DObject saveProp = new DObject();
            if (value is DObject dict)
            {
                foreach (var savedProperty in savingProperties)
                {
                    if (dict.ContainsKey(savedProperty))
                        saveProp[savedProperty] = dict[savedProperty];
                }
            }

            return saveProp;
        }

        private DObject RemoveNonExistingParameters(TestPlan plan, DObject changed)
        {
            DObject dict = new DObject();
            foreach (var name in changed.Keys.Where(s => plan.ExternalParameters.Get(s) != null))
            {
                dict[name] = changed[name];
            }

            return dict;
        }

        private void RemoveErrors(ref DataObject value)
        {
            if (value is DObject dict && dict.ContainsKey("Errors"))
                dict.Remove("Errors");
        }

        /// <summary>
        /// Keys of the sections that ReflectChanges handles itself instead of passing them to the
        /// property adapters.
        /// </summary>
        private List<string> savingProperties = new List<string>()
        {
            "StepProperties", "ExternalParameter"
        };

        private object reflectBackValue (ref DataObject value, IMemberData propertyInfo, object step, Stack<AdapterAction> actions)
        {
            // ReflectBack writes the value into the step and returns re-reflected data, which
            // replaces value for the caller.
            value = AdapterEngine.ReflectBack<object>(value, propertyInfo, ref step, actions);
            _validationAdapter.Reflect(ref value, propertyInfo, step, null);
            // Reading back from the step gives the value as converted and stored, not the raw
            // request data.
            return propertyInfo.GetValue(step);
        }

        /// <summary>
        /// newParameter starts as the original and changes only when a rename succeeds. A Name
        /// equal to the current one is ignored. Enabled false detaches every bound step property of
        /// the parameter under its possibly new name, then cleans the collection.
        /// </summary>
        private void reflectBackExternalParameter(DataObject value, string key, TestPlan plan, ExternalParameter originalParameter, out ExternalParameter newParameter)
        {
            newParameter = originalParameter;
            if (value is DObject changes)
            {
                if (changes.ContainsKey("ExternalParameter") && changes["ExternalParameter"] is DObject dict)
                {
                    if (dict.ContainsKey("Name"))
                    {
                        if (dict["Name"] is DValue name && name.Value.ToString() != originalParameter.Name)
                        {
                            changeName(name.Value.ToString(), originalParameter, plan, out newParameter);
                        }
                    }
                    if (dict.ContainsKey("Enabled"))
                    {
                        if (dict["Enabled"] is DValue name && bool.TryParse(name.Value.ToString(), out var enabled))
                        {
                            if (!enabled)
                            {
                                var steps = plan.ChildTestSteps.RecursivelyGetAllTestSteps(TestStepSearch.All).ToList();
                                // The parameter is looked up again by newParameter.Name so that a
                                // rename made earlier in this call is honored.
                                var parameter = plan.ExternalParameters.Get(newParameter.Name);
                                for(int i = 0; i < steps.Count; i++)
                                {
                                    var props = parameter.GetProperties(steps[i])?.ToList();
                                    if(props != null)
                                    {
                                        for(int j =0; j < props.Count; j++)
                                            plan.ExternalParameters.Remove(steps[i], props[j], parameter.Name);
                                    }
                                }
                                plan.ExternalParameters.Clean();
                                Log.Debug(RestLog, $"Removed external parameter '{newParameter.Name}'.");
                            }
                        }   
                    }
                }
            }
        }

        /// <summary>
        /// The StepProperties array acts as a keep list: any bound step property with no entry
        /// matching both its StepId and PropertyName is removed from the parameter. For example,
        /// with Frequency bound on steps A and B and only A listed, B is detached; an empty array
        /// detaches all. Entries for unbound properties add nothing.
        /// </summary>
        private void reflectBackStepProperties(DataObject value, string key, TestPlan plan)
        {
            if (value is DObject changes)
            {
                if (changes.ContainsKey("StepProperties") && changes["StepProperties"] is DArray steps)
                {
                    var parameter = plan.ExternalParameters.Entries.FirstOrDefault(entry => entry.Name == key);
                    if (parameter == null)
                        return;
                    var stepsList = plan.ChildTestSteps.RecursivelyGetAllTestSteps(TestStepSearch.All).ToList();
                    for (int i = 0; i < stepsList.Count; i++)
                    {
                        var props = parameter.GetProperties(stepsList[i])?.ToList();
                        if (props != null)
                        {
                            for (int p = 0; p < props.Count; p++)
                            {
                                
                                if (!steps.Any(s =>
                                {
                                    // Both ids are compared through ToString, so the request must
                                    // carry the step's Id in its string form.
                                    if (s is DObject obj && obj.ContainsKey("StepId") && obj["StepId"] is DValue stepId
                                        && stepId.Value.ToString() == stepsList[i].Id.ToString()
                                        && obj.ContainsKey("PropertyName") && obj["PropertyName"] is DValue propName &&
                                        propName.Value.ToString() ==
                                        props[p].Name)
                                        return true;
                                    return false;
                                }))
                                {
                                    plan.ExternalParameters.Remove(stepsList[i], props[p], parameter.Name);
                                    plan.ExternalParameters.Clean();
                                    Log.Debug(RestLog, $"Removed '{props[p].Name}' from external parameter '{parameter.Name}'.");
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Renaming moves every bound step property from the original parameter to newName. If a
        /// parameter with that name already exists, the two are merged only when the type names of
        /// their first properties agree. Otherwise an error is logged and nothing changes.
        /// </summary>
        private void changeName(string newName, ExternalParameter originalParameter, TestPlan plan, out ExternalParameter newParameter)
        {
            newParameter = originalParameter;
            if (originalParameter.Name == newName)
                return;
            var existingParameter = plan.ExternalParameters.Entries.FirstOrDefault(entry => entry.Name == newName);

            if (existingParameter != null)
            {
                var currentType = originalParameter.PropertyInfos.FirstOrDefault().TypeDescriptor;
                var newType = existingParameter.PropertyInfos.FirstOrDefault().TypeDescriptor;

                if (currentType.Name != newType.Name)
                {
                    Log.Error(RestLog,
                        $"External parameter '{newParameter.Name}' can not be merged with '{newName}' due to incompatible types.");
                    return;
                }

                Log.Debug(RestLog, $"Merging external parameter '{newParameter.Name}' with '{newName}'.");
            }
            // The value is read before the properties are moved and assigned to the resulting
            // parameter afterwards, so after a merge the merged parameter takes the renamed
            // parameter's value.
            var value = originalParameter.Value;
            var steps = plan.ChildTestSteps.RecursivelyGetAllTestSteps(TestStepSearch.All).ToList();
            for (int i = 0; i < steps.Count; i++)
            {
                var props = originalParameter.GetProperties(steps[i])?.ToList();
                if (props != null)
                {
                    for (int j = 0; j < props.Count; j++)
                    {
                        plan.ExternalParameters.Remove(steps[i], props[j], originalParameter.Name);
                        // newParameter ends as the parameter returned by the last Add; if no bound
                        // properties are found, it stays the original.
                        newParameter = plan.ExternalParameters.Add(steps[i], props[j], newName);
                    }
                }
            }

            newParameter.Value = value;
        }
    }
}
