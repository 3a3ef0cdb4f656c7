/*
 * Converts OpenTap annotation collections to and from DObject trees, in both directions. Serialize
 * walks a collection recursively. A collection that has members but no member annotation becomes a
 * "Properties" object of its serialized members. Any other collection becomes an object with
 * "Display", "Value", an optional "Values" index map for dropdowns and multi-selects, and optional
 * "ReadOnly" and "TypeName" keys. Choices from available values travel as index strings, such as
 * "0" or "1", into AvailableValues, and SetValue maps those indices back to selections.
 * Deserialize applies incoming data through SetValue, writes and re-reads the collection, then
 * serializes it again so the caller gets the resulting state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Tap.Plugins.ObjectModel;

namespace OpenTap.Plugins.ObjectModel
{
    /// <summary>
    /// A helper class to help serialize the annotations.
    /// </summary>
    public class AnnotationSerializer
    {
        /// <summary>
        /// Serializes the specified annotation collection. one annotation collection instance is provided for each property in the TestStep.
        /// </summary>
        /// <param name="collection">The annotation collection.</param>
        /// <returns></returns>
        public static DObject Serialize(AnnotationCollection collection)
        {
            // Only used on the single-value path; the property-bag branch below returns its own
            // wrapper instead.
            var result = new DObject();


            // A collection with members but no member annotation of its own is an object-level
            // collection rather than one property, so it is emitted as a bag of named properties.
            if (collection.Get<IMemberAnnotation>() == null && collection.Get<IMembersAnnotation>() != null)
            {
                IMembersAnnotation collectionMembers = collection.Get<IMembersAnnotation>();
                DObject properties = new DObject();
                // If any member throws, the partly filled properties are dropped and control falls
                // through to the single-value serialization below.
                try // single out exceptions
                {

                    foreach (var member in collectionMembers.Members)
                    {
                        // the member annotation has all the properties that come from reflection i.e
                        // member.Member.Name, member.Member.Description etc
                        string name = member.Get<IMemberAnnotation>().Member.Name;
                        // Recursion: each member is serialized by this same method, so nested
                        // objects produce nested "Properties" objects.
                        properties[name] = Serialize(member);
                    }

                    // This level gets only the Properties wrapper, with no Display, Value,
                    // ReadOnly or TypeName keys.
                    return new DObject { ["Properties"] = properties };
                }
                catch
                {

                }
            }

            // Display metadata is copied into a nested object; Group, a sequence of strings,
            // becomes an array of DValues.
            var displayAttr = collection.Get<DisplayAttribute>();

            result["Display"] = new DObject {
                { "Name", new DValue(displayAttr.Name ) },
                { "Description", new DValue(displayAttr.Description ) },
                { "Collapsed", new DValue(displayAttr.Collapsed) },
                { "Order", new DValue(displayAttr.Order) },

                { "Groups", new DArray ( displayAttr.Group.Select(g => new DValue(g)))}
            };


            // if it's an Enabled value, serialize its members as the Value.
            if (collection.Get<IMemberAnnotation>() != null && collection.Get<IMemberAnnotation>().Member.TypeDescriptor.DescendsTo(typeof(Enabled<>)))
            {
                // The members of an Enabled<> value are serialized like a property bag and nested
                // under "Value", so the client sees a Properties object in place of a scalar.
                IMembersAnnotation collectionMembers = collection.Get<IMembersAnnotation>();
                DObject properties = new DObject();
                try
                {
                    foreach (var member in collectionMembers.Members)
                    {
                        // the member annotation has all the properties that come from reflection i.e
                        // member.Member.Name, member.Member.Description etc
                        string name = member.Get<IMemberAnnotation>().Member.Name;
                        properties[name] = Serialize(member);
                    }

                    var macro = new DObject { ["Properties"] = properties };
                    result["Value"] = macro;
                }
                catch
                {
                    //Unable to resolve the value annotation.
                }

            }
            else if (collection.Get<IMultiSelectAnnotationProxy>() != null)
            {
                // Multi-select: "Values" maps each index string to an available value, and "Value"
                // lists the selected indices. For example, available values [A,B,C] with A and C
                // selected give Values {"0":A,"1":B,"2":C} and Value ["0","2"].
                var multi = collection.Get<IMultiSelectAnnotationProxy>();

                var availableValuesAnnotation = collection.Get<IAvailableValuesAnnotationProxy>();
                var availableValues = availableValuesAnnotation.AvailableValues.ToArray();


                var v = new DArray();
                var values = new DObject();
                for (int i = 0; i < availableValues.Length; i++)
                {

                    values[i.ToString()] = GetValue(availableValues[i]);

                    // Selection is tested with Equals against each available value, so every
                    // selected entry that matches adds its index.
                    if (multi.SelectedValues.Any(s => s.Equals(availableValues[i])))
                        v.Add(new DValue(i.ToString()));
                }

                result["Value"] = v;
                result["Values"] = values;
            }
            // it is an availablevalues proxy, so add it as a dropdown.
            else if (collection.Get<IAvailableValuesAnnotationProxy>() is IAvailableValuesAnnotationProxy val)
            {

                // Single-choice dropdown: the same index map is built, and GetValue turns the
                // current selection into its index string.
                var availableValues = val.AvailableValues;

                var values = new DObject();
                for (int i = 0; i < availableValues.Count(); i++)
                {
                    values[i.ToString()] = GetValue(availableValues.ElementAt(i));
                }
                result["Values"] = values;
                result["Value"] = GetValue(collection);

            }
            else
            {
                result["Value"] = GetValue(collection);
            }


            // "ReadOnly" is present only when an access annotation exists; clients cannot tell
            // "writable" from "unknown" by this key alone.
            if (collection.Get<IAccessAnnotation>() != null)
                result["ReadOnly"] = new DValue(collection.Get<IAccessAnnotation>().IsReadOnly);

            // GetRealTypeName formats generic types readably; for example, a List of int becomes
            // "List<Int32>".
            if (collection.Get<IMemberAnnotation>() != null)
                result["TypeName"] = new DValue(Helpers.GetRealTypeName(((TypeData)collection.Get<IMemberAnnotation>().Member.TypeDescriptor).Type));


            return result;
        }

        /// <summary>
        /// The order of checks decides the representation: non-member values, then bools, arrays,
        /// dropdowns, other collections, string values, and finally the object value's ToString.
        /// </summary>
        private static DataObject GetValue(AnnotationCollection collection)
        {
            // Elements without a member annotation, such as available-value items and collection
            // elements, take a simpler path.
            if (collection.Get<IMemberAnnotation>() == null) { return GetValueNonMember(collection); }

            // Bools are parsed from the object value's text so the output holds a real boolean
            // rather than "True" or "False".
            if (collection.Get<IMemberAnnotation>() is IMemberAnnotation memberAnnotation && (memberAnnotation.Member.TypeDescriptor as TypeData).Type == typeof(bool))
                return new DValue(bool.Parse(collection.Get<IObjectValueAnnotation>().Value.ToString()));


            // if the underlying type is an array, the annotation collection returns each item as an annotation collection instance.
            if ((collection.Get<IMemberAnnotation>() is IMemberAnnotation || collection.Get<IObjectValueAnnotation>() is IObjectValueAnnotation) && (collection.Get<IMemberAnnotation>().Member.TypeDescriptor as TypeData).Type.IsArray)
            {
                // With a collection annotation, each array element is converted recursively,
                // giving an array of plain values.
                if (collection.Get<ICollectionAnnotation>() != null)
                {
                    return new DArray(collection.Get<ICollectionAnnotation>().AnnotatedElements.Select(s => GetValue(s)).ToList());
                }
                else
                {
                    // Without one, the array's text form is split on commas and trimmed. For
                    // example, "1, 2,,3" gives ["1","2","3"], because empty entries are removed.
                    string v = "";
                    try
                    {
                        v = collection.Get<IStringValueAnnotation>().Value;
                    }
                    catch
                    {
                        v = collection.Get<IObjectValueAnnotation>().Value.ToString();
                    }
                    return new DArray((v.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries)).Select(s => new DValue(s.Trim())).ToList());
                }
            }

            // If it is an Availablevalues Proxy, treat it as a dropdown (tap types such as resourcenames and dutnames are included here)
            if (collection.Get<IAvailableValuesAnnotationProxy>() != null)
            {
                var available = collection.Get<IAvailableValuesAnnotationProxy>();
                var availableValues = available.AvailableValues.ToArray();
                // The current selection is found by comparing it with == against each available
                // value, and its position is returned as an index string.
                for (int i = 0; i < availableValues.Length; i++)
                {
                    if (availableValues[i] == available.SelectedValue)
                        return new DValue(i.ToString());
                }

                // if it does not have a value selected, set it to the first one.
                if (availableValues.Length > 0) { available.SelectedValue = availableValues[0]; return new DValue("0"); }
                return new DValue("");
            }

            // it is a collection so serialize the values of the collection
            if (collection.Get<ICollectionAnnotation>() is ICollectionAnnotation collectionAnnotation)
            {
                // Non-array collections serialize each element fully, including Display and Value,
                // into an object keyed by index. Arrays instead give plain values.
                var elements = collectionAnnotation.AnnotatedElements.ToArray();
                var values = new DObject();
                for (int i = 0; i < elements.Length; i++)
                {
                    values[i.ToString()] = Serialize(elements[i]);
                }
                return values;
            }
            // else use the string annotation, or if it is not available, use the toString of the Object value annotation.
            if (collection.Get<IStringValueAnnotation>() is IStringValueAnnotation stringValue)
            {
                // If reading the string value throws, the object value's ToString is used instead.
                try
                {
                    return new DValue(stringValue.Value);
                }
                catch
                {
                    return new DValue(collection.Get<IObjectValueAnnotation>().Value.ToString());
                }
            }
            // A null object value yields a DValue holding null.
            return new DValue(collection.Get<IObjectValueAnnotation>().Value?.ToString());
        }


        private static DataObject GetValueNonMember(AnnotationCollection collection)
        {
            // The string annotation is tried first; if it throws, the object value is used.
            if (collection.Get<IStringValueAnnotation>() != null)
            {
                try
                {
                    return new DValue(collection.Get<IStringValueAnnotation>().Value);
                }
                catch
                {
                    //Unable to get string value
                }
            }
            var value = collection.Get<IObjectValueAnnotation>().Value;
           
                // Null becomes an empty string, and text that parses as a bool becomes a real
                // boolean.
                if (value == null) { return new DValue(""); }
                if( bool.TryParse(value.ToString(), out bool r) == true){
                   
                    return new DValue(r);
                }
                else
                    return new DValue(collection.Get<IObjectValueAnnotation>().Value?.ToString());
        }

        /// <summary>
        /// Deserializes the DObject to the full annotation collection.
        /// </summary>
        /// <param name="annotationCollection">The annotation collection.</param>
        /// <param name="dElement">The d element.</param>
        /// <returns></returns>
        public static DObject Deserialize(AnnotationCollection annotationCollection, DObject dElement)
        {
            // "Value" takes precedence: when both keys are present, "Properties" is ignored.
            if (dElement.ContainsKey("Value"))
            {
                SetValue(annotationCollection, dElement["Value"]);
            }
            else if (dElement.ContainsKey("Properties") && dElement["Properties"] is DObject propertyValues)
            {

                // Incoming property keys are matched to members by member name; keys with no
                // matching member are skipped without error.
                var props = annotationCollection.Get<IMembersAnnotation>().Members;

                foreach (var property in propertyValues)
                {
                    if (props.Any(s => s.Get<IMemberAnnotation>().Member.Name == property.Key))
                    {
                        SetValue(props.FirstOrDefault(s => s.Get<IMemberAnnotation>().Member.Name == property.Key), property.Value);
                        // Writes after each matched member, committing it before the next one is
                        // set.
                        annotationCollection.Write();
                    }

                }
            }
            // Writing and then reading refreshes the collection from the object, so the returned
            // serialization shows what the object now holds rather than echoing the input.
            annotationCollection.Write();
            annotationCollection.Read();
            return Serialize(annotationCollection);
        }


        /// <summary>
        /// Dispatches on the incoming shape: a DValue is a scalar or index, a DArray is a
        /// multi-selection or list, and a DObject is a nested Value or an index-keyed collection.
        /// </summary>
        static void SetValue(AnnotationCollection annotationCollection, DataObject dElement)
        {

            switch (dElement)
            {
                case DValue v:
                    if (annotationCollection.Get<IAvailableValuesAnnotationProxy>() != null)
                    {
                        var available = annotationCollection.Get<IAvailableValuesAnnotationProxy>();
                        var availableValues = available.AvailableValues.ToArray();
                        // Index strings select an available value; for example, "2" with three
                        // values picks the third. Non-numeric or out-of-range indices leave the
                        // selection unchanged.
                        if (int.TryParse(v.Value.ToString(), out int number) && number >= 0 && number < availableValues.Length)
                            available.SelectedValue = availableValues[number];
                    }
                    else if (annotationCollection.Get<IStringValueAnnotation>() != null)
                    {
                        // A string annotation receives the text form; only when there is none is
                        // the raw value assigned to the object annotation.
                        annotationCollection.Get<IStringValueAnnotation>().Value = v.Value.ToString();
                    }
                    else
                        annotationCollection.Get<IObjectValueAnnotation>().Value = v.Value;
                    annotationCollection.Write();
                    break;
                case DArray arr:
                    if (annotationCollection.Get<IMultiSelectAnnotationProxy>() != null)
                    {
                        var multiSelect = annotationCollection.Get<IMultiSelectAnnotationProxy>();
                        var available = annotationCollection.Get<IAvailableValuesAnnotationProxy>();

                        var selectedValues = new List<int>();
                        // Items that are not numeric DValues are ignored. Duplicate indices add
                        // nothing extra, because each available index is tested once with
                        // Contains.
                        foreach (var item in arr)
                        {
                            if (item is DValue selected && int.TryParse(selected.Value.ToString(), out int number))
                                selectedValues.Add(number);
                        }
                        var availableValues = available.AvailableValues.ToArray();
                        List<AnnotationCollection> values = new List<AnnotationCollection>();
                        for (int i = 0; i < availableValues.Length; i++)
                        {
                            if (selectedValues.Contains(i))
                                values.Add(availableValues[i]);
                        }

                        multiSelect.SelectedValues = values;
                        break;

                    }
                    else if (annotationCollection.Get<ICollectionAnnotation>() != null)
                    {
                        // A fresh element is created for every array item, so the new list
                        // replaces all existing elements rather than merging with them.
                        var collection = annotationCollection.Get<ICollectionAnnotation>();
                        List<AnnotationCollection> list = new List<AnnotationCollection>();

                        // its a collection - so we need to set each value.
                        foreach (var collectionItem in arr)
                        {
                            var newAnnotation = collection.NewElement();
                            SetValue(newAnnotation, collectionItem);
                            list.Add(newAnnotation);
                        }

                        collection.AnnotatedElements = list;
                    }
                    else
                    {
                        // Other arrays are joined with ", ", which mirrors the comma split in
                        // GetValue. For example, ["1","2"] becomes "1, 2".
                        var val = string.Join(", ", arr.Select(s => (s as DValue).Value.ToString()));
                        try
                        {
                            // If setting the string value throws, the joined text is assigned to
                            // the object value instead.
                            annotationCollection.Get<IStringValueAnnotation>().Value = val;
                        }
                        catch
                        {
                            annotationCollection.Get<IObjectValueAnnotation>().Value = val;
                        }

                    }
                    break;
                case DObject obj:
                    {
                        // if it is a DObject, then it contains a Value annotation that is either a DValue(string value) or a dobject containing properties
                        if (obj.ContainsKey("Value"))
                        {
                            SetValue(annotationCollection, obj["Value"]);
                        }
                        else if (annotationCollection.Get<ICollectionAnnotation>() != null)
                        {
                            // its a collection - so we need to set each value.

                            var list = new List<AnnotationCollection>();
                            var collection = annotationCollection.Get<ICollectionAnnotation>();
                            collection.AnnotatedElements = list;
                            // Keys are index strings, and each DObject entry is applied through
                            // the full Deserialize, including its own Write and Read. Entries that
                            // are not DObjects are skipped.
                            foreach (var collectionItem in obj)
                            {
                                if (collectionItem.Value is DObject properties)
                                {
                                    // single index into collection. 
                                    var collAnnotation = collection.NewElement();
                                    Deserialize(collAnnotation, properties);
                                    list.Add(collAnnotation);
                                }
                            }
                        }
                        break;
                    }

            }
        }


    }
}
