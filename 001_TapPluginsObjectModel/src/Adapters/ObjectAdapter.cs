/*
 * Maps an object to a DObject whose "Properties" holds, by member name, each visible member's data
 * from AdapterEngine plus validation data, and whose "TypeName" holds the runtime type's full
 * name. ReflectChanges applies incoming property values in name order with IterationInfo last and
 * reflects the current value of members the changes omit. It then runs a second pass over
 * visibility, read-only and validation data. As a member adapter it claims every member, reflects
 * the member's value through AdapterEngine, and writes the result back when the member is
 * writable.
 */
using OpenTap;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;


namespace Tap.Plugins.ObjectModel.Adapters
{
    class ObjectAdapter : TapObjectAdapter, ITapMemberInfoAdapter
    {
        /// <summary>
        /// Adds validation data to each reflected property, both on plain reflection and again
        /// after changes.
        /// </summary>
        private ValidationRulesAdapter _validationAdapter = new ValidationRulesAdapter();
        private readonly ReadOnlyAdapter readOnlyAdapter = new ReadOnlyAdapter();

        public override void Reflect(ref DataObject value, object obj, Stack<AdapterAction> actions)
        {
            IEnumerable<IMemberData> members = TypeData.GetTypeData(obj).GetMembers().Where(Helpers.FilterDefault);
            // A type with no default-filtered members is also described by its ToString text under
            // "Value" when value is a DObject. Its Properties entry is then empty.
            if(members.Count() < 1)// <= object doesnt really have a value.
            {
                if(value is DObject dObj)
                    dObj["Value"] = new DValue(obj.ToString());

            }
            DObject properties = new DObject();
            foreach (IMemberData memberInfo in members.OrderBy(s => s.Name))
            {
                if (IsHidden(memberInfo, obj))
                    continue;
                
                {
                    DataObject dValue = new DObject();
                    AdapterEngine.Reflect(ref dValue, memberInfo, obj, actions);
                    _validationAdapter.Reflect(ref dValue, memberInfo, obj, actions);
                    properties.Add(memberInfo.Name, dValue);
                }
            }
            // A DValue placeholder is replaced by a new DObject; any other value is expected to be
            // a DObject already.
            if (value is DValue)
                value = new DObject { { "Properties", properties } };
            else
                (value as DObject)["Properties"] = properties;

            (value as DObject)["TypeName"] = new DValue(obj.GetType().FullName);
        }
        public override DataObject ReflectChanges(DataObject changes, ref object obj, Stack<AdapterAction> actions)
        {
            if (!(changes is DObject dObj))
                dObj = new DObject();
            // Members typed as ITestStepParent take no part in either change pass.
            var allMembers = TypeData.GetTypeData(obj).GetMembers().Where(s => s.TypeDescriptor != TypeData.FromType(typeof(ITestStepParent)));
            var members = allMembers.Where(p => Helpers.FilterDefault(p));
            
            // For an object without members, a change carrying a plain "Value" is not applied; the
            // object is reflected back as it is.
            if(allMembers.Count() < 1)
            {
                if (changes is DObject dObj2 && dObj2.ContainsKey("Value") && dObj2["Value"] is DValue)
                {
                    Reflect(ref changes, obj,  actions);
                    return changes;
                }
            }
            
            // The second OrderBy sorts on a bool and is stable, so false sorts first and the other
            // members keep their alphabetical order.
            foreach (IMemberData memberInfo in members.OrderBy(s => s.Name).OrderBy(s => s.Name == "IterationInfo"))// <= Iteratorinfo must be applyed last
            {
                DataObject dValue = dObj.GetFromProperties<DataObject>(memberInfo.Name);
                if (dValue == null) // there is no data to be reflected
                {
                    DataObject memberValue = new DObject();
                    AdapterEngine.Reflect(ref memberValue, memberInfo, obj, actions);
                    if (!dObj.ContainsKey("Properties"))
                        dObj["Properties"] = new DObject();

                    (dObj["Properties"] as DObject)[memberInfo.Name] = memberValue ;
                    
                }
                else
                {
                    // Incoming Errors are dropped before the value is applied; validation is
                    // computed again in the second pass.
                    if(dValue is DObject dValueDObj)
                        dValueDObj.Remove("Errors");
                    DataObject newMemberValue = AdapterEngine.ReflectBack<System.Object>(dValue, memberInfo, ref obj, actions);
                    (dObj["Properties"] as DObject)[memberInfo.Name] = newMemberValue;
                }


            }
            // Runs after all changes are applied, because EnabledIf visibility and read-only state
            // depend on the new values. Hidden members are removed, newly visible ones are added,
            // and read-only and validation data are refreshed.
            foreach(IMemberData memberInfo in members)
            {
                if (IsHidden(memberInfo, obj))
                    (dObj["Properties"] as DObject).Remove(memberInfo.Name);
                else if (!(dObj["Properties"] as DObject).Keys.Contains(memberInfo.Name))
                {
                    DataObject memberValue = new DObject();
                    AdapterEngine.Reflect(ref memberValue, memberInfo, obj, actions);
                    (dObj["Properties"] as DObject)[memberInfo.Name] = memberValue;
                    
                }
                else if (Helpers.HasAttribute<EnabledIfAttribute>(memberInfo))
                {
                    if (dObj["Properties"] is DObject properties && properties[memberInfo.Name] is DataObject dValue)
                        readOnlyAdapter.Reflect(ref dValue, memberInfo, obj, actions);
                }
                if (dObj.GetFromProperties<DObject>(memberInfo.Name) is DataObject dValueProperty)
                    _validationAdapter.Reflect(ref dValueProperty, memberInfo, obj, actions);
            }
            return dObj;
        }

        /// <summary>
        /// True only when at least one EnabledIf attribute sets HideIfDisabled and EnabledIf
        /// evaluates the member as disabled.
        /// </summary>
        public static bool IsHidden(IMemberData memberInfo, object obj)
        {
            if (!Helpers.HasAttribute<EnabledIfAttribute>(memberInfo)) return false;
            if (memberInfo.Attributes.OfType<EnabledIfAttribute>().ToList().Where(o => o.HideIfDisabled).Count() < 1) return false;
            return EnabledIfAttribute.IsEnabled(memberInfo, obj) == false;
        }
        public void Reflect(ref DataObject value, IMemberData memberInfo, object obj, Stack<AdapterAction> actions)
        {
            object innerObject = memberInfo.GetValue(obj);
            AdapterEngine.Reflect(ref value, innerObject,  actions);
        }
        public DataObject ReflectChanges(DataObject changes, IMemberData memberInfo, ref object obj, Stack<AdapterAction> actions)
        {
            object newMemberData = memberInfo.GetValue(obj);
            AdapterEngine.ReflectBack(changes, ref newMemberData,  actions);
            // A value type, a string or a new object is not the member's own instance, so it is
            // written back; the same instance is left as it is.
            if (memberInfo.Writable)
                Utilities.SetValue(memberInfo, obj, newMemberData, actions);

            return changes;

        }


        public bool HandleProperty(IMemberData memberInfo)
        {
            return true;
        }
    }
}
