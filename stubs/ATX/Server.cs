// Stand-in of ATX's server: the HTTP routes of the endpoint list, the document store and the data endpoint.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Atx
{
    internal sealed class Server
    {
        private readonly int _port;
        private readonly string _assetsDir;
        private readonly DocumentFiles _docs;
        private readonly string _dataDir;
        private readonly object _sync = new object();
        private readonly HttpListener _listener = new HttpListener();

        public Server(int port, string dataDir, string assetsDir)
        {
            _port = port;
            _assetsDir = Path.GetFullPath(assetsDir);
            _docs = new DocumentFiles(Path.Combine(dataDir, "docs"), Path.Combine(dataDir, "etag"));
            _dataDir = Path.Combine(dataDir, "data");
            Directory.CreateDirectory(_dataDir);
        }

        public void Start()
        {
            _listener.Prefixes.Add("http://127.0.0.1:" + _port + "/");
            _listener.Prefixes.Add("http://localhost:" + _port + "/");
            _listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        private void Listen()
        {
            while (true)
            {
                HttpListenerContext context = _listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            try
            {
                string raw = context.Request.RawUrl;
                int q = raw.IndexOf('?');
                string path = Uri.UnescapeDataString(q < 0 ? raw : raw.Substring(0, q));
                string method = context.Request.HttpMethod;
                // Every request runs under this one lock, so this stub answers requests one at a
                // time, whereas a RavenDB server handles them concurrently.
                lock (_sync)
                {
                    if (path == "/admin/endpoints" && method == "GET")
                        Endpoints(context.Response);
                    else if ((path == "/raven/docs" || path == "/raven/docs/") && method == "GET")
                        ListDocuments(context.Response, context.Request.QueryString["startsWith"] ?? "");
                    else if (path.StartsWith("/raven/docs/") && path.Length > "/raven/docs/".Length)
                        Document(context, method, path.Substring("/raven/docs/".Length));
                    else if (path.StartsWith("/data/") && path.Length > "/data/".Length)
                        Data(context, method, path.Substring("/data/".Length));
                    else
                        Send(context.Response, 404, null, null);
                }
            }
            catch (Exception ex)
            {
                try { Send(context.Response, 500, "text/plain", Encoding.UTF8.GetBytes(ex.Message)); }
                catch { }
            }
        }

        private void Endpoints(HttpListenerResponse response)
        {
            string root = "http://localhost:" + _port + "/";
            var json = new JObject
            {
                ["raven"] = new JObject { ["State"] = "Running", ["EndPoint"] = root + "raven" },
                ["WebServer"] = new JObject
                {
                    ["State"] = "Running",
                    ["EndPoint"] = root,
                    ["Info"] = new JObject { ["DataEndpoint"] = root + "data" },
                },
            };
            SendJson(response, 200, json);
        }

        private void ListDocuments(HttpListenerResponse response, string prefix)
        {
            SendJson(response, 200, new JArray(_docs.List(prefix)));
        }

        private void Document(HttpListenerContext context, string method, string id)
        {
            HttpListenerResponse response = context.Response;
            if (method == "GET")
            {
                JObject stored = _docs.Get(id);
                if (stored == null)
                {
                    Send(response, 404, null, null);
                    return;
                }
                response.Headers["ETag"] = "\"" + (string)stored["etag"] + "\"";
                response.Headers["Raven-Last-Modified"] = (string)stored["lastModified"];
                SendJson(response, 200, stored["document"]);
            }
            else if (method == "PUT")
            {
                JToken document;
                try
                {
                    document = JToken.Parse(ReadBody(context.Request, Encoding.UTF8));
                }
                catch (JsonException ex)
                {
                    Send(response, 400, "text/plain", Encoding.UTF8.GetBytes(ex.Message));
                    return;
                }
                // This PUT ignores any If-None-Match etag and always overwrites the document,
                // unlike a RavenDB server, which rejects a mismatched expected etag with 409
                // Conflict.
                JObject stored = _docs.Put(id, document);
                response.Headers["ETag"] = "\"" + (string)stored["etag"] + "\"";
                response.Headers["Raven-Last-Modified"] = (string)stored["lastModified"];
                SendJson(response, 201, new JObject { ["Key"] = id, ["ETag"] = stored["etag"] });
            }
            else if (method == "DELETE")
            {
                _docs.Delete(id);
                Send(response, 204, null, null);
            }
            else
                Send(response, 405, null, null);
        }

        private void Data(HttpListenerContext context, string method, string path)
        {
            HttpListenerResponse response = context.Response;
            bool asset = path.StartsWith("Assets/", StringComparison.OrdinalIgnoreCase);
            string file = asset ? AssetFile(path.Substring("Assets/".Length)) : Path.Combine(_dataDir, FileNames.Escape(path));
            if (method == "GET")
            {
                if (file == null || !File.Exists(file))
                {
                    Send(response, 404, null, null);
                    return;
                }
                byte[] bytes = File.ReadAllBytes(file);
                string etag = "\"" + Md5(bytes) + "\"";
                response.Headers["ETag"] = etag;
                if (context.Request.Headers["If-None-Match"] == etag)
                    Send(response, 304, null, null);
                else
                    Send(response, 200, "application/octet-stream", bytes);
            }
            else if (method == "PUT" && !asset)
            {
                byte[] bytes;
                using (var ms = new MemoryStream())
                {
                    context.Request.InputStream.CopyTo(ms);
                    bytes = ms.ToArray();
                }
                FileNames.WriteAtomically(file, bytes);
                response.Headers["ETag"] = "\"" + Md5(bytes) + "\"";
                Send(response, 201, null, null);
            }
            else
                Send(response, 405, null, null);
        }

        /// <summary>The file of an asset path under the Assets folder; null for a path that leaves it.</summary>
        private string AssetFile(string path)
        {
            string[] parts = path.Split('/');
            if (parts.Any(p => p.Length == 0 || p == "." || p == ".." || p.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0))
                return null;
            return Path.Combine(new[] { _assetsDir }.Concat(parts).ToArray());
        }

        private static string Md5(byte[] bytes)
        {
            using (var md5 = MD5.Create())
                return Convert.ToBase64String(md5.ComputeHash(bytes));
        }

        private static string ReadBody(HttpListenerRequest request, Encoding encoding)
        {
            using (var reader = new StreamReader(request.InputStream, encoding))
                return reader.ReadToEnd();
        }

        private static void SendJson(HttpListenerResponse response, int status, JToken json)
        {
            Send(response, status, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(json.ToString(Formatting.None)));
        }

        private static void Send(HttpListenerResponse response, int status, string contentType, byte[] body)
        {
            response.StatusCode = status;
            if (contentType != null)
                response.ContentType = contentType;
            if (body != null)
            {
                response.ContentLength64 = body.Length;
                response.OutputStream.Write(body, 0, body.Length);
            }
            response.Close();
        }
    }
}
