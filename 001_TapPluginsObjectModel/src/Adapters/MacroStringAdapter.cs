/*
 * Exposes a MacroString as its raw "Text" and its expanded form under "Expanded". A change writes
 * the incoming Text into the object, and re-reflecting then refreshes both fields.
 */
using OpenTap;
using System.Collections.Generic;

namespace Tap.Plugins.ObjectModel.Adapters
{
    class MacroStringAdapter : TapObjectAdapter
    {
        public override void Reflect(ref DataObject value, object obj, Stack<AdapterAction> actions)
        {
            // Nothing is written unless value is already a DObject.
            if (value is DObject dObj)
            {
                dObj["Text"] = new DValue((obj as MacroString).Text);
                dObj["Expanded"] = new DValue((obj as MacroString).Expand());
            }

        }

        public override DataObject ReflectChanges(DataObject changes, ref object obj, Stack<AdapterAction> actions)
        {
            (obj as MacroString).Text = (((changes as DObject)["Text"]) as DValue).Value.ToString();
            Reflect( ref changes, obj,  actions);
            return changes;
        }
    }
}
