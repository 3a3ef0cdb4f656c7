/*
 * A DataObject that holds an ordered list of child DataObjects and exposes it as
 * IList<DataObject>, with each member passing straight through to the inner List. Indexing,
 * insertion and removal behave exactly as List<T> does, so an out-of-range index raises
 * ArgumentOutOfRangeException.
 */
using System.Collections.Generic;

namespace Tap.Plugins.ObjectModel
{
    public class DArray : DataObject, IList<DataObject>
    {
        List<DataObject> content = new List<DataObject>();

        public DataObject this[int index]
        {
            get { return content[index]; }
            set { content[index] = value; }
        }

        public DArray() { }

        /// <summary>
        /// Stores each DValue as a DataObject in enumeration order; a null enumerable throws when
        /// iterated.
        /// </summary>
        public DArray(IEnumerable<DValue> enumerable)
        {
            content.Clear();
            foreach (DValue d in enumerable)
            {
                content.Add(d);
            }
        }

        /// <summary>
        /// Keeps the caller's list itself rather than a copy, so later changes through either side
        /// show in both.
        /// </summary>
        public DArray(List<DataObject> objects)
        {
            this.content = objects;
        }

        public int Count
        {
            get { return content.Count; }
        }

        public bool IsReadOnly
        {
            // Always false, so callers may treat every array as editable.
            get { return false; }
        }

        public void Add(DataObject item)
        {
            content.Add(item);
        }

        public void Clear()
        {
            content.Clear();
        }

        public bool Contains(DataObject item)
        {
            return content.Contains(item);
        }

        public void CopyTo(DataObject[] array, int arrayIndex)
        {
            content.CopyTo(array, arrayIndex);
        }

        public IEnumerator<DataObject> GetEnumerator()
        {
            return content.GetEnumerator();
        }

        public int IndexOf(DataObject item)
        {
            return content.IndexOf(item);
        }

        public void Insert(int index, DataObject item)
        {
            content.Insert(index, item);
        }

        public bool Remove(DataObject item)
        {
            return content.Remove(item);
        }

        public void RemoveAt(int index)
        {
            content.RemoveAt(index);
        }

        /// <summary>
        /// Appends in the given list's order after any existing items; visible only inside this
        /// assembly.
        /// </summary>
        internal void AddRange(List<DataObject> list)
        {
            foreach (DataObject d in list)
                content.Add(d);
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return content.GetEnumerator();
        }
    }
}
