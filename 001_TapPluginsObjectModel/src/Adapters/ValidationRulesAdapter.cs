/*
 * Collects validation errors for a member of an IValidatingObject into the property's "Errors"
 * array.
 */
using OpenTap;
using System;
using System.Collections.Generic;
namespace Tap.Plugins.ObjectModel.Adapters
{
    class ValidationRulesAdapter : ITapMemberInfoAdapter
    {
        public bool HandleProperty(IMemberData memberInfo)
        {
            // Every non-null member is accepted.
            return memberInfo != null;
        }

        public void Reflect(ref DataObject value, IMemberData memberInfo, object obj, Stack<AdapterAction> actions)
        {
            var vobj = obj as IValidatingObject;
            // Objects that do not validate and plain DValue results are left alone.
            if (vobj == null || value is DValue)
                return;
            // The object's indexer returns the error text for the member's name; separate errors
            // are split on new lines and empty parts dropped.
            string errors = vobj[memberInfo.Name];
 
            DObject dprop = value as DObject;
            // After this, "Errors" always exists, even when it is empty.
            if (!dprop.ContainsKey("Errors"))
                dprop["Errors"] = new DArray();
            if (errors != null)
            {
                string[] errorArr = errors.Split(new string[] {Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var error in errorArr)
                {
                    // An error already in the array is not added again.
                    if (!((dprop["Errors"] as DArray).Contains(new DValue(error))))
                        dprop.AddError(error);
                }
            }
            value = dprop;
        }
        public DataObject ReflectChanges(DataObject changes, IMemberData memberInfo, ref object obj, Stack<AdapterAction> actions)
        {
            Reflect(ref changes, memberInfo, obj, actions);
            return changes;
        }
    }
}
