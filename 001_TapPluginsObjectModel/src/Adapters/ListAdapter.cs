/*
 * Converts list values and list-typed members to and from the DataObject tree, using string
 * indexes as keys. Reflect turns each element into an index-keyed entry. ReflectChanges passes an
 * index-keyed change set to GenerateObjects, which merges it with the existing items, and
 * CastListType then rebuilds a collection of the old list's type from the merged items.
 * GenerateObjects keeps unspecified items, updates existing ones, creates new ones (possibly of a
 * plugin type named by TypeName) and drops indexes sent as null. The member-level methods read the
 * member, seed it when null and write the rebuilt sequence back.
 */
using OpenTap;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Tap.Plugins.ObjectModel.Adapters
{
    class ListAdapter : TapObjectAdapter, ITapMemberInfoAdapter
    {
        /// <summary>
        /// Claims members whose declared type implements the non-generic IList, which covers arrays
        /// and List&lt;T&gt;.
        /// </summary>
        public bool HandleProperty(IMemberData memberInfo)
        {
            if (memberInfo.TypeDescriptor is TypeData type && typeof(IList).IsAssignableFrom(type.Type))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Each element is reflected into its own new DObject under its index as a string, so a
        /// list [a, b] gives keys "0" and "1". A DObject already in value is filled rather than
        /// replaced.
        /// </summary>
        public override void Reflect(ref DataObject value, object obj, Stack<AdapterAction> actions)
        {
            DObject dObj = value as DObject ?? new DObject();
            IList list = obj as IList;

            for (int i = 0; i < list.Count; i++)
            {
                DataObject dValueObj = new DObject();
                AdapterEngine.Reflect(ref dValueObj, list[i], actions);
                dObj.Add(i.ToString(), dValueObj);
            }
            value = dObj;
        }

        /// <summary>
        /// A null member is first replaced by an empty instance from CastListType and stored back,
        /// so reflecting a member can change it. The index-keyed data goes under "Value".
        /// </summary>
        public void Reflect(ref DataObject value, IMemberData memberInfo, object obj, Stack<AdapterAction> actions)
        {
            DObject dObj = value as DObject;
            DataObject dValue = new DArray();

            object memberValue = memberInfo.GetValue(obj);
            TypeData sequenceType = memberInfo.TypeDescriptor as TypeData;
            if (memberValue == null)
            {
                memberValue = CastListType(memberValue, sequenceType.Type, new List<object>());
                Utilities.SetValue(memberInfo, obj, memberValue, actions);
            }

            Reflect(ref dValue, memberValue, actions);

            dObj["Value"] = dValue;
            value = dObj;
        }

        /// <summary>
        /// Log source for element-creation failures in GenerateObjects.
        /// </summary>
        static readonly TraceSource RestLog = Log.CreateSource(Helpers.StandardLogSourceName);

        /// <summary>
        /// Pairs a merged list element with its reflected data, so the new list and the reply are
        /// built from the same ordered entries.
        /// </summary>
        public class ListElement
        {
            //The object was listed by its index
            public object obj { get; set; }
            public DataObject dObj { get; set; }
        }

        public static string OutOfBoundsMessage = "The selected value does not exist.";
        /// <summary>
        /// Returns null and leaves obj alone when changes is not a DObject. Otherwise obj becomes a
        /// new collection of the old list's runtime type, and the reply is keyed 0..n-1 in the new
        /// order. On any exception obj is set to null before the exception is rethrown.
        /// </summary>
        public override DataObject ReflectChanges(DataObject changes, ref object obj, Stack<AdapterAction> actions)
        {
            if (!(changes is DObject newListDataObject)) return null;
            DObject datavalue = new DObject();
            try
            {
                IList oldList = obj as IList;
                // With the ClearLists option the old list is emptied first, so every incoming
                // index is treated as a new element.
                bool clearLists = Utilities.GetOption(actions, "ClearLists") != null;
                if(clearLists)
                    oldList.Clear();

                Dictionary<int, ListElement> objects = GenerateObjects(actions, newListDataObject, oldList);
                List<object> newList = objects.OrderBy(o => o.Key).Select(k => k.Value.obj).ToList();
                
                // Link values to new objects
                int count = 0;
                foreach (var kvp in objects.OrderBy(o => o.Key))
                {
                    datavalue.Add(count.ToString(), kvp.Value.dObj);
                    count++;
                }
                obj = CastListType(obj, oldList.GetType(), newList);
                return datavalue;
            }
            catch
            {
                obj = null;
                throw;
            }
        }

        /// <summary>
        /// Generic IEnumerable&lt;T&gt; with numeric T returns converted values, and the Select
        /// form is evaluated lazily. Targets other than IEnumerable&lt;T&gt; throw above 100000
        /// items. ComponentSettingsList descendants are cleared and refilled in place, and arrays
        /// and ReadOnlyCollection are built from a typed List&lt;T&gt;. Other types are
        /// default-constructed and filled through IList.Add or a runtime-bound Add.
        /// </summary>
        static object CastListType(object obj, Type targetType, List<object> seq)
        {
            Type targetItemType = Helpers.GetEnumerableElementType(targetType);
            Type genericDefinition = null;
            if (targetType.IsArray)
            {
                targetItemType = targetType.GetElementType();
            }
            else if (targetType.IsGenericType)
            {
                genericDefinition = targetType.GetGenericTypeDefinition();
            }

            if (typeof(IEnumerable<>) == genericDefinition)
            {
                var genericArgument = targetType.GetGenericArguments().FirstOrDefault();
                if (genericArgument != null && Helpers.IsNumeric(genericArgument))
                {
                    if (seq is ICombinedNumberSequence numberSequence)
                        obj = numberSequence.CastTo(genericArgument);
                    else
                        obj = seq.Cast<object>().Select(v => Convert.ChangeType(v, genericArgument));
                    return obj;

                }
            }
            else if (seq.Cast<object>().IsLongerThan(100000))
            {
                throw new Exception("Sequence is too large. (max number of elements is 100000).");
            }

            if (Helpers.DescendsTo(targetType, typeof(ComponentSettingsList<,>)))
            {
                ((IList)obj).Clear();
                foreach (var item in seq)
                {
                    ((IList)obj).Add(item);
                }
                return obj;
            }

            if (targetType.IsArray)
            {
                // An item that is itself an array is flattened one level: seq [1, int[]{2, 3}] for
                // an int[] target gives int[]{1, 2, 3}.
                var tempList = (IList)(Activator.CreateInstance(typeof(List<>).MakeGenericType(targetItemType)));

                foreach (object item in seq)
                {
                    if (item.GetType().IsArray)
                    {
                        foreach (var element in (Array)item)
                        {
                            tempList.Add(element);
                        }
                    }
                    else
                        tempList.Add(item);
                }
                var newArray = Array.CreateInstance(targetItemType, tempList.Cast<dynamic>().Count());
                tempList.CopyTo(newArray, 0);
                obj = newArray;
                return obj;
            }

            if (Helpers.DescendsTo(targetType, typeof(System.Collections.ObjectModel.ReadOnlyCollection<>)))
            {
                var newList = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(targetItemType));
                foreach (var item in seq)
                    newList.Add(item);
                // ReadOnlyCollection takes its items through the constructor, as it has no Add.
                obj = Activator.CreateInstance(targetType, newList);
                return obj;
            }

            obj = Activator.CreateInstance(targetType);

            if (obj is IList list)
            {
                foreach (object item in seq)
                {
                    list.Add(item);
                }
            }
            else
            {
                foreach (object item in seq)
                {
                    ((dynamic)obj).Add(item);
                }
            }
            return obj;
        }

        
        /// <summary>
        /// Generates a dictionary of list items from the received dataObject, together with
        /// data objects for each individual list item.
        /// The keys of the dataObject are list indexes, e.g. {"0":{...}},{"2":{...}}.
        /// An index beyond the current list creates a new object; an index inside the current list updates the existing object.
        /// Existing items whose index is not specified are kept as they are.
        /// </summary>
        /// <param name="actions"></param>
        /// <param name="value"></param>
        /// <param name="theList"></param>
        /// <returns></returns>
        static Dictionary<int, ListElement> GenerateObjects(Stack<AdapterAction> actions, DObject value, IList theList)
        {
            Dictionary<int, ListElement> retDictionary = new Dictionary<int, ListElement>();
            Type type = Helpers.GetEnumerableElementType(theList.GetType());

            System.Linq.ILookup<string, Type> pluginTypes = null;
            // Last existing index, or -1 for an empty list; incoming indexes above it create new
            // elements.
            int oldCount = theList.Count - 1;
            // A key that is not an integer makes int.Parse throw, and ReflectChanges then sets obj
            // to null and rethrows.
            List<int> valueKeys = value.Keys.Select(s => int.Parse(s)).ToList();
            IEnumerable<int> oldCountRange = Enumerable.Range(0, theList.Count);
            // Visits every incoming and existing index once, in ascending order. Example: existing
            // [A, B, C] with changes {"1": null value, "4": {...}} visits 0, 1, 2, 4 and yields A,
            // C, then a new element, keyed 0, 1, 2.
            IEnumerable<int> seq = oldCount >= 0 ? valueKeys.Union(oldCountRange).OrderBy(o => o).Distinct() : valueKeys.OrderBy(o => o);
            {
                // Advances only when an element is added, so skipped or dropped indexes leave no
                // gaps in the keys.
                int newIndex = 0;
                foreach (int index in seq) // This way of iterating over the desired list makes sure List changes are backwards compatible
                {
                    if (!valueKeys.Contains(index)) // This means the object is unspecified, so just keep it and do not reflect changes.
                    {
                        var elementObj = theList[index];
                        DataObject elementDataObject = new DObject();
                        AdapterEngine.Reflect(ref elementDataObject, elementObj, actions);
                        retDictionary.Add(newIndex++, new ListElement() { obj = elementObj, dObj = elementDataObject });
                        continue;
                    }
                    if (index > oldCount)
                    {
                        object newObj;
                        try
                        {
                            // Starts as the list's element type and changes only to a plugin type
                            // found by the incoming TypeName. String elements start as "" because
                            // string has no parameterless constructor.
                            Type newType = type;
                            DObject element = value[index.ToString()] as DObject;
                            if (element is DObject && element.ContainsKey("TypeName"))
                            {
                                if (element["TypeName"] is DValue typeNameValue)
                                {
                                    // The lookup of plugin types for the element type is built
                                    // once, on the first TypeName met, and is keyed by each type's
                                    // ToString text. An unknown name keeps the element type.
                                    if (pluginTypes == null)
                                        pluginTypes = PluginManager.GetPlugins(type).ToLookup(t => t.ToString());
                                    var typeName = typeNameValue.Value.ToString();
                                    if (pluginTypes.Contains(typeName))
                                        newType = pluginTypes[typeName].FirstOrDefault();

                                    if (newType.IsInterface)
                                    {
                                        Log.Error(RestLog, "Failed to create an instance of an interface {0} for typeName of {1}", newType.FullName, typeName);
                                        continue;
                                    }
                                    newObj = Activator.CreateInstance(newType);
                                }
                                else
                                    newObj = type == typeof(string) ? "" : Activator.CreateInstance(type);

                            }
                            else
                                newObj = type == typeof(string) ? "" : Activator.CreateInstance(type);
                        }
                        catch (Exception ex)
                        {
                            // A failed creation skips only this index; the rest of the change set
                            // is still applied.
                            Log.Error(RestLog, "Failed to create an instance due to {0} {1}", ex.Message, type.FullName);
                            continue;
                        }



                        ReflectItem(actions, value[index.ToString()],  retDictionary, type, newObj, ref newIndex);
                    }
                    else if (!(value[index.ToString()] is DValue nullValue && nullValue.Value == null))
                    {
                        // Reached unless the incoming value is a DValue holding null. That case
                        // adds nothing, which removes the existing element.
                        var elementObj =  theList[index];
                        ReflectItem(actions, value[index.ToString()],  retDictionary, type, elementObj, ref newIndex);
                    }
                }
            }
            return retDictionary;
        }
        /// <summary>
        /// Applies one incoming value through AdapterEngine.ReflectBack and adds the result under
        /// the next index. For a numeric element type, a text value containing ':' or ',' is parsed
        /// with NumberFormatter instead, and each parsed number becomes its own new element. One
        /// incoming index can therefore yield several list items, and the passed newObj is not used
        /// in that case.
        /// </summary>
        private static void ReflectItem(Stack<AdapterAction> actions, DataObject value, Dictionary<int, ListElement> listDic, Type elementType, object newObj, ref int newIndex)
        {
            
            if (value is DValue dv && Helpers.IsNumeric(elementType) && IsArrayOfElements(dv.Value.ToString()))
            {
                var str = dv.Value.ToString();
                var parsedItems = new NumberFormatter(System.Globalization.CultureInfo.InvariantCulture).Parse(str);
                foreach (var item in parsedItems)
                {
                    // the array value is stored using InvariantCulture for backwards compatibility (especially with ognl)
                    // but for frontend serialization it is best to use the current culture, as this is what the user will see.
                    newObj = elementType == typeof(string) ? "" : Activator.CreateInstance(elementType);
                    // Each number is handed on as invariant text, the form the element adapter reads.
                    var elementObj = AdapterEngine.ReflectBack<object>(new DValue(Convert.ToString(item, System.Globalization.CultureInfo.InvariantCulture)), ref newObj, actions);
                    listDic.Add(newIndex++, new ListElement() { obj = newObj, dObj = elementObj });
                }
            }
            else
            {
                var elementObj = AdapterEngine.ReflectBack<object>(value, ref newObj, actions);
                listDic.Add(newIndex++, new ListElement() { obj = newObj, dObj = elementObj });
            }
        }

        /// <summary>
        /// Applies changes["Value"] to the member's sequence and stores the rebuilt sequence back
        /// through Utilities.SetValue. A null non-array member is seeded with a default-constructed
        /// instance, so the merge has a collection to work on.
        /// </summary>
        public DataObject ReflectChanges(DataObject changes, IMemberData memberInfo, ref object obj, Stack<AdapterAction> actions)
        {
            object sequenceObj = memberInfo.GetValue(obj);
            Type sequenceType = (memberInfo.TypeDescriptor as TypeData).Type;

          
            if (sequenceObj == null)
            {
                if (sequenceType.IsArray)
                {
                    // A null array member is seeded with an empty array so the change pass has a
                    // concrete type to rebuild.
                    sequenceObj = Array.CreateInstance(sequenceType.GetElementType(),0);
                }
                else
                {
                    sequenceObj = Activator.CreateInstance(sequenceType);
                }
            }

            //Otherwise if is not a datavalue the object is being reflected back and there is nothing to set.
            if (changes is DObject dObj && dObj.ContainsKey("Value") && dObj["Value"] is DObject valueChanges)
            {
                DataObject valueDataObj = ReflectChanges(valueChanges, ref sequenceObj, actions);
                // Reflect reads the member before SetValue, so its "Value" describes the old
                // sequence and is replaced by the change-pass result on the next line.
                Reflect(ref changes, memberInfo, obj, actions);
                
                (changes as DObject)["Value"] = valueDataObj;
                Utilities.SetValue(memberInfo, obj, sequenceObj, actions);
                return changes;
            }
            else if (changes is DObject invalidChanges && invalidChanges.ContainsKey("Value"))
            {
                // A "Value" that is not an object only adds an error; the member is left unchanged
                // and reflected as it is.
                invalidChanges.AddError($"Format error on property 'Value'");
            }

            Reflect(ref changes, memberInfo, obj, actions);
            return changes;
        }
        
        /// <summary>
        /// For example, "1,2" and "1:5" count as arrays, but "3" does not.
        /// </summary>
        static bool IsArrayOfElements(string str)
        {
            // is array of elements if any of the characters : or , exist it is an array
            return str.IndexOfAny(new[] { ':', ',' }) != -1;
        }
    }
}
