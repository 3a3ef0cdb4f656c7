using OpenTap;
using System.Collections.Generic;
using System.Linq;

namespace Tap.Plugins.ObjectModel.Adapters
{
    /// <summary>
    /// Adds a "ReadOnly" flag to every member whose descriptor is a TypeData.
    /// </summary>
    class ReadOnlyAdapter : ITapMemberInfoAdapter
    {
        public bool HandleProperty(IMemberData memberInfo)
        {
            return memberInfo.TypeDescriptor is TypeData;
        }

        public void Reflect(ref DataObject value, IMemberData memberInfo, object obj, Stack<AdapterAction> actions)
        {
            if (!(value is DObject dObj))
                return;

            bool readOnly = !memberInfo.Writable;
            // External parameters are read-only unless an ExternalParametersAdapter action is on
            // the stack.
            if (!readOnly) //set true if property is an external parameter and there is no ExternalParametersAdapter action.
                readOnly = Utilities.IsExternalParameter(obj, memberInfo) 
                    && !actions.Any(s => s.Adapter is ExternalParametersAdapter );

            dObj["ReadOnly"] = new DValue(readOnly);
            // EnabledIf is only checked while the member is still writable; a disabled member is
            // reported as read-only.
            if (Helpers.HasAttribute<EnabledIfAttribute>(memberInfo) && !readOnly)
                dObj["ReadOnly"] = new DValue(HandleEnabledIf(memberInfo, obj));
            value = dObj;

        }
        /// <summary>
        ///     Handle enable if attribute.
        ///     If enabled is false mark the readonly variable as True
        /// </summary>
        /// <param name="memberInfo"></param>
        /// <param name="obj"></param>
        /// <returns>True if object should be readonly, false if it needs to be edited.</returns>
        bool HandleEnabledIf(IMemberData memberInfo, object obj)
        {
            foreach (var attribute in memberInfo.Attributes.OfType<EnabledIfAttribute>().ToList())
            {
                if (EnabledIfAttribute.IsEnabled(memberInfo, obj) == false)
                    return true;
            }
            return false;
        }

        public DataObject ReflectChanges(DataObject changes, IMemberData memberInfo, ref object obj, Stack<AdapterAction> actions)
        {
            Reflect(ref changes, memberInfo, obj, actions);
            return changes;
        }
    }
}
