using System.Collections.Generic;
using OpenTap;
using System.Linq;
using System;

namespace Tap.Plugins.ObjectModel.Adapters
{
    /// <summary>
    /// This adapter is the parent adapter for IInputs to use with the DOM. 
    /// The Dom uses Rest, not a persistent instance, therefore, we must design
    /// a method to keep track of all the possible options with this input.
    /// 
    /// This relies on using the index for each of the values.
    /// </summary>
    internal class InputAdapter : ITapMemberInfoAdapter
    {
        public bool HandleProperty(IMemberData memberInfo)
        {
            // Input - must be something that supports IInput
            return typeof(IInput).IsAssignableFrom((memberInfo.TypeDescriptor as TypeData).Type);
        }

        /// <summary>
        /// Lists every output reachable from this step as a numbered choice; Value holds the chosen
        /// index as a string, or empty when nothing matches.
        /// </summary>
        public void Reflect(ref DataObject value, IMemberData memberInfo, object obj, Stack<AdapterAction> actions)
        {
            var property = memberInfo.GetValue(obj) as IInput;

            ITestStep currentTestStep = obj as ITestStep;
            IEnumerable<IInput> listOfEntities = GetStepsWithOutputs(currentTestStep, memberInfo);

            // Output - need an object appended that assigns an index, such that within the Description
            // we can find which TestStep and which property is being specified.
            // For simplicity sake, we are keeping track of which item in the list we are currently at
            // To make it easier to search later
            var dValueInput = new DValue("");
            DObject selections = new DObject();
            int index = 0;

            foreach (IInput input in listOfEntities)
            {
                selections.Add(index.ToString(), new DObject
                {
                    { "Text",        new DValue(input.Property.Name + " from " + input.Step.Name) },
                    { "ValueType" ,  new DValue(ValueTypes.StepProperty.ToString()) },
                    { "Id",          new DValue(input.Step.Id.ToString()) },
                    { "Property" ,   new DValue(input.Property.Name) },
                    { "TypeName" ,   new DValue(input.Property.TypeDescriptor.Name) },
                    { "StepName" ,   new DValue(input.Step.Name) }
                });
                
                // The selection is matched by step reference and property name, so a property that
                // is not among the listed outputs leaves Value empty.
                if (property != null && input.Step == property.Step && input.Property.Name == property.Property.Name)
                {
                    dValueInput = new DValue(index.ToString());
                }
                index++;
            }

            if (value is DObject dObj)
            {
                dObj.Add("Value", dValueInput);
                dObj.Add("Values", selections);
            }
        }

        /// <summary>
        /// Candidates come from every step in the plan except this step and its ancestors; the
        /// order comes from RecursivelyGetAllTestSteps and must stay stable between Reflect and
        /// ReflectChanges because selections travel as indexes.
        /// </summary>
        internal IEnumerable<IInput> GetStepsWithOutputs(ITestStep currentStep, IMemberData memberData)
        {
            if (currentStep == null)
            {
                return new List<IInput>();
            }

            // Find the indexed order of test steps and iterate them out
            List<ITestStep> allSteps = currentStep.GetParent<TestPlan>().ChildTestSteps.RecursivelyGetAllTestSteps(TestStepSearch.All).ToList();

            // Find curr position in the tree to exclude those subsequent steps
            var previousSteps = new List<ITestStep>();
            ITestStepParent nextLevel = currentStep;
            // Walks up to the plan, so a step not under a TestPlan never terminates this loop
            // normally and fails at the null parent.
            while (!(nextLevel is TestPlan))
            {
                previousSteps.Add(nextLevel as ITestStep);
                nextLevel = nextLevel.Parent;
            }
            allSteps = allSteps.Except(previousSteps).ToList();

            List<IInput> inputs = new List<IInput>();
            foreach (var step in allSteps)
            {
                var outputs = TypeData.GetTypeData(step).GetMembers().Where(prop => Helpers.HasAttribute<OutputAttribute>(prop));
                foreach (var output in outputs)
                {
                    // A new input of the member's own type is created per output, so the member
                    // type needs a parameterless constructor.
                    IInput input = (IInput)Activator.CreateInstance((memberData.TypeDescriptor as TypeData).Type, new object[] { });
                    input.Step = step;
                    input.Property = output;

                    // Outputs whose type the input restricts are left out, which also shifts the
                    // indexes of later entries.
                    if (input is IInputTypeRestriction restriction && !restriction.SupportsType(output.TypeDescriptor))
                    {
                        //Do not add if there is restriction and the type is not supported
                    }
                    else
                    {
                        inputs.Add(input);
                    }
                }
            }
            return inputs;
        }


        /// <summary>
        /// Malformed changes are answered with the current state. An index is resolved against a
        /// freshly rebuilt output list; an empty value resets the member to a new empty input.
        /// </summary>
        public DataObject ReflectChanges(DataObject changes, IMemberData memberInfo, ref object obj, Stack<AdapterAction> actions)
        {
            // If this part failes, at least need to make sure it is set to the object, as such isn't we'll run another parser
            // to set the DOM incorrectly
            // simple stupid failsafe
            if (!(changes is DObject) || !(changes as DObject).ContainsKey("Value") || !(obj is ITestStep))
            {
                Reflect(ref changes, memberInfo, obj, actions);
                return changes;
            }

            string textValue = (((changes as DObject)["Value"] as DValue).Value).ToString();
            if (Int32.TryParse(textValue, out int indexOutput))
            {
                IEnumerable<IInput> listOfEntities = GetStepsWithOutputs(obj as ITestStep, memberInfo);
                SetNewValue(ref obj, memberInfo, indexOutput, listOfEntities, actions);

                Reflect(ref changes, memberInfo, obj, actions);
                // An out-of-range index leaves the value unchanged, since SetNewValue finds no
                // match, and adds an error to the response.
                if (indexOutput > listOfEntities.Count() - 1 || indexOutput < 0)
                {
                    (changes as DObject).AddError(ListAdapter.OutOfBoundsMessage);
                }
            }
            else if (string.IsNullOrEmpty(textValue))
            {
                object emptyTemp = memberInfo.TypeDescriptor.CreateInstance(Array.Empty<object>());
                Utilities.SetValue(memberInfo, obj, emptyTemp, actions);
            }

            return changes;
        }

        private void SetNewValue(ref object obj, IMemberData memberData, Int32 result, IEnumerable<IInput> inputs, Stack<AdapterAction> actions)
        {
            int index = 0;
            foreach (var entity in inputs)
            {
                if (index == result)
                {
                    Utilities.SetValue(memberData, obj, entity, actions);
                    return;
                }
                index++;
            }
        }
    }
}
