// Stand-in of ATX's data access: collection/key resolution, serializers, the local cache and the web data accessor.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Sfs.Core.Data.Accessor;
using Sfs.StorageServices;
using Sfs.StorageServices.Core;

namespace Sfs.Core.Data
{
    /// <summary>Where a type's data is stored: CollectionName/PrimaryKey under the data endpoint.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DataAccessAttribute : Attribute
    {
        public DataAccessAttribute(string collectionName) { CollectionName = collectionName; }
        public string CollectionName { get; }
        public string PrimaryKey { get; private set; }

        /// <summary>The collection the type declares with [DataAccess], else the type's name (FormsetData for
        /// FormsetData), with the key as PrimaryKey.</summary>
        public static DataAccessAttribute ResolveAttribute(Type type, string key)
        {
            var declared = (DataAccessAttribute)GetCustomAttribute(type, typeof(DataAccessAttribute));
            return new DataAccessAttribute(declared == null ? type.Name : declared.CollectionName) { PrimaryKey = key };
        }
    }
}

namespace Sfs.Core.Data.Accessor
{
    /// <summary>A serializer the data accessor knows; the stand-in's binary serializers are markers.</summary>
    public interface IDataSerializer { }
    public sealed class BinaryDataSerializer : IDataSerializer { }
    public sealed class UnversionedBinaryDataSerializer : IDataSerializer { }
    public sealed class GenericBinaryDataSerializer : IDataSerializer { }

    /// <summary>Data fetched from the server, one file per path under the root, each holding the
    /// server's ETag of the bytes (first line) and the bytes.</summary>
    public sealed class FileBasedDataAccessorCache
    {
        private readonly string _root;

        public FileBasedDataAccessorCache(string root)
        {
            _root = root;
            Directory.CreateDirectory(root);
        }

        /// <summary>The cached bytes of the path and their ETag; null when nothing is cached.</summary>
        public byte[] TryGet(string path, out string etag)
        {
            etag = null;
            string file = FileOf(path);
            if (!File.Exists(file))
                return null;
            byte[] content = File.ReadAllBytes(file);
            int newline = Array.IndexOf(content, (byte)'\n');
            if (newline < 0)
                return null;
            etag = Encoding.UTF8.GetString(content, 0, newline);
            return content.Skip(newline + 1).ToArray();
        }

        /// <summary>Writes the entry whole (a temporary file moved in place), since other processes share the cache.</summary>
        public void Put(string path, string etag, byte[] data)
        {
            string file = FileOf(path);
            string tmp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllBytes(tmp, Encoding.UTF8.GetBytes(etag + "\n").Concat(data).ToArray());
            try
            {
                if (File.Exists(file))
                    File.Replace(tmp, file, null);
                else
                    File.Move(tmp, file);
            }
            catch (IOException)
            {
                // Another process wrote the entry at the same moment; its entry is as good as this one.
                File.Delete(tmp);
            }
        }

        private string FileOf(string path)
        {
            return Path.Combine(_root, DataPath.FileName(path));
        }
    }
}

namespace Sfs.ServerHost.Client.Data
{
    public sealed class WebDataAccessor
    {
        private readonly List<IDataSerializer> _serializers = new List<IDataSerializer>();

        public string BaseUri { get; set; }
        public IDataSerializer DefaultSerializer { get; set; }
        public FileBasedDataAccessorCache Cache { get; set; }
        public IEnumerable<IDataSerializer> Serializers { get { return _serializers; } }

        public void RegisterSerializer(IDataSerializer serializer)
        {
            _serializers.Add(serializer);
        }

        /// <summary>The bytes at a path under BaseUri (e.g. "Assets/2022/Sfs.mft"); null when the server answers 404.
        /// Kept in Cache and fetched again only when the server's ETag changed.</summary>
        public byte[] Get(string path)
        {
            string etag = null;
            byte[] cached = Cache == null ? null : Cache.TryGet(path, out etag);
            HttpTransfer.Result result = HttpTransfer.Send("GET", DataPath.Url(BaseUri, path), null, cached == null ? null : etag);
            if (result.Status == HttpStatusCode.NotFound)
                return null;
            if (result.Status == HttpStatusCode.NotModified)
                return cached;
            if (Cache != null && result.ETag != null)
                Cache.Put(path, result.ETag, result.Body);
            return result.Body;
        }

        public void Put(string path, byte[] data)
        {
            HttpTransfer.Send("PUT", DataPath.Url(BaseUri, path), data, null);
        }
    }
}

namespace Sfs.StorageServices
{
    /// <summary>Data paths such as "FormsetData/&lt;guid&gt;" as URLs and as file names.</summary>
    public static class DataPath
    {
        public static string Url(string baseUri, string path)
        {
            return baseUri.TrimEnd('/') + "/" + string.Join("/", path.Split('/').Select(Uri.EscapeDataString));
        }

        /// <summary>Letters, digits, '-' and '_' stay; every other byte becomes %XX.</summary>
        public static string FileName(string path)
        {
            var sb = new StringBuilder();
            foreach (byte b in Encoding.UTF8.GetBytes(path))
            {
                char c = (char)b;
                if (char.IsLetterOrDigit(c) && c < 128 || c == '-' || c == '_')
                    sb.Append(c);
                else
                    sb.Append('%').Append(b.ToString("X2"));
            }
            return sb.ToString();
        }
    }
}

namespace Sfs.StorageServices.Core
{
    /// <summary>One HTTP exchange with the server; 404 and 304 are answers, any other failure throws.</summary>
    public static class HttpTransfer
    {
        public sealed class Result
        {
            public HttpStatusCode Status;
            public string ETag;
            public byte[] Body;
        }

        public static Result Send(string method, string url, byte[] body, string ifNoneMatch)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            if (ifNoneMatch != null)
                request.Headers[HttpRequestHeader.IfNoneMatch] = ifNoneMatch;
            if (body != null)
            {
                request.ContentType = "application/octet-stream";
                request.ContentLength = body.Length;
                using (Stream s = request.GetRequestStream())
                    s.Write(body, 0, body.Length);
            }
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException ex) when (ex.Response is HttpWebResponse answered
                && (answered.StatusCode == HttpStatusCode.NotFound || answered.StatusCode == HttpStatusCode.NotModified))
            {
                response = (HttpWebResponse)ex.Response;
            }
            using (response)
            using (var ms = new MemoryStream())
            {
                response.GetResponseStream().CopyTo(ms);
                return new Result { Status = response.StatusCode, ETag = response.Headers["ETag"], Body = ms.ToArray() };
            }
        }
    }
}
