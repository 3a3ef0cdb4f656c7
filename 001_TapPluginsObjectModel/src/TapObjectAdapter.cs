/*
 * Base for object adapters that accept every object by default; subclasses supply Reflect, which
 * fills a DataObject, and ReflectChanges, which writes edits back.
 */
using System.Collections.Generic;

namespace Tap.Plugins.ObjectModel
{
    public abstract class  TapObjectAdapter : ITapObjectAdapter
    {
        public virtual bool HandlesObject(object obj)
        {
            return true;
        }

        public abstract void Reflect(ref DataObject value, object obj, Stack<AdapterAction> actions);

        public abstract DataObject ReflectChanges(DataObject changes, ref object obj, Stack<AdapterAction> actions);
    }
}
