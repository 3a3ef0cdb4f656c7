/*
 * Reflects a TestStepWrapper as its fixed members, display and type name, then recurses into child
 * steps as further wrappers. Incoming changes pass through untouched.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using OpenTap;

namespace Tap.Plugins.ObjectModel.Adapters
{
    /// <summary>
    /// Custom object adapter for a TestStep
    /// </summary>
    internal class TestStepWrapAdapter : TapObjectAdapter
    {

        DisplayAttributeAdapter displayAdapter = new DisplayAttributeAdapter();
        TypeNameAdapter typeNameAdapter = new TypeNameAdapter();
        
        #region Object Model
        public override void Reflect(ref DataObject value, object obj, Stack<AdapterAction> actions)
        {
            var teststep = (obj as TestStepWrapper).TestStep;

            // Passing actions lets ShowProperties from an enclosing TestPlanWrapAdapter action
            // apply to steps.
            TestPlanWrapAdapter.AddHardcodedProperties(ref value, teststep, actions);

            displayAdapter.Reflect(ref value, teststep, actions);

            typeNameAdapter.Reflect(ref value, teststep, actions);

            DArray arr = new DArray();
            foreach (var step in teststep.ChildTestSteps)
            {
                DataObject o = new DObject();
                AdapterEngine.Reflect(ref o, new TestStepWrapper(step), actions);
                arr.Add(o);
            }
            (value as DObject)["ChildTestSteps"] = arr;
        }

        /// <summary>
        /// Step edits are applied by TestPlanWrapAdapter when the plan changes, not here.
        /// </summary>
        public override DataObject ReflectChanges(DataObject changes, ref object obj, Stack<AdapterAction> actions)
        {
            return changes;
        }
      

        #endregion
    }

    /// <summary>
    /// Wraps a step so that reflection of the step goes through this adapter.
    /// </summary>
    public class TestStepWrapper
    {
        public ITestStep TestStep;

        public TestStepWrapper(ITestStep step)
        {
            TestStep = step;
        }
    }
}
