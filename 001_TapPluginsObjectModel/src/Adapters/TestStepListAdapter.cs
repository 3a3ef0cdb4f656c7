/*
 * Reflects a TestStepList as an object holding its IsReadOnly flag and, under "Steps", the
 * index-keyed step data from the base list reflection. Changes are handled by the inherited
 * ListAdapter logic.
 */
using OpenTap;
using System.Collections.Generic;

namespace Tap.Plugins.ObjectModel.Adapters
{
    class TestStepListAdapter : ListAdapter
    {
        public override void Reflect(ref DataObject value, object obj, Stack<AdapterAction> actions)
        {
            DObject dObj = value as DObject ?? new DObject();
            TestStepList list = obj as TestStepList;

            dObj["IsReadOnly"] = new DValue(list.IsReadOnly);

            DataObject dValue = new DArray();
            base.Reflect(ref dValue, list,  actions);

            dObj["Steps"] = dValue;
            value = dObj;
        }
    }
}
