using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Tap.Plugins.ObjectModel;
using OpenTap;

namespace Tap.Plugins.ObjectModel.Adapters
{

    /// <summary>
    /// Used for adapting the AvailableValuesAttribute in the FrontEnd. The adapter will find the AvailableValuesAttribute, and provide the indicated list of values to the front end as Values, with the current item being
    /// indicated by the Value property. The PropertyName, that is passed by the AvailableValuesAttribute constructor, links a property name in the ComponentSettings.
    /// eg. 
    /// class Component_Settings : ComponentSettings
    /// {
    /// 
    ///     /* testList allows the user to pick a value from the values provided in ListItem */
    ///     [AvailableValues(nameof(ListItem))]
    ///    public string testList {get; set;}
    ///     public List<String> ListItem {get; set;} = new List<string> { "item 1","item 2","item 3",};
    /// }
    /// 
    /// </summary>
    class AvailableValuesAdapter : ITapMemberInfoAdapter
    {
        /// <summary>
        /// Claims only members that carry an AvailableValuesAttribute; a null member is never
        /// claimed.
        /// </summary>
        public bool HandleProperty(IMemberData memberInfo)
        {
            if (memberInfo == null)
                return false;

            return memberInfo.GetAttribute<AvailableValuesAttribute>() != null;
        }

        /// <summary>
        /// Value holds the index of the current item as a string, and Values maps "0", "1", ... to
        /// each reflected item. A current value missing from the list gives "-1".
        /// </summary>
        public void Reflect(ref DataObject value, IMemberData memberInfo, object obj, Stack<AdapterAction> actions)
        {
            object currentValue = memberInfo.GetValue(obj);
            /*  Finds the avaiable values list as per any AvailableValuesAttribute on the member.
            *  1.find the AvailableValuesAttribute
            *  2. List available values
            */
            List<object> availableValues = findAvailableValues(memberInfo, obj);

            // get the value for the frontEnd
            (value as DObject)["Value"] = new DValue(availableValues.IndexOf(currentValue).ToString());

            // get the list of values
            DObject values = new DObject();
            // Each item is reflected through the engine, so complex items get their own full
            // subtree.
            for (int i = 0; i < availableValues.Count; i++)
            {
                DataObject item = new DObject();
                AdapterEngine.Reflect(ref item, availableValues[i]);
                values[i.ToString()] = item;
            }

            (value as DObject)["Values"] = values;

        }

        /// <summary>
        /// Finds the list of available values that is contained in any AvailableValue attribute in the member.
        /// </summary>
        /// <param name="memberInfo"></param>
        /// <param name="obj"></param>
        /// <returns></returns>
        private List<object> findAvailableValues(IMemberData memberInfo, object obj)
        {
            // The attribute names a public property on the same object; it is looked up by
            // reflection on the object's runtime type.
            var attr = memberInfo.GetAttribute<AvailableValuesAttribute>();
            
            return (obj.GetType().GetProperty(attr.PropertyName).GetValue(obj) as IEnumerable).Cast<object>().ToList();
        }

        /// <summary>
        /// The front end sends back an index string; int.Parse throws on text that is not a number.
        /// </summary>
        public DataObject ReflectChanges(DataObject changes, IMemberData memberInfo, ref object obj, Stack<AdapterAction> actions)
        {
            // set new value
            int newVal = int.Parse(((changes as DObject)["Value"] as DValue).Value as string);

            /*  Finds the avaiable values list as per any AvailableValuesAttribute on the member.
            *  1.find the AvailableValuesAttribute
            *  2. List available values
            */
            List<object> availableValues = findAvailableValues(memberInfo, obj);

            // Index -1 means no selection and sets null; any other out-of-range index throws from
            // the list indexer.
            object val = newVal == -1 ? null : availableValues[newVal];
            Utilities.SetValue(memberInfo, obj, val, actions);
            // update changes object...
            Reflect(ref changes, memberInfo, obj, actions);
            return changes;
        }
    }
}
