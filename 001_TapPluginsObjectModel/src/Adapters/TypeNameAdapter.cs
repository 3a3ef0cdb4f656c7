/*
 * Adds a "TypeName" entry. For a member, it is the name Helpers.GetRealTypeName gives for the
 * member's type, or "Enum" for enums. For a test step or resource, it is the runtime type's full
 * name. ReflectChanges only rewrites this entry.
 */
using System;
using System.Collections.Generic;
using OpenTap;

namespace Tap.Plugins.ObjectModel.Adapters
{
    /// <summary>
    /// Custom object adapter for IResource and ITestStep
    /// </summary>

     class TypeNameAdapter : ITapMemberInfoAdapter, ITapObjectAdapter
    {
        #region Object Model

          /// <summary>
          /// Applies to any member whose descriptor is a TypeData.
          /// </summary>
          public bool HandleProperty(IMemberData memberInfo)
        {
            return memberInfo.TypeDescriptor is TypeData;
        }

        public bool HandlesObject(object obj)
        {
            return obj is ITestStep || obj is IResource;
        }

        public void Reflect(ref DataObject value, IMemberData memberInfo, object obj, Stack<AdapterAction> actions)
        {
            var typeData = memberInfo.TypeDescriptor as TypeData; 
            if (!(value is DObject dprop))
                return;
            
            var tagName = Helpers.GetRealTypeName(typeData.Type);
            // Every enum type is reported as "Enum" instead of its own name.
            if (typeData.Type.IsEnum)
                tagName = "Enum";
            dprop["TypeName"] = new DValue(tagName);
        }

        public void Reflect(ref DataObject value, object obj, Stack<AdapterAction> actions)
        {
            // A value that is not a DObject is replaced by a new, empty DObject.
            if (!(value is DObject dObj))
                value = new DObject();

            dObj = value as DObject;

            var typeName = obj.GetType().FullName;
            dObj["TypeName"] = new DValue(typeName);
        }


        public DataObject ReflectChanges(DataObject changes, IMemberData memberInfo, ref object obj, Stack<AdapterAction> actions)
        {
            Reflect(ref changes, memberInfo, obj, actions);
            return changes;
        }

        public DataObject ReflectChanges(DataObject changes, ref object obj, Stack<AdapterAction> actions)
        {
            Reflect(ref changes, obj, actions);
            return changes;
        }
        #endregion

    }
}
