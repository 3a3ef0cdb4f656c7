/*
 * Writes a test step's Id, Enabled, Name and TypeName (its runtime type's FullName) into a
 * DObject; these are the keys TestPlanWrapAdapter reads back.
 */
using System.Collections.Generic;
using OpenTap;

namespace Tap.Plugins.ObjectModel.Adapters
{

    /// <summary>
    /// Adapter for the additional reflection of test steps. Needed for Tap tagging in Reflection UI
    /// </summary>
    internal class TestStepInfoAdapter : TapObjectAdapter
    {
        #region Object Model

        public override void Reflect(ref DataObject value, object obj, Stack<AdapterAction> actions)
        {
            var teststep = obj as ITestStep;
            if(teststep == null)
                return;
            if (value is DObject dteststep)
            {
                dteststep["Id"] = new DValue(teststep.Id);
                dteststep["Enabled"] = new DValue(teststep.Enabled);
                dteststep["Name"] = new DValue(teststep.Name);
                dteststep["TypeName"] = new DValue(teststep.GetType().FullName);
            }
        }
        /// <summary>
        /// Incoming values are ignored; the step's current state is written over them.
        /// </summary>
        public override DataObject ReflectChanges(DataObject changes, ref object obj, Stack<AdapterAction> actions)
        {
            Reflect(ref changes, obj, actions);
            return changes;
        }

        #endregion
    }
}
