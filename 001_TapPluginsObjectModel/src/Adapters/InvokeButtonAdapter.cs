using System;
using OpenTap;
using System.Reflection;
using System.Collections.Generic;


namespace Tap.Plugins.ObjectModel.Adapters
{
    /// <summary>
    /// This adapter is used to make a button on the DOM that will
    /// call a method inside the step. For example, a file browser
    /// will call a button that opens a file browser. This button operates
    /// on the Action delegate.
    /// </summary>
    [TapMemberInfo]
    internal class InvokeButtonAdapter : ITapMemberInfoAdapter
    {
        private static readonly TraceSource RestLog = Log.CreateSource(Helpers.StandardLogSourceName); /// Create new log source for REST information

        public bool HandleProperty(IMemberData memberInfo)
        {
            // Input - method call with no arguments
            if ((memberInfo.TypeDescriptor is TypeData propType && propType.Type == typeof(Action)))
            {
                return true;
            }
            return false;
        }

        public void Reflect(ref DataObject value, IMemberData memberInfo, object obj, Stack<AdapterAction> actions)
        {
            // InvokeButton is reset to false on every reflect so a click fires only once per
            // request.
            var dObj = (DObject)value;
            dObj["InvokeButton"] = new DValue(false);
            if (Helpers.HasAttribute<DisplayAttribute>(memberInfo))
            {
                dObj["Value"] = new DValue("Button");
            }
        }

        public DataObject ReflectChanges(DataObject changes, IMemberData memberInfo, ref Object obj, Stack<AdapterAction> actions)
        {
            // Output - based on the value of the boolean
            if (memberInfo.GetAttribute<System.ComponentModel.BrowsableAttribute>().Browsable)
            {

                bool result;
                // A click is either InvokeButton set to true or Value equal to "Click"; both keys
                // must be present or the indexer throws.
                if (Boolean.TryParse((((changes as DObject)["InvokeButton"] as DValue).Value).ToString(), out result) &&
                    result == true ||
                    (((changes as DObject)["Value"] as DValue).Value).ToString() == "Click")
                {
                    try
                    {
                        // Finds a public instance method with the member's name and calls it with
                        // no arguments; failures are logged rather than returned to the editor.
                        obj.GetType().GetMethod(memberInfo.Name, BindingFlags.InvokeMethod | BindingFlags.Instance | BindingFlags.Public).Invoke(obj, null);
                    }
                    catch(Exception ex)
                    {
                        Log.Error(RestLog, $"Failed to Inovke method {memberInfo.Name} from {obj.GetType().FullName}, {ex.Message}");
                    }
                }
            }
            Reflect(ref changes, memberInfo, obj, actions);
            return changes;
        }
    }
}
