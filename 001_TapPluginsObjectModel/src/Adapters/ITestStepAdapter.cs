using OpenTap;
using System;
using System.Collections.Generic;
using System.Linq;
using Tap.Plugins.ObjectModel;


namespace Tap.Plugins.ObjectModel.Adapters
{
    /// <summary>
    /// This adapter allows for other test steps to attach themselves to the current
    /// step for the DOM. For example, an acquisition step may use a multimeter step
    /// as an instrument. In the DOM, that multimeter step can then be selected and
    /// its properties altered inside this step.
    /// </summary>
    internal class ITestStepAdapter : ITapMemberInfoAdapter
    {
        public bool HandleProperty(IMemberData memberInfo)
        {
            return Helpers.HasAttribute<StepSelectorAttribute>(memberInfo);
        }

        /// <summary>
        /// Lists the steps allowed by the attribute's filter, and the selected step is reported by
        /// its position in that list.
        /// </summary>
        public void Reflect(ref DataObject value, IMemberData memberInfo, object obj, Stack<AdapterAction> actions)
        {
            var attribute = memberInfo.GetAttribute<StepSelectorAttribute>();
            var steps = GetSteps((ITestStep)obj, attribute.Filter);
            var selectedStep = (ITestStep)memberInfo.GetValue(obj);

            // On the UI -> each selectable step is sent out with its index, text, id and type name.
            // The selected step is reported by its index in this list.
            DValue dValueInput = new DValue("");
            DObject selections = new DObject();
            int index = 0;
            foreach (ITestStep step in steps)
            {
                var listItem = new DObject()
                {
                    { "Text",        new DValue(step.Name ?? "") },
                    { "Id",          new DValue(string.Format("{0}", step.Id)) },
                    { "TypeName",    new DValue(step.GetType().FullName) }
                };

                selections.Add((index).ToString(),listItem);

                if (selectedStep != null && selectedStep == step)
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
        /// The enumeration order defines the indexes shared with ReflectChanges, so both must see
        /// the same plan structure.
        /// </summary>
        private IEnumerable<ITestStep> GetSteps(ITestStep step, StepSelectorAttribute.FilterTypes filter)
        {
            switch (filter)
            {
                case StepSelectorAttribute.FilterTypes.All:
                    return Helpers.FlattenHeirarchy(step.GetParent<TestPlan>().ChildTestSteps, x => x.ChildTestSteps);
                case StepSelectorAttribute.FilterTypes.AllExcludingSelf:
                    return GetSteps(step, StepSelectorAttribute.FilterTypes.All).Where(x => x.Id != step.Id);
                case StepSelectorAttribute.FilterTypes.Children:
                    return step.ChildTestSteps;
                case StepSelectorAttribute.FilterTypes.Sibling:
                    // Sibling assumes the step has a parent; a root step without one throws here.
                    return step.Parent.ChildTestSteps.Where(x => x.Id != step.Id);
                default:
                    throw new InvalidOperationException($"Invalid filter type: {filter}");
            }

        }

        public DataObject ReflectChanges(DataObject changes, IMemberData memberInfo, ref object obj, Stack<AdapterAction> actions)
        {
            // Output - new object to attach - by index
            if (!(changes is DObject) || !(changes as DObject).ContainsKey("Value"))
            {
                Reflect(ref changes, memberInfo, obj, actions);
                return changes;
            }

            string textValue = (((changes as DObject)["Value"] as DValue).Value).ToString();
            int indexOutput;
            if (Int32.TryParse(textValue, out indexOutput))
            {
                // Find the step at the selected index
                var attribute = memberInfo.GetAttribute<StepSelectorAttribute>();
                var steps = GetSteps((ITestStep)obj, attribute.Filter);

                try
                {
                    // ElementAt throws for an out-of-range index; the value stays unchanged and
                    // the error is added after the reflect below.
                    var newTestStep = steps.ElementAt(indexOutput);
                    Utilities.SetValue(memberInfo, obj, newTestStep, actions);
                }
                catch
                {
                    // an index out of range is reported below
                }

                Reflect(ref changes, memberInfo, obj, actions);
                // Negative or too-large indexes, e.g. 5 when only three steps exist, add the
                // out-of-bounds error to the response.
                if (indexOutput > steps.Count() - 1 || indexOutput < 0)
                {
                    (changes as DObject).AddError(ListAdapter.OutOfBoundsMessage);
                }
            }

            return changes;
        }
    }
}
