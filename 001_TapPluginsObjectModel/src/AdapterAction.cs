/*
 * Records one adapter call for the engine's action stack: the adapter being run, the object it
 * works on, the DataObject as it was when pushed, and for member passes the member.
 */
using OpenTap;

namespace Tap.Plugins.ObjectModel
{
    public class AdapterAction
    {
        public ITapInfoAdapter Adapter { get; set; }

        public object Object { get; set; }

        public DataObject DataObject { get; set; }

        public IMemberData MemberInfo { get; set; }

        /// <summary>
        /// Object-level entry; MemberInfo stays null, which sets it apart from member passes.
        /// </summary>
        public AdapterAction(ITapInfoAdapter adapter, object obj, DataObject dataObject)
        {
            this.Adapter = adapter;
            this.Object = obj;
            this.DataObject = dataObject;
        }

        public AdapterAction(ITapInfoAdapter adapter, IMemberData memberInfo, object obj, DataObject dataObject)
        {
            this.Adapter = adapter;
            this.Object = obj;
            this.DataObject = dataObject;
            this.MemberInfo = memberInfo;
        }

        public override string ToString()
        {
            // Needs both Adapter and Object to be non-null, since it reads the runtime type name
            // of each.
            return $"Action: {Adapter.GetType().Name} - Object: {Object.GetType().Name}";
        }
    }
}
