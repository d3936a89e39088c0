// Stand-in of the RavenDB client's document session: loads, queries and writes documents over HTTP.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Raven.Abstractions.Data;
using Raven.Client.Linq;
using Raven.Json.Linq;

namespace Raven.Client.Document
{
    /// <summary>Keeps the key, etag and last-modified time of every entity it loaded or saved.
    /// Store and Delete are sent on SaveChanges.</summary>
    internal sealed class DocumentSession : IDocumentSession, ISyncAdvancedSessionOperation
    {
        private readonly string _url;
        private readonly DocumentConvention _conventions;
        private readonly JsonSerializer _serializer;
        private readonly Dictionary<object, Tracked> _tracked = new Dictionary<object, Tracked>(new ReferenceComparer());
        private readonly List<KeyValuePair<string, object>> _pending = new List<KeyValuePair<string, object>>();

        public DocumentSession(string url, DocumentConvention conventions)
        {
            _url = url;
            _conventions = conventions;
            _serializer = conventions.CreateSerializer();
        }

        public ISyncAdvancedSessionOperation Advanced { get { return this; } }

        public T Load<T>(string id)
        {
            object known = _tracked.FirstOrDefault(t => string.Equals(t.Value.Key, id, StringComparison.OrdinalIgnoreCase)).Key;
            if (known != null)
                return (T)known;
            Response response = Send("GET", DocUrl(id), null);
            if (response.Status == HttpStatusCode.NotFound)
                return default(T);
            return Track<T>(id, Unquote(response.Headers["ETag"]), response.Headers["Raven-Last-Modified"], Parse(response.Body));
        }

        /// <summary>
        /// The request is sent and every matching document is read when Query is called, with no
        /// filtering or paging, unlike a RavenDB query, which runs only when it is enumerated.
        /// </summary>
        public IRavenQueryable<T> Query<T>()
        {
            string prefix = _conventions.GetCollectionPrefix(typeof(T));
            Response response = Send("GET", _url + "/docs?startsWith=" + Uri.EscapeDataString(prefix), null);
            var list = new List<T>();
            foreach (JToken doc in (JArray)Parse(response.Body))
                list.Add(Track<T>((string)doc["key"], (string)doc["etag"], (string)doc["lastModified"], doc["document"]));
            return new Queryable<T>(list);
        }

        /// <summary>
        /// Store only queues the entity, so until SaveChanges a Load of the same id goes to the
        /// server, unlike a RavenDB session, which tracks a stored entity at once.
        /// </summary>
        public void Store(object entity, string id)
        {
            _pending.Add(new KeyValuePair<string, object>(id, entity));
        }

        public void Delete(string id)
        {
            _pending.Add(new KeyValuePair<string, object>(id, null));
        }

        /// <summary>
        /// Each change is its own HTTP request, in queued order, so a failure part way leaves the
        /// earlier changes written, unlike RavenDB, which sends all changes of SaveChanges in one
        /// batch applied together.
        /// </summary>
        public void SaveChanges()
        {
            foreach (var change in _pending)
            {
                if (change.Value == null)
                {
                    Send("DELETE", DocUrl(change.Key), null);
                    foreach (var gone in _tracked.Where(t => string.Equals(t.Value.Key, change.Key, StringComparison.OrdinalIgnoreCase)).ToList())
                        _tracked.Remove(gone.Key);
                    continue;
                }
                string json = JToken.FromObject(change.Value, _serializer).ToString(Formatting.None);
                Response response = Send("PUT", DocUrl(change.Key), Encoding.UTF8.GetBytes(json));
                _tracked[change.Value] = new Tracked
                {
                    Key = change.Key,
                    Etag = Unquote(response.Headers["ETag"]),
                    LastModified = response.Headers["Raven-Last-Modified"],
                };
            }
            _pending.Clear();
        }

        public Etag GetEtagFor<T>(T instance)
        {
            return new Etag(Find(instance).Etag);
        }

        public RavenJObject GetMetadataFor<T>(T instance)
        {
            Tracked t = Find(instance);
            return (RavenJObject)RavenJToken.Wrap(new JObject
            {
                ["@id"] = t.Key,
                ["@etag"] = t.Etag,
                ["Last-Modified"] = t.LastModified,
            });
        }

        public void Dispose() { }

        private Tracked Find(object instance)
        {
            Tracked t;
            if (instance == null || !_tracked.TryGetValue(instance, out t))
                throw new InvalidOperationException("The entity is not associated with this session.");
            return t;
        }

        /// <summary>Reads a document into a T, sets its Id from the key (through the conventions' identity
        /// converters when Id is not a string) and remembers the entity's key, etag and time.</summary>
        private T Track<T>(string key, string etag, string lastModified, JToken document)
        {
            T entity = document.ToObject<T>(_serializer);
            var idProperty = typeof(T).GetProperty("Id");
            if (idProperty != null && idProperty.CanWrite)
            {
                if (idProperty.PropertyType == typeof(string))
                    idProperty.SetValue(entity, key);
                else
                {
                    var converter = _conventions.IdentityTypeConvertors.FirstOrDefault(c => c.CanConvertFrom(idProperty.PropertyType));
                    if (converter != null)
                        idProperty.SetValue(entity, converter.ConvertTo(key));
                }
            }
            // Each query builds new instances even for keys the session already tracks, so one key
            // can map to several entities, unlike a RavenDB session, which returns the instance it
            // already tracks.
            if (entity != null)
                _tracked[entity] = new Tracked { Key = key, Etag = etag, LastModified = lastModified };
            return entity;
        }

        private string DocUrl(string id)
        {
            return _url + "/docs/" + string.Join("/", id.Split('/').Select(Uri.EscapeDataString));
        }

        private static JToken Parse(string json)
        {
            using (var reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None })
                return JToken.ReadFrom(reader);
        }

        private static string Unquote(string etag)
        {
            return etag == null ? null : etag.Trim('"');
        }

        /// <summary>One HTTP exchange; a 404 is an answer, any other failure throws.</summary>
        private static Response Send(string method, string url, byte[] body)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            request.Accept = "application/json";
            if (body != null)
            {
                request.ContentType = "application/json; charset=utf-8";
                request.ContentLength = body.Length;
                using (Stream s = request.GetRequestStream())
                    s.Write(body, 0, body.Length);
            }
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException ex) when ((ex.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.NotFound)
            {
                response = (HttpWebResponse)ex.Response;
            }
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                return new Response { Status = response.StatusCode, Headers = response.Headers, Body = reader.ReadToEnd() };
        }

        private sealed class Response
        {
            public HttpStatusCode Status;
            public WebHeaderCollection Headers;
            public string Body;
        }

        private sealed class Tracked
        {
            public string Key;
            public string Etag;
            public string LastModified;
        }

        private sealed class Queryable<T> : List<T>, IRavenQueryable<T>
        {
            public Queryable(IEnumerable<T> items) : base(items) { }
        }

        private sealed class ReferenceComparer : IEqualityComparer<object>
        {
            public new bool Equals(object x, object y) { return ReferenceEquals(x, y); }
            public int GetHashCode(object obj) { return RuntimeHelpers.GetHashCode(obj); }
        }
    }
}
