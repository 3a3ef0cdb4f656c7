/*
 * Adds an "AvailableTypes" array listing the plugin types that could be elements of a component
 * settings list. The element type is taken from the list object's type, and each browsable plugin
 * type of that kind is reflected through AdapterEngine. ReflectChanges accepts no edits and only
 * rebuilds this array.
 */
using System.Collections;
using System.Collections.Generic;
using OpenTap;

namespace Tap.Plugins.ObjectModel.Adapters
{
    class ComponentSettingsListTypesAdapter : ITapObjectAdapter
    {
        public bool HandlesObject(object obj)
        {
            return Utilities.IsComponentSettings(obj.GetType());
        }

        public void Reflect(ref DataObject value, object obj, Stack<AdapterAction> actions)
        {
            // The object is treated as an IList. Its element type, found by
            // Helpers.GetEnumerableElementType, decides which plugin types
            // PluginManager.GetPlugins returns.
            var availableValues = PluginManager.GetPlugins(Helpers.GetEnumerableElementType((obj as IList).GetType()));
            if (value is DObject dobj)
            {
                DArray availableTypes = new DArray();
                foreach (var type in availableValues)
                {
                    // Types that Utils.IsBrowsable rejects are left out of the list the front end
                    // offers.
                    if (Utils.IsBrowsable(type))
                    {
                        DataObject dataobject = new DObject();
                        AdapterEngine.Reflect(ref dataobject, type, actions);
                        availableTypes.Add(dataobject);
                    }
                }
                dobj["AvailableTypes"] = availableTypes;
            }
        }

        public DataObject ReflectChanges(DataObject changes, ref object obj, Stack<AdapterAction> actions)
        {
            // The submitted changes are ignored and only the type list is refreshed.
            Reflect(ref changes, obj, actions);
            return changes;
        }
    }
}
