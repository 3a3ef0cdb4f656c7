/*
 * Turns a result table into a read-only DObject with its name, its Rows value, its parent as text,
 * and a Columns array in which each column is reflected through AdapterEngine. Non-tables and
 * non-DObject targets are left untouched, and ReflectChanges refuses with NotSupportedException.
 */
using OpenTap;
using System;
using System.Collections.Generic;

namespace Tap.Plugins.ObjectModel.Adapters
{
    [Display("ResultTable")]
    public class ResultTableAdapter : ITapObjectAdapter
    {
        public bool HandlesObject(object obj)
        {
            return obj is ResultTable;
        }

        public void Reflect(ref DataObject value, object obj, Stack<AdapterAction> actions)
        {

            if (obj is not ResultTable table)
                return;

            if (value is not DObject dobject)
                return;

            dobject["Name"] = new DValue(table.Name);
            dobject["Rows"] = new DValue(table.Rows);
            // Parent is omitted entirely, not written as an empty value, when the table has none.
            if (table.Parent != null)
                dobject["Parent"] = new DValue(table.Parent.ToString());

            DArray arr = new DArray();

            foreach(var col in table.Columns)
            {
                DataObject colval = new DObject();
                AdapterEngine.Reflect(ref colval, col, actions);
                arr.Add(colval);
            }

            dobject["Columns"] = arr;

        }

        public DataObject ReflectChanges(DataObject changes, ref object obj, Stack<AdapterAction> actions)
        {
            throw new NotSupportedException();
        }
    }
}
