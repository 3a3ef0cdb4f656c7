using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using static Tap.Plugins.ObjectModel.Serializers.JsonSerializer;

namespace Tap.Plugins.ObjectModel
{
    /// <summary>
    /// Base class of the DObject.
    /// </summary>
    [JsonConverter(typeof(DataObjectConverter))]
    public abstract class DataObject
    {
    }

    /// <summary>
    /// A descendant of Dataobject. Contains a dictionary of strings associated with DataObjects
    /// Acts like a dictionary.
    /// </summary>
    public class DObject : DataObject, IDictionary<string, DataObject>
    {
        /// <summary>
        /// Gets the child step.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="name">The name object to get.</param>
        /// <returns></returns>
        public T GetFromProperties<T>(string name) where T : DataObject
        {
            try
            {
                if (Properties.ContainsKey("Properties"))
                {

                    // If "Properties" holds something other than a DObject, this cast throws. The
                    // catch below turns that into a null result.
                    var dobj = (DObject)Properties["Properties"];
                    if (dobj.ContainsKey(name))
                    {
                        // An entry of a different DataObject subtype yields null rather than an
                        // exception.
                        if (dobj[name] is T t)
                            return t;
                    }
                    return default(T);
                }
                else
                {
                    return default(T);
                }
            }
            catch
            {
                return default(T);
            }
        }


        /// <summary>
        /// Gets the child step.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <returns></returns>
        public DObject GetChildStep(string name)
        {
            // Requires a "ChildTestSteps" entry holding a DArray. A missing key or other type
            // throws here, as nothing catches it.
            DArray childSteps = (DArray)Properties["ChildTestSteps"];
            // Every child must be a DObject or Cast throws. Steps without "Name" are skipped. The
            // match is exact and case-sensitive, and with duplicate names the first in array order
            // wins. Null is returned when nothing matches.
            return childSteps.Cast<DObject>().ToList().Where(st => st.ContainsKey("Name") && ((DValue)st["Name"]).Value.ToString() == name).FirstOrDefault();
        }

        private Dictionary<string, DataObject> Properties = new Dictionary<string, DataObject>();
        /// <summary>
        /// Gets the dictionary keys.
        /// </summary>
        /// <value>
        /// The keys.
        /// </value>
        public ICollection<string> Keys => ((IDictionary<string, DataObject>)Properties).Keys;

        /// <summary>
        /// Gets the dictionary values.
        /// </summary>
        /// <value>
        /// The values.
        /// </value>
        public ICollection<DataObject> Values => ((IDictionary<string, DataObject>)Properties).Values;

        /// <summary>
        /// Gets the count.
        /// </summary>
        /// <value>
        /// The count.
        /// </value>
        public int Count => ((IDictionary<string, DataObject>)Properties).Count;

        /// <summary>
        /// Gets a value indicating whether this instance is read only.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is read only; otherwise, <c>false</c>.
        /// </value>
        public bool IsReadOnly => false;

        /// <summary>
        /// Gets or sets the <see cref="DataObject" /> with the specified key.
        /// </summary>
        /// <value>
        /// The <see cref="DataObject" />.
        /// </value>
        public DataObject this[string key] { get => ((IDictionary<string, DataObject>)Properties)[key]; set => ((IDictionary<string, DataObject>)Properties)[key] = value; }

        /// <summary>
        /// Adds the value under the specified key.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="dValue">The d value.</param>
        public void Add(string key, DataObject dValue)
        {
            // This overwrites an existing key instead of throwing. Collection initializers that
            // pass a DValue or DObject bind here, so a repeated key keeps the last value.
            Properties[key] = dValue;
        }
        /// <summary>
        /// Adds the D property to the Dobject
        /// if it already exists, it appends to the array.
        /// if not - then sets the value of the dobject to the property
        /// </summary>
        /// <param name="prop"></param>
        public void Add(DProperty prop)
        {
            if (!Properties.ContainsKey(prop.Name))
            {
                // The first occurrence stores the caller's instance itself, so later merges also
                // mutate the DArray the first DProperty holds.
                Properties.Add(prop.Name, prop.Value);
            }
            else
            {
                // Arrays are merged only when both the stored and incoming values are DArrays.
                // Items are appended in order to the stored instance, so Add("Errors",[a]) then
                // Add("Errors",[b,c]) gives [a,b,c]. In any other pairing the incoming value
                // replaces the old one.
                if (Properties[prop.Name] is DArray dArray && prop.Value is DArray val)
                {
                    foreach (var value in val)
                    {
                        dArray.Add(value);
                    }
                }
                else
                {
                    Properties[prop.Name] = prop.Value;
                }
            }
        }

        /// <summary>
        /// Adds a list of D properties to the Dobject. Calls Add on each property, which does some name checks. 
        /// </summary>
        /// <param name="props"></param>
        public void AddRange(List<DProperty> props)
        {
            // Order matters: a later property with the same name replaces an earlier non-array
            // value or extends an earlier array.
            foreach (var item in props)
            {
                Add(item);
            }

        }

        /// <summary>
        /// Adds the value under the specified key.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="obj">The object.</param>
        public void Add(string key, object obj)
        {
            // The raw object is wrapped in a DValue. A duplicate key throws ArgumentException.
            Properties.Add(key,new DValue(obj));
        }

        /// <summary>
        /// Unlike the public Add(string, DataObject), this interface path throws ArgumentException
        /// on a duplicate key. The same call therefore fails or overwrites depending on whether the
        /// caller holds a DObject or an IDictionary.
        /// </summary>
        void IDictionary<string, DataObject>.Add(string key, DataObject value)
        {
            Properties.Add(key, value);
        }

        /// <summary>
        /// Determines whether the specified key contains key.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <returns>
        ///   <c>true</c> if the specified key contains key; otherwise, <c>false</c>.
        /// </returns>
        public bool ContainsKey(string key)
        {
            return ((IDictionary<string, DataObject>)Properties).ContainsKey(key);
        }

        /// <summary>
        /// Removes the specified key.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <returns></returns>
        public bool Remove(string key)
        {
            return ((IDictionary<string, DataObject>)Properties).Remove(key);
        }

        /// <summary>
        /// Tries the get value.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="value">The value.</param>
        /// <returns></returns>
        public bool TryGetValue(string key, out DataObject value)
        {
            return ((IDictionary<string, DataObject>)Properties).TryGetValue(key, out value);
        }

        /// <summary>
        /// Adds the specified item.
        /// </summary>
        /// <param name="item">The item.</param>
        public void Add(KeyValuePair<string, DataObject> item)
        {
            ((IDictionary<string, DataObject>)Properties).Add(item.Key, item.Value);
        }

        /// <summary>
        /// Clears this instance.
        /// </summary>
        public void Clear()
        {
            ((IDictionary<string, DataObject>)Properties).Clear();
        }

        /// <summary>
        /// Determines whether this instance contains the object.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <returns>
        ///   <c>true</c> if [contains] [the specified item]; otherwise, <c>false</c>.
        /// </returns>
        public bool Contains(KeyValuePair<string, DataObject> item)
        {
            // Both key and value must match, using the value type's default equality.
            return Properties.Contains(item);
        }

        /// <summary>
        /// Copies the dictionary to the specified collection.
        /// </summary>
        /// <param name="array">The array.</param>
        /// <param name="arrayIndex">Index of the array.</param>
        public void CopyTo(KeyValuePair<string, DataObject>[] array, int arrayIndex)
        {
            ((ICollection<KeyValuePair<string, DataObject>>)Properties).CopyTo(array, arrayIndex);
        }

        /// <summary>
        /// Removes the specified item.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <returns></returns>
        public bool Remove(KeyValuePair<string, DataObject> item)
        {
            return ((ICollection<KeyValuePair<string, DataObject>>)Properties).Remove(item);
        }

        /// <summary>
        /// Enumerates through the dictionary.
        /// </summary>
        /// <returns></returns>
        public IEnumerator<KeyValuePair<string, DataObject>> GetEnumerator()
        {
            return ((IDictionary<string, DataObject>)Properties).GetEnumerator();

        }

        /// <summary>
        /// Gets the enumerator.
        /// </summary>
        /// <returns></returns>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return ((IDictionary<string, DataObject>)Properties).GetEnumerator();
        }

        /// <summary>
        /// Adds the error.
        /// </summary>
        /// <param name="message">The message.</param>
        internal void AddError(string message)
        {
            // The cast throws if "Errors" already holds something other than a DArray.
            if (Properties.ContainsKey("Errors"))
            {
                ((DArray)Properties["Errors"]).Add(new DValue(message));
            }
            else
                Properties.Add("Errors", new DArray { new DValue(message) });

        }
    }

    /// <summary>
    /// DProperty is a name and a DataObject.
    /// </summary>
    /// <seealso cref="Tap.Plugins.ObjectModel.DataObject" />
    public class DProperty : DataObject
    {
        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        public string Name { get; set; }
        /// <summary>
        /// Gets or sets the value.
        /// </summary>
        /// <value>
        /// The value.
        /// </value>
        public DataObject Value { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="DProperty"/> class.
        /// </summary>
        /// <param name="name">The name of the property.</param>
        /// <param name="value">The value is a dataobject.</param>
        public DProperty(string name, DataObject value)
        {
            Name = name;
            Value = value;
        }
    }
}
