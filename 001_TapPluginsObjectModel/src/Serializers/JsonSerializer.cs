/*
 * Converts DataObject trees to JSON text and back with Newtonsoft.Json, using settings that limit
 * nesting depth. The nested DataObjectConverter reads by choosing the DataObject kind from the
 * kind of JSON token, and writes by choosing the JSON output from the DataObject subclass. Both
 * directions recurse, so JSON nesting follows the nesting of the tree.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Tap.Plugins.ObjectModel.Serializers
{
    public class JsonSerializer : ITapObjectSerializer
    {
        /// <summary>
        /// Reading JSON nested deeper than MaxDepth makes Newtonsoft throw instead of building the
        /// tree.
        /// </summary>
        private JsonSerializerSettings jsonSerializerSettings { get; set; } = new JsonSerializerSettings { MaxDepth = 4002 };

        public DataObject Deserialize(string serializedDataObject)
        {
            return JsonConvert.DeserializeObject<DataObject>(serializedDataObject, jsonSerializerSettings);
        }

        public string Serialize(DataObject dataObject)
        {
            return JsonConvert.SerializeObject(dataObject, jsonSerializerSettings);
        }

        /// <summary>
        /// Converts between JSON and the DataObject tree (DObject, DArray, DProperty and DValue).
        /// </summary>
        public class DataObjectConverter : JsonConverter
        {
            public override bool CanConvert(Type objectType)
            {
                // The converter accepts any target type, so it handles every value it is applied
                // to.
                return true;
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, Newtonsoft.Json.JsonSerializer serializer)
            {
                // A JSON null produces a null reference, not a DValue.
                if (reader.TokenType == JsonToken.Null)
                    return null;

                // The whole token subtree is loaded into memory before it is converted.
                JToken token = JToken.Load(reader);
                return DeserializeToken(token);
            }

            private DProperty DeserializeProperty(JProperty prop)
            {
                return new DProperty(prop.Name, DeserializeToken(prop.Value));
            }

            private DataObject DeserializeToken(JToken value)
            {
                switch (value)
                {
                    case JProperty property:
                        return DeserializeProperty(property);
                    case JObject jobject:
                        return DeserializeObject(jobject);
                    case JValue jvalue:
                        return DeserializeValue(jvalue);
                    case JArray jarray:
                        return DeserializeArray(jarray);
                    default:
                        // Any other token kind throws an ArgumentException.
                        throw new ArgumentException($"Could not parse Newtonsoft JToken of type '{value.Type}' - This is due to new type constructs in the Newtonsoft dependency library that has not yet been handled in the REST-API plugin. Contact the plugin author regarding this issue.", nameof(value));
                }
            }

            private DataObject DeserializeArray(JArray value)
            {
                var items = new List<DataObject>();
                foreach (JToken item in value)
                    items.Add(DeserializeToken(item));
                return new DArray(items);
            }

            private DValue DeserializeValue(JValue value)
            {
                // Newtonsoft stores integers as long and fractional numbers as double, so JSON 5
                // becomes a DValue holding a long 5.
                return new DValue(value.Value);
            }

            private DObject DeserializeObject(JObject value)
            {
                var result = new DObject();
                foreach (JToken child in value.Children())
                    result.Add(DeserializeProperty((JProperty)child));
                return result;
            }

            public override void WriteJson(JsonWriter writer, object value, Newtonsoft.Json.JsonSerializer serializer)
            {
                // The value must be a DataObject, or the cast throws.
                DetermineObject((DataObject)value, writer);
            }

            private void DetermineObject(DataObject dataObject, JsonWriter jsonWriter)
            {
                switch (dataObject)
                {
                    case DObject dobject:
                        SerializeObject(dobject, jsonWriter);
                        break;
                    case DArray darray:
                        SerializeArray(darray, jsonWriter);
                        break;
                    case DProperty dproperty:
                        SerializeProperty(dproperty, jsonWriter);
                        break;
                    case DValue dvalue:
                        SerializeValue(dvalue, jsonWriter);
                        break;
                }
            }

            private void SerializeProperty(DProperty dataObject, JsonWriter jsonWriter)
            {
                // The name must be written before the value. This is only valid between the start
                // and end of an object, as SerializeObject arranges.
                jsonWriter.WritePropertyName(dataObject.Name);
                DetermineObject(dataObject.Value, jsonWriter);
            }

            private void SerializeArray(DArray dArray, JsonWriter jsonWriter)
            {
                jsonWriter.WriteStartArray();
                foreach (DataObject item in dArray)
                    DetermineObject(item, jsonWriter);
                jsonWriter.WriteEndArray();
            }

            private void SerializeValue(DValue dataObject, JsonWriter jsonWriter)
            {
                // The payload is written as a JSON array when it is a DArray. Otherwise it goes to
                // JsonWriter.WriteValue, which handles primitives such as strings, numbers,
                // booleans, DateTime and null.
                DetermineObject(dataObject.Value, jsonWriter);
            }

            private void DetermineObject(object value, JsonWriter jsonWriter)
            {
                if (value is DArray array)
                {
                    SerializeArray(array, jsonWriter);
                    return;
                }
                jsonWriter.WriteValue(value);
            }

            private void SerializeObject(DObject dataObject, JsonWriter jsonWriter)
            {
                jsonWriter.WriteStartObject();
                foreach (KeyValuePair<string, DataObject> pair in dataObject)
                    SerializeProperty(new DProperty(pair.Key, pair.Value), jsonWriter);
                jsonWriter.WriteEndObject();
            }
        }
    }
}
