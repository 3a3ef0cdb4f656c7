/*
 * Turns a result column into a read-only DObject holding its Name and ObjectType, with its Data
 * and TypeCode each reflected through AdapterEngine into nested objects. Nothing is written when
 * obj is not a ResultColumn or value is not a DObject, and applying changes is refused with
 * NotSupportedException.
 */
using OpenTap;
using System;
using System.Collections.Generic;

namespace Tap.Plugins.ObjectModel.Adapters
{
    [Display("ResultColumn")]
    public class ResultColumnAdapter : ITapObjectAdapter
    {
        public bool HandlesObject(object obj)
        {
            return obj is ResultColumn;
        }

        public void Reflect(ref DataObject value, object obj, Stack<AdapterAction> actions)
        {

            if (obj is not ResultColumn column)
                return;

            if (value is not DObject dobject)
                return;

            dobject["Name"] = new DValue(column.Name);
            dobject["ObjectType"] = new DValue(column.ObjectType);
            DataObject datavalue = new DObject();
            AdapterEngine.Reflect(ref datavalue, column.Data, actions);
            dobject["Data"] = datavalue;

            DataObject typecodevalue = new DObject();
            AdapterEngine.Reflect(ref typecodevalue, column.TypeCode, actions);
            dobject["TypeCode"] = typecodevalue;

        }

        public DataObject ReflectChanges(DataObject changes, ref object obj, Stack<AdapterAction> actions)
        {
            throw new NotSupportedException();
        }
    }
}
