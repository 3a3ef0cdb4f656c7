/*
 * Reflects a component settings object as a list by passing it, cast to IList, to a shared
 * ListAdapter and nesting the result under "Value". Changes take the same route back through that
 * ListAdapter.
 */
using System.Collections.Generic;
using System.Collections;
using OpenTap;

namespace Tap.Plugins.ObjectModel.Adapters
{
    class ComponentSettingsListAdapter : ITapObjectAdapter
    {
        /// <summary>
        /// A single static ListAdapter is shared by every instance of this adapter.
        /// </summary>
        static ListAdapter listAdapter = new ListAdapter();
        public bool HandlesObject(object obj)
        {
            return Utilities.IsComponentSettings(obj.GetType());
        }

        public void Reflect(ref DataObject value, object obj, Stack<AdapterAction> actions)
        {
            var list = obj as IList;
            if (value is DObject dobj)
            {
                DataObject val = new DObject();
                listAdapter.Reflect(ref val, list, actions);
                dobj["Value"] = val;
            }
        }

        public DataObject ReflectChanges(DataObject changes, ref object obj, Stack<AdapterAction> actions)
        {
            var cs = ComponentSettings.GetCurrent(obj.GetType());
            // Changes are forwarded only when they form a DObject whose "Value" is itself a
            // DObject. Unlike the member adapters, there is no closing Reflect: "Value" holds
            // whatever the ListAdapter returns.
            if (changes is DObject dobj && dobj["Value"] is DObject list)
            {
                var val = listAdapter.ReflectChanges(list, ref obj, actions);
                dobj["Value"] = val;
            }
            return changes;
        }
    }
}
