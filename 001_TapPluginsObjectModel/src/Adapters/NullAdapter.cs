/*
 * Represents any object as a DValue holding null. Applying changes sets the target to null,
 * whatever the changes contain, and returns that null representation.
 */
using OpenTap;
using System.Collections.Generic;

namespace Tap.Plugins.ObjectModel.Adapters
{
    class NullAdapter : TapObjectAdapter
    {
        public override void Reflect(ref DataObject value, object obj, Stack<AdapterAction> actions)
        {
            value = new DValue(null);
        }

        public override DataObject ReflectChanges(DataObject changes, ref object obj, Stack<AdapterAction> actions)
        {
            obj = null;
            Reflect(ref changes, obj, actions);
            return changes;
        }
    }
}
