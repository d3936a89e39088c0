// Stand-in of ATX's document database: one file per document under a folder, with a persisted etag counter.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Atx
{
    /// <summary>Each document is stored as {"key","etag","lastModified","document"}; ids compare case-insensitively.</summary>
    internal sealed class DocumentFiles
    {
        private readonly string _dir;
        private readonly string _counterFile;

        public DocumentFiles(string dir, string counterFile)
        {
            _dir = dir;
            _counterFile = counterFile;
            Directory.CreateDirectory(_dir);
        }

        public JObject Get(string id)
        {
            string file = FileOf(id);
            return File.Exists(file) ? Read(file) : null;
        }

        public JObject Put(string id, JToken document)
        {
            var stored = new JObject
            {
                ["key"] = id,
                ["etag"] = NextEtag(),
                ["lastModified"] = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'", CultureInfo.InvariantCulture),
                ["document"] = document,
            };
            FileNames.WriteAtomically(FileOf(id), Encoding.UTF8.GetBytes(stored.ToString(Formatting.None)));
            return stored;
        }

        public void Delete(string id)
        {
            File.Delete(FileOf(id));
        }

        public IEnumerable<JObject> List(string prefix)
        {
            return Directory.GetFiles(_dir, "*.json").Select(Read)
                .Where(d => ((string)d["key"]).StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                .OrderBy(d => (string)d["key"], StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>A Raven-style etag whose last part counts every write.</summary>
        private string NextEtag()
        {
            long counter = File.Exists(_counterFile) ? long.Parse(File.ReadAllText(_counterFile).Trim(), CultureInfo.InvariantCulture) : 0;
            counter++;
            FileNames.WriteAtomically(_counterFile, Encoding.ASCII.GetBytes(counter.ToString(CultureInfo.InvariantCulture)));
            return "01000000-0000-0001-0000-" + counter.ToString("X12", CultureInfo.InvariantCulture);
        }

        private string FileOf(string id)
        {
            return Path.Combine(_dir, FileNames.Escape(id.ToLowerInvariant()) + ".json");
        }

        private static JObject Read(string file)
        {
            using (var reader = new JsonTextReader(new StreamReader(file, Encoding.UTF8)) { DateParseHandling = DateParseHandling.None })
                return JObject.Load(reader);
        }
    }

    internal static class FileNames
    {
        /// <summary>A file name for any key: letters, digits, '-' and '_' stay, every other byte becomes %XX.</summary>
        public static string Escape(string key)
        {
            var sb = new StringBuilder();
            foreach (byte b in Encoding.UTF8.GetBytes(key))
            {
                char c = (char)b;
                if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '-' || c == '_')
                    sb.Append(c);
                else
                    sb.Append('%').Append(b.ToString("X2"));
            }
            return sb.ToString();
        }

        public static void WriteAtomically(string file, byte[] bytes)
        {
            string tmp = file + ".tmp";
            File.WriteAllBytes(tmp, bytes);
            if (File.Exists(file))
                File.Delete(file);
            File.Move(tmp, file);
        }
    }
}
