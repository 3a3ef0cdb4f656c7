/*
 * Leaf DataObject that wraps one value of any type, including null.
 */
namespace Tap.Plugins.ObjectModel
{
    public class DValue : DataObject
    {
        public object Value;

        public DValue(object value)
        {
            this.Value = value;
        }
    }
}
