using OpenTap;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace Tap.Plugins.ObjectModel.Adapters
{
    /// <summary>
    /// This adapter is used for properties which are a List of Configurable Objects
    /// The component DOMComponents uses this to pass the entire range of property 
    /// information, including how to configure the Configurable Object itself
    /// </summary>
    [TapMemberInfo(Group="Generic", Order = 1000)]
    public class GenericListObjectAdapter : ITapMemberInfoAdapter
    {
        /// <summary>
        /// Key under which Reflect publishes the current list contents and under which
        /// ReflectChanges looks for the editor's edits.
        /// </summary>
        private readonly string _ConfiguredValue = "Value";
        /// <summary>
        /// Key for the blank template that tells the editor which properties a new row's element
        /// type offers.
        /// </summary>
        private readonly string _ConfigurableValues = "Values";
        private readonly string _PropertyName = "PropertyName";
        private readonly string _PropertyObject = "PropertyObject";
        /// <summary>
        /// Key a nested parser result uses to report errors; FormRowConfiguration treats a
        /// non-empty array here as a failed row.
        /// </summary>
        private readonly string _Errors = "Errors";
        /// <summary>
        /// Column configs name their target property through Display, then Name; a column without
        /// both is ignored.
        /// </summary>
        private readonly string _Display = "Display";
        private readonly string _Name = "Name";
        private static readonly TraceSource RestLog = Log.CreateSource(Helpers.StandardLogSourceName); /// Create new log source for REST information

        /// <summary>
        /// Accepts only List&lt;T&gt; (possibly List&lt;List&lt;...&gt;&gt;) whose innermost
        /// element is a concrete, non-primitive type; lists of bool, string, numbers, enums or
        /// interfaces go to other adapters.
        /// </summary>
        public bool HandleProperty(IMemberData memberInfo)
        {
            // Input - an IList which is bool, double, int, string, enum or a ConfigurableObject List
            var propType = memberInfo.TypeDescriptor as TypeData;
            if (propType is TypeData && typeof(IList).IsAssignableFrom(propType.Type))
            {
                Type genericType = propType.Type;
                if (genericType.IsGenericType
                    && genericType.GetGenericTypeDefinition() == typeof(List<>))
                {
                    //Get the List's element type.
                    Type listGenericType = genericType;

                    // Unwraps nested lists, e.g. List<List<List<Foo>>> stops at List<Foo>, so the
                    // step below yields Foo.
                    while (listGenericType.IsGenericType 
                           && listGenericType.GetGenericTypeDefinition() == typeof(List<>)            
                           && listGenericType.GetGenericArguments()[0].IsGenericType)
                    {
                        listGenericType = listGenericType.GetGenericArguments()[0];
                    }

                    // For a plain List<Foo> the loop does nothing and this step alone extracts
                    // Foo.
                    if (listGenericType.IsGenericType)
                    {
                        listGenericType = listGenericType.GetGenericArguments()[0]
                            ;
                    }

                    //Call IsAssignableFrom on the values.
                    if (listGenericType != null && !listGenericType.IsInterface && 
                        listGenericType != typeof(bool) && listGenericType != typeof(string) && 
                        !Helpers.IsNumeric(listGenericType) && !listGenericType.IsEnum)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Turns a runtime value into index-keyed rows; nested lists recurse so each level becomes
        /// its own DObject, and null becomes an empty object.
        /// </summary>
        private DObject FormGenericObjectPropertyInfo(object obj, Stack<AdapterAction> actions)
        {
            if (obj == null)
            {
                return new DObject();
            }

            Type type = obj.GetType();
            if (type.IsGenericType)
            {
                // This object is a generic - therefore, it needs to be
                // parsed by this method.
                DObject nestedValue = new DObject();
                // A generic value that is not an IList yields an empty object rather than its
                // properties.
                if (obj is IList itemList)
                {
                    for (int i = 0; i < itemList.Count; i++)
                    {
                        DObject itemObj = FormGenericObjectPropertyInfo(itemList[i],  actions);

                        // Key IS REQUIRED PER DATAOBJECT DEFINITION
                        nestedValue.Add(i.ToString(), itemObj);
                    }
                }
                
                return nestedValue;
            }
            else
            {
                return FormPropertyInfo(obj, actions);
            }
        }

        /// <summary>
        /// Reflects every public property of one element through the engine, keyed "0", "1", ... in
        /// GetProperties order, which the editor must match when sending changes back.
        /// </summary>
        private DObject FormPropertyInfo(object obj, Stack<AdapterAction> actions)
        {
            if (obj == null)
            {
                return new DObject();
            }
            PropertyInfo[] properties = obj.GetType().GetProperties();
            DObject output = new DObject();
            int index = 0;
            foreach (var prop in properties)
            {
                var tapProp = TypeData.FromType(obj.GetType()).GetMember(prop.Name);
                DataObject nestedDoc = new DObject();
                AdapterEngine.Reflect(ref nestedDoc, tapProp, obj, actions);

                var key = (index++).ToString();
                output.Add(key, nestedDoc);
            }

            return output;
        }

        /// <summary>
        /// Builds the template for a nested element type: each List&lt;...&gt; level is wrapped
        /// under its type name until a non-generic type is reached.
        /// </summary>
        private DObject FormGenericConfigurableObjectPropertyInfo(Type targetObjType, Stack<AdapterAction> actions)
        {
            if (targetObjType == null)
            {
                return new DObject();
            }
            string realTypeName = Helpers.GetRealTypeName(targetObjType);
            if (targetObjType.IsGenericType)
            {
                // This object is a generic - therefore, it needs to be
                // parsed by this method.
                var genericTypeObj = new DObject();
                targetObjType = targetObjType.GetGenericArguments()[0];
                DObject nestedObj = FormGenericConfigurableObjectPropertyInfo(targetObjType, actions);
                
                genericTypeObj.Add(realTypeName, nestedObj);
                return genericTypeObj;
            }
            else
            {   // This should be a configurable object that has properties
                return FormConfigurablePropertyInfo(targetObjType, actions);
            }
        }

        /// <summary>
        /// Builds the template from a freshly constructed default instance, so the element type
        /// needs a public parameterless constructor or Activator throws.
        /// </summary>
        private DObject FormConfigurablePropertyInfo(Type targetObjType, Stack<AdapterAction> actions)
        {
            if (targetObjType == null)
            {
                return new DObject();
            }
            // in this case, create a configurable option N times
           PropertyInfo[] properties = targetObjType.GetProperties();
           var configurableObjInst = Activator.CreateInstance(targetObjType);
            
            var listObject = new DObject();
            DObject configuredObj = null;
            int i = 0;
            foreach (PropertyInfo property in properties)
            {
                var tapProp = TypeData.FromType(configurableObjInst.GetType()).GetMember(property.Name);

                DataObject nestedDoc = new DObject();
                AdapterEngine.Reflect(ref nestedDoc, tapProp, configurableObjInst, actions);

                // Each template entry pairs the CLR property name with its reflected description
                // so the editor can map a chosen property to its value column.
                configuredObj = new DObject
                {
                    {_PropertyName, new DValue(property.Name ?? "")},
                    {_PropertyObject, nestedDoc}
                };

                var key = (i++).ToString();
                listObject.Add(key, configuredObj);
            }
            return listObject;
        }

        /// <summary>
        /// Writes Value (current items) and Values (template); each half is in its own try so a
        /// failure in one still lets the other be sent.
        /// </summary>
        public void Reflect(ref DataObject value, IMemberData memberInfo, object obj, Stack<AdapterAction> actions)
        {
            try
            {
                IList objectToAdapt = memberInfo.GetValue(obj) as IList;
                // A null list leaves both Value and Values out of the output.
                if (objectToAdapt == null)
                {
                    return;
                }
                DObject configuredObjs = new DObject();
                DObject configuredObj = null;
                for (int i = 0; i < objectToAdapt.Count; i++)
                {
                    object item = objectToAdapt[i];
                    // Elements are assumed non-null here; a null element throws and is caught and
                    // logged below, dropping the whole Value entry.
                    if (item.GetType().IsGenericType)
                    {
                        configuredObj = FormGenericObjectPropertyInfo(item,  actions);
                    }
                    else
                    {
                        configuredObj = FormPropertyInfo(item,  actions);
                    }
                    // Key IS REQUIRED PER DATAOBJECT DEFINITION
                    configuredObjs.Add(i.ToString(), configuredObj);
                }
                
                (value as DObject).Add(_ConfiguredValue, configuredObjs);
            }
            catch (Exception ex)
            {
                Log.Error(RestLog, $"Failed to form [Value] of configured properties {ex.ToString()}");
            }

            try
            {
                // Before processing the 'values', must also construct the object added to the 'list'
                // with a 'blank' configurable object - in other words, fetch the default/entire list
                // of properties so a user knows what to place in the 'property' column of the table
                // to then populate the 'values' column where DOMComponents will tie the two together
                TypeData configListType = (memberInfo.TypeDescriptor as TypeData);
                // Uses the declared list's first type argument, so for List<List<Foo>> this is
                // List<Foo> and the generic path is taken.
                Type nestedTargetType = configListType.Type.GetGenericArguments()[0];
                DObject valueProperty = new DObject();
                if (nestedTargetType.IsGenericType)
                {
                    valueProperty = FormGenericConfigurableObjectPropertyInfo(nestedTargetType, actions);
                }
                else
                {
                    valueProperty = FormConfigurablePropertyInfo(nestedTargetType, actions);
                }
                
                (value as DObject).Add(_ConfigurableValues, valueProperty);
            }
            catch (Exception ex)
            {
                Log.Error(RestLog, $"Failed to form [Values] of configurable properties {ex.ToString()}");
            }
        }

        /// <summary>
        /// Applies edits in place: cached indexes replace existing elements, new elements are
        /// appended, then every null is removed, so a cached null entry deletes that row.
        /// </summary>
        private void UpdateConfiguredInfo(ref IList configureListObjectArray, Dictionary<int, object> configurationListObjectArrayCache, List<object> addedConfigurationList)
        {
            // Take stock inventory of the two numbers
            var listCount = configureListObjectArray.Count;
            var cacheCount = configurationListObjectArrayCache.Keys.Count;
            var newObjCount = addedConfigurationList.Count;
            
            // It is plausible that the original list getting in is NOT equal
            // to the cacheCount. This could be attributed to the list getting cleared by the user (for the length in the 
            // table reduced to 0), and then the number was reduced to less than the original - thus, the two might not be the same in the origin
            // when this snippet will start.
            // So, to resolve this, start at the configureListObjectArray.Count and then update in place for any objects which are
            // in the cache already
            for (int i = 0; i < listCount; i++)
            {
                // Only indexes below the original count are replaced; cache entries beyond it are
                // ignored.
                if (configurationListObjectArrayCache.ContainsKey(i))
                {
                    // RemoveAt then Insert keeps the list length unchanged, so later indexes stay
                    // aligned during the loop.
                    configureListObjectArray.RemoveAt(i);
                    configureListObjectArray.Insert(i, configurationListObjectArrayCache[i]);
                }
            }

            foreach (var item in addedConfigurationList)
            {
                configureListObjectArray.Add(item);
            }
            // Paranoid, make sure NO 'NULL' OBJECTS REMAIN IN THE LIST
            while (configureListObjectArray.Contains(null))
            {
                configureListObjectArray.Remove(null);
            }
        }
        
        /// <summary>
        /// Handles list-of-lists edits level by level; returns null on success or a DObject of
        /// per-row results when any nested row failed.
        /// </summary>
        private DataObject ReflectChangesGenericObject(DataObject changes, Type propType, ref IList existingListObjectArray, string keyId = null)
        {
            DataObject errorDO = null;
            
            Type targetObjType = propType.GetGenericArguments()[0];
            if (targetObjType.IsGenericType)
            {
                bool parserCreateError = false;
                DObject errorResponses = new DObject();
                // This value is null for the generic type here - however if there is more nesting it may not be null
                Dictionary<int, object> configurationListObjectArrayCache = new Dictionary<int, object>();
                List<object> newlyAddedObjects = new List<object>();
                // -1 means no existing list, so every incoming row counts as new.
                int listCount = -1;
                if (existingListObjectArray != null)
                {
                    listCount = existingListObjectArray.Count;
                }

                DObject changesValue = null;
                // keyId is passed only at the top level, where edits are wrapped under Value;
                // recursive calls pass the inner row directly.
                if (changes != null && keyId != null &&
                    changes is DObject objectChanges && 
                    objectChanges.ContainsKey(keyId) && 
                    objectChanges[keyId] is DObject)
                {
                    changesValue = objectChanges[keyId] as DObject;
                }
                else
                {
                    changesValue = changes as DObject;
                }

                if (changesValue != null)
                {
                    IList existingArrayData = null;
                    int errorKeyCounter = 0;
                    foreach (var indexRow in changesValue)
                    {
                        var errorKey = errorKeyCounter.ToString();
                        // Row keys must be integer strings; anything else throws FormatException
                        // out of this method.
                        var index = Convert.ToInt32(indexRow.Key);
                        DObject objectValue = indexRow.Value as DObject;
                        // Indexes below the current count edit existing elements; all others
                        // create new ones, whatever their numeric value.
                        if (index < listCount)
                        {
                            // If the element already exists (at this stage it WILL be created)
                            
                            // This Boolean equaling will prevent revalidating the same
                            // cached + existing index values multiple times; this prevents the check
                            // !existingObj.Equals(objectValue)
                            if (!configurationListObjectArrayCache.ContainsKey(index))
                            {
                                if (objectValue != null)
                                {
                                    existingArrayData = existingListObjectArray[index] as IList;
                                    configurationListObjectArrayCache[index] = existingArrayData;
                                }
                                else
                                {
                                    // A null row marks that index for removal through
                                    // UpdateConfiguredInfo's null purge.
                                    configurationListObjectArrayCache[index] = null;
                                    continue;
                                }
                            }
                        }
                        else 
                        {
                            // if the element doesn't exist
                            existingArrayData = Activator.CreateInstance(targetObjType) as IList;
                            newlyAddedObjects.Add(existingArrayData);
                        }

                        // Recurses one level deeper; the nested list is changed in place through
                        // the ref, or created when it was null.
                        var dataObjectError = ReflectChangesGenericObject(objectValue, targetObjType, ref existingArrayData);
                        if (dataObjectError != null)
                        {
                            parserCreateError = true;
                            errorResponses.Add(errorKey, dataObjectError);
                        }
                        else
                        {
                            // On success the incoming row is echoed, so a failed response still
                            // carries the untouched rows at their positions.
                            errorResponses.Add(errorKey, objectValue);
                        }
                        errorKeyCounter++;
                    }
                }

                // Any failed row aborts the whole update and the list is left unchanged.
                if (parserCreateError)
                {
                    errorDO = errorResponses;
                }
                else
                {
                    // Usually if the value IS NULL - like here with generics, we will SetValue.
                    // However again, since this is dealing with generics, and generics need to
                    // get values from the existing methods - i.e. Configured and Configurable
                    // objects have to be existing BEFORE they can be configured, so we shouldn't
                    // set the value here and instead do in-place changes for any existing items,
                    // or initialize a list and add the configured objects into that.
                    if (existingListObjectArray != null)
                    {
                        UpdateConfiguredInfo(ref existingListObjectArray, configurationListObjectArrayCache, newlyAddedObjects);        
                    }
                    else
                    {
                        // Construct a new list and add newly added objects (onto the stack - i.e. NOT IN THE EXISTING MECHANISM)
                        existingListObjectArray = Activator.CreateInstance(propType) as IList;
                        foreach (var item in newlyAddedObjects)
                        {
                            existingListObjectArray.Add(item);
                        }
                    }
                }

            }
            else
            {
                // This is a configurable object - on a list, when inside the row will do the below
                // In this case, if(this is where we parse a row)
                // Since there is a row, and not another indexing level type
                // alpha  = new row in the Tap Steps Table
                // beta   = new row configuration (1-N)
                // gamma  = Configurable -> Configured Property
                // delta  = Configured -> Configured Property

                errorDO = ReflectChangesObject(changes, propType, ref existingListObjectArray);
            }

            return errorDO;
        }

        //This forms the configuration of each row on the UI
        //i.e. This is inside the list and this function configures each specific row
        private bool FormRowConfiguration(ref List<DObject> listColumnObjects, ref object targetObjInst, PropertyInfo[] targetObjProps, DObject columnConfig)
        {
            bool isObjectErrored = false;

            if (columnConfig.ContainsKey(_Display))
            {
                var displayObj = columnConfig[_Display] as DObject;
                if (displayObj is DObject displayObjUnwrap &&
                   displayObjUnwrap.ContainsKey(_Name))
                {
                    var targetNameObj = displayObjUnwrap[_Name] as DValue;
                    if (targetNameObj is DValue finalTargetNameObj)
                    {
                        foreach (var targetProp in targetObjProps)
                        {
                            string targetObjVal = targetProp.Name;
                            var tapProp = TypeData.FromType(targetObjInst.GetType()).GetMember(targetObjVal);
                            if (Helpers.HasAttribute<DisplayAttribute>(tapProp))
                            {
                                var tapDisplayAttr = targetProp.GetCustomAttribute(typeof(DisplayAttribute));
                                targetObjVal = (tapDisplayAttr as DisplayAttribute).Name;
                            }

                            // The first matching property wins; the column is dropped silently
                            // when none matches.
                            if (finalTargetNameObj.Value.ToString() == targetObjVal)
                            {
                                var parserObject = AdapterEngine.ReflectBack<object>(columnConfig, tapProp, ref targetObjInst, null) as DObject;
                                // A result whose size differs from the input and that carries
                                // Errors signals parse failure; an empty Errors array does not
                                // count.
                                if (parserObject != null && columnConfig.Count != parserObject.Count && parserObject.ContainsKey(_Errors))
                                {
                                    var parserError = parserObject[_Errors] as DArray;
                                    if (parserError is DArray parserErrorFinal &&
                                        parserErrorFinal.Count > 0)
                                    {
                                        isObjectErrored = true;
                                    }
                                }

                                listColumnObjects.Add(parserObject);
                                break;
                            }
                        }
                    }
                }
            }
            return isObjectErrored;
        }

        /// <summary>
        /// Nests each row's column results under its row key; column keys keep counting across
        /// rows, e.g. two rows of two columns give 0,1 then 2,3.
        /// </summary>
        private DObject FormErrorResponse(Dictionary<int, List<DObject>> configuredObjects)
        {
            DObject errorObjResponse = new DObject();
            int errorCount = 0;
            foreach (var row in configuredObjects)
            {
                DObject rowResponse = new DObject();
                foreach (var prop in row.Value)
                {
                    // Key IS REQUIRED PER DATAOBJECT DEFINITION
                    rowResponse.Add((errorCount++).ToString(), prop);
                }

                var rowKey = (row.Key).ToString();
                errorObjResponse.Add(rowKey, rowResponse);
            }

            return errorObjResponse;
        }

        /// <summary>
        /// Applies edits to a list of plain objects. Every edited row is rebuilt from a new default
        /// instance, so properties not sent for that row fall back to defaults.
        /// </summary>
        private DataObject ReflectChangesObject(DataObject changes, Type propTargetType, ref IList existingListObjectArray, string keyId = null)
        {
            // In this case, need to configure the row, and then reflect the individual object of that row
            bool isObjectErrored = false;
            var errorDataObjects = new Dictionary<int, List<DObject>>();

            if (changes is DObject unwrappedChanges)
            {
                DObject changesValue = unwrappedChanges;
                if (keyId != null)
                {
                    if (unwrappedChanges.ContainsKey(keyId))
                    {
                        if (unwrappedChanges[keyId] is DObject)
                        {
                            changesValue = unwrappedChanges[keyId] as DObject;
                        }
                    }
                }
            
                try
                {
                    
                    int listCount = -1;
                    if (existingListObjectArray != null)
                    {
                        listCount = existingListObjectArray.Count;
                    }

                    
                    // What if the control in the table is mistakenly skipped from [0] to [4] without 1-3?
                    // This means when we go back to recreate the objects, [4] will not know the correct [index] placement, as such
                    //
                    // configureInstanceCache[index]  = processedObjectData;
                    //
                    // Will itself not work, as this will place the configuration at the 0th index position,
                    // when in fact it truly should lie in the 4th
                    // requiring the use of a newly constructed map and dictionary instead
                    Dictionary<int, object> configurationListObjectArrayCache = new Dictionary<int, object>();
                    List<object> newlyAddedObjects = new List<object>();
                    int errorKeyCounter = 0;
                    object configuredObject = null;
                    Type objectType = propTargetType.GetGenericArguments()[0];
                    PropertyInfo[] targetObjProps = objectType.GetProperties();
                    List<DObject> columnObjects = null;
                    // The last row's configuredObject and columnObjects carry over into a null
                    // row, but those are only stored when the row has contents.
                    foreach (var indexRow in changesValue)
                    {
                        DObject columnContents = indexRow.Value as DObject;
                        // DObject of the row (i.e. [(0 =>(3 => {...}) ,  1 => {...}]), one of these indexes will be a row
                        if (columnContents is DObject)
                        {
                            configuredObject = Activator.CreateInstance(objectType);
                            columnObjects = new List<DObject>();
                            // This object represents a Row
                            foreach (var columnConfig in columnContents)
                            {
                                // DObject of the column (i.e. (0 => {...}), one of these indexes will be a column
                                DObject columnObj = columnConfig.Value as DObject;
                                // in this function the values NOT Configurable/Configured can be set
                                // Just need to set any Property Values here that aren't Configuration related at the end
                                if (columnObj != null)
                                {
                                    // This if statement is where the values get applied
                                    if (columnObj.Count != 0) 
                                    {
                                        // Once any column fails the flag stays true, but later
                                        // columns are still applied so their results appear in the
                                        // error response.
                                        if (!isObjectErrored)
                                        {
                                            isObjectErrored = FormRowConfiguration(ref columnObjects, ref configuredObject, targetObjProps, columnObj);
                                        }
                                        else
                                        {
                                            FormRowConfiguration(ref columnObjects, ref configuredObject, targetObjProps, columnObj);
                                        }
                                    }
                                }
                            }
                        }
                        
                        try
                        {
                            // This will detect the actual index numbers that were changed that are being processed here if they are being changed
                            // cache the 'cunk' (obj)
                            var index = Int32.Parse(indexRow.Key);
                            if (listCount >= 0 && index < listCount)
                            {
                                if (!configurationListObjectArrayCache.ContainsKey(index))
                                {
                                    if (columnContents != null)
                                    {
                                        configurationListObjectArrayCache[index] = configuredObject;
                                        // Error groups are numbered in processing order, not by
                                        // row index.
                                        errorDataObjects[errorKeyCounter++] = columnObjects;
                                    }
                                    else
                                    {
                                        configurationListObjectArrayCache[index] = null;
                                    }
                                }
                            }
                            else
                            {
                                if (columnContents != null)
                                {
                                    newlyAddedObjects.Add(configuredObject);
                                
                                    // error state added for new Rows being added to the table that may have errors
                                    errorDataObjects[errorKeyCounter++] = columnObjects;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.Error(RestLog, $"Failed to parse key {indexRow.Key}, {ex.ToString()}");
                        }
                    }

                    // Usually if the value IS NULL - like here with generics, we will SetValue.
                    // However again, since this is dealing with generics, and generics need to
                    // get values from the existing methods - i.e. Configured and Configurable
                    // objects have to be existing BEFORE they can be configured, so we shouldn't
                    // set the value here and instead do in-place changes for any existing items,
                    // or initialize a list and add the configured objects into that.
                    if (existingListObjectArray != null)
                    {
                        // A row that failed to parse leaves the member's own list as it was.
                        if (!isObjectErrored)
                            UpdateConfiguredInfo(ref existingListObjectArray, configurationListObjectArrayCache, newlyAddedObjects);        
                    }
                    else
                    {
                        // Construct a new list and add newly added objects (onto the stack - i.e. NOT IN THE EXISTING MECHANISM)
                        existingListObjectArray = Activator.CreateInstance(propTargetType) as IList;
                        foreach (var item in newlyAddedObjects)
                        {
                            existingListObjectArray.Add(item);
                        }
                    }
                    // A null return tells the caller every change was applied.
                    changes = null;
                }
                catch (Exception ex)
                {
                    Log.Error(RestLog, $"{ex.ToString()}");
                }
            }
            // Complete change parsing, now prepare the error, return
            if (isObjectErrored)
            {
                // Errors replace the null result, and the list above was left unchanged.
                changes = FormErrorResponse(errorDataObjects);
            }
            
            // If the returning item is 'null' then the property is done updating and moves on to the configured values
            return changes;
        }

        /// <summary>
        /// On success stores the updated list through Utilities.SetValue (recording actions) and
        /// re-reflects the fresh state; on failure returns only the error tree and leaves the
        /// member unchanged.
        /// </summary>
        public DataObject ReflectChanges(DataObject changes, IMemberData memberInfo, ref object obj, Stack<AdapterAction> actions)
        {
            IList existingListObjectArray = memberInfo.GetValue(obj) as IList;
            Type propType = (memberInfo.TypeDescriptor as TypeData).Type;
            DataObject errorDO = null;
            // Nested-list errors are rewrapped under Value to match the shape the editor sent;
            // flat-list errors keep the row-keyed shape from FormErrorResponse.
            if (propType.GetGenericArguments()[0].IsGenericType)
            {
                errorDO = ReflectChangesGenericObject(changes, propType, ref existingListObjectArray, _ConfiguredValue);
                if (errorDO != null)
                {
                   errorDO = new DObject
                   {
                       {_ConfiguredValue, errorDO}
                   }; 
                }
            }
            else
            {
                errorDO = ReflectChangesObject(changes, propType, ref existingListObjectArray, _ConfiguredValue);
            }

            if (errorDO == null)
            {
                Utilities.SetValue(memberInfo, obj, existingListObjectArray, actions);
                // If we processed all the changes, we still need to reflect object
                // because processing the changes to the list does not actually technically
                // 'reflect back' anything to the object.
                Reflect(ref changes, memberInfo, obj, actions);
            }
            else
            {
                changes = errorDO;
            }

            return changes;
        }
    }
}
