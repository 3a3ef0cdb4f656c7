namespace Tap.Plugins.ObjectModel.Serializers
{
    /// <summary>
    /// Implements a serializer for a <see cref="Tap.Plugins.ObjectModel.DataObject"/>
    /// </summary>
    public interface ITapObjectSerializer
    {
        /// <summary>
        /// Serializes a <see cref="Tap.Plugins.ObjectModel.DataObject"/> into a string for round trip reasons
        /// </summary>
        string Serialize(DataObject dataObject);

        /// <summary>
        /// Deserializes a <see cref="Tap.Plugins.ObjectModel.DataObject"/> from a string into an object used by Editor
        /// </summary>
        DataObject Deserialize(string serializedDataObject);
    }
}
