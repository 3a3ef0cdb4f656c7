/*
 * Turns a Guid into a single DValue. Incoming changes are never applied: ReflectChanges discards
 * them and returns the Guid reflected again.
 */
using OpenTap;
using System;
using System.Collections.Generic;

namespace Tap.Plugins.ObjectModel.Adapters
{
    internal class GuidAdapter : TapObjectAdapter
    {
        public override void Reflect(ref DataObject value, object obj, Stack<AdapterAction> actions)
        {
            // The unboxing cast throws if obj is null or not a boxed Guid.
            DValue convertedGuid = new DValue((Guid)obj);
            value = convertedGuid;
        }

        public override DataObject ReflectChanges(DataObject changes, ref object obj, Stack<AdapterAction> actions)
        {
            Reflect(ref changes, obj, actions);
            return changes;
        }
    }
}
