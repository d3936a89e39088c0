// Stand-in of the RavenDB client's etag and JSON types, over Newtonsoft.Json.
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Raven.Abstractions.Data
{
    /// <summary>A document's etag as the server sent it, e.g. "01000000-0000-0001-0000-000000000007".</summary>
    public sealed class Etag
    {
        public Etag(string text) { Text = text; }
        public string Text { get; }
        public override string ToString() { return Text; }
    }
}

namespace Raven.Json.Linq
{
    /// <summary>A JSON value; a string prints as its text, anything else as compact JSON.</summary>
    public class RavenJToken
    {
        internal RavenJToken(JToken token) { Token = token; }

        internal JToken Token { get; }

        public override string ToString()
        {
            return Token.Type == JTokenType.String ? (string)Token : Token.ToString(Formatting.None);
        }

        internal static RavenJToken Wrap(JToken token)
        {
            if (token == null)
                return null;
            var obj = token as JObject;
            return obj != null ? new RavenJObject(obj) : new RavenJToken(token);
        }
    }

    public sealed class RavenJObject : RavenJToken
    {
        internal RavenJObject(JObject obj) : base(obj) { }

        /// <summary>The property of that name; null when there is none.</summary>
        public RavenJToken this[string key]
        {
            get { return Wrap(((JObject)Token)[key]); }
        }

        /// <summary>The object as the serializer writes it.</summary>
        public static RavenJObject FromObject(object value, JsonSerializer serializer)
        {
            return new RavenJObject(JObject.FromObject(value, serializer));
        }
    }
}

namespace Raven.Client.Converters
{
    /// <summary>Turns an entity's Id value into its document key and back.</summary>
    public interface ITypeConverter
    {
        bool CanConvertFrom(Type sourceType);
        string ConvertFrom(string tag, object value, bool allowNull);
        object ConvertTo(string value);
    }
}
