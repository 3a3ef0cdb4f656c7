/*
 * Serializes a session together with an update status to JSON with System.Text.Json. ToJson builds
 * options holding four converters for session types the default serializer cannot write well.
 * Versions and CPU architectures are written as their ToString text. An image is written as its
 * Id, or as null when the session image table no longer knows that Id. A session creator is
 * written as the Name of its Display attribute, and only this converter can read a value back.
 */
using OpenTap;
using OpenTap.Package;
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Keysight.Tap.Plugins.RestApi.TapManager.Middlewares
{
    public class ProxyUpdateMessage
    {
        public Session Session { get; set; }
        /// <summary>
        /// Exposes the enum as text; the private status field itself is not serialized, because
        /// System.Text.Json writes public properties by default.
        /// </summary>
        public string Status { get  => status.ToString(); }
        private ProxyUpdateStatus status;

        public ProxyUpdateMessage(Session session, ProxyUpdateStatus status)
        {
            // A message always has a session; null is rejected at construction.
            Session = session ?? throw new ArgumentNullException(nameof(session));
            this.status = status;
        }

        public string ToJson()
        {
            JsonSerializerOptions options = new JsonSerializerOptions()
            {
                Converters =
                {
                    new VersionJsonConverter(),
                    new ArchitectureJsonConverter(),
                    new ImageJsonConverter(),
                    new SessionCreatorJsonConverter()
                }
            };
            return JsonSerializer.Serialize(this, options);
        }
    }

    public class VersionJsonConverter : JsonConverter<VersionSpecifier>
    {
        public override VersionSpecifier Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            throw new NotImplementedException();
        }

        public override void Write(Utf8JsonWriter writer, VersionSpecifier value, JsonSerializerOptions options)
        {
            writer.WriteStringValue(value.ToString());
        }
    }

    public class ArchitectureJsonConverter : JsonConverter<CpuArchitecture>
    {
        public override CpuArchitecture Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            throw new NotImplementedException();
        }

        public override void Write(Utf8JsonWriter writer, CpuArchitecture value, JsonSerializerOptions options)
        {
            writer.WriteStringValue(value.ToString());
        }
    }

    public class ImageJsonConverter : JsonConverter<Image>
    {
        public override Image Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            throw new NotImplementedException();
        }

        public override void Write(Utf8JsonWriter writer, Image value, JsonSerializerOptions options)
        {
            // An image whose Id is not in the session image table is written as null instead of a
            // dangling Id.
            if (TapSessionManager.Instance.SessionImageTable.GetImage(value.Id) == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStringValue(value.Id);
        }
    }

    public class  SessionCreatorJsonConverter : JsonConverter<ISessionCreator>
    {
        public override ISessionCreator Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // Maps a display name back to a creator through GetCreator, which gives null when no
            // registered creator has that name.
            return TapSessionManager.Instance.SessionCreators.GetCreator(reader.GetString());
        }

        public override void Write(Utf8JsonWriter writer, ISessionCreator value, JsonSerializerOptions options)
        {
            // The written name must match what Read looks up, so the creator's type needs a
            // Display attribute for the value to round-trip.
            writer.WriteStringValue(value.GetType().GetDisplayAttribute().Name);
        }
    }
}
