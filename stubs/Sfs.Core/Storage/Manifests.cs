// Stand-in of ATX's forms manifest (Sfs.mft): its masters, version and environment variables.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Sfs.Core.Values;
using Sfs.Runtime.Structure.Manifests;
using Sfs.ServerHost.Client.Data;

namespace Sfs.Runtime.Structure.Manifests
{
    /// <summary>A formset's question for an environment value (ENV("name") in a formula).</summary>
    public sealed class ApplicationDataRequest
    {
        public string Name { get; set; }
        public Variant Result { get; set; }
    }

    /// <summary>The stand-in's manifest does not change while it is loaded; the monitor is a marker.</summary>
    public sealed class LocalManifestChangeMonitor { }

    /// <summary>One master the manifest lists.</summary>
    public sealed class ManifestMaster
    {
        public string Name { get; set; }
        public int? Version { get; set; }
        public bool IsDefault { get; set; }
    }

    /// <summary>The manifest at "Assets/{taxYear}/{fileName}" on the data endpoint, read once when created:
    /// {"version":"22.2.100","masters":[{"name":..,"version":1,"default":true}],"variables":{"TaxYear":"2022"}}.</summary>
    public sealed class ManifestServer : IDisposable
    {
        private static readonly ManifestMaster[] NoMasters = new ManifestMaster[0];
        private static readonly Dictionary<string, string> NoVariables = new Dictionary<string, string>();

        private readonly string _version;
        private readonly bool _loaded;

        public ManifestServer(string taxYear, string fileName, WebDataAccessor accessor, LocalManifestChangeMonitor monitor, object options)
        {
            Masters = NoMasters;
            Variables = NoVariables;
            byte[] bytes;
            JObject manifest;
            try
            {
                bytes = accessor.Get("Assets/" + taxYear + "/" + fileName);
                if (bytes == null)
                    return;
                manifest = JObject.Parse(Encoding.UTF8.GetString(bytes));
            }
            catch (Exception ex) when (ex is JsonException || ex is System.Net.WebException || ex is IOException)
            {
                return;
            }
            _loaded = true;
            _version = (string)manifest["version"];
            Masters = ((manifest["masters"] as JArray) ?? new JArray()).Select(m => new ManifestMaster
            {
                Name = (string)m["name"],
                Version = (int?)m["version"],
                IsDefault = (bool?)m["default"] ?? false,
            }).ToList();
            var variables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var property in ((manifest["variables"] as JObject) ?? new JObject()).Properties())
                variables[property.Name] = property.Value.Type == JTokenType.String ? (string)property.Value : property.Value.ToString(Formatting.None);
            Variables = variables;
        }

        /// <summary>The loaded manifest's master list; null when the manifest could not be loaded.</summary>
        public object FormMasterMetadataRepository()
        {
            return _loaded ? Masters : null;
        }

        /// <summary>The manifest's own version, e.g. "22.2.100"; null when it was not loaded.</summary>
        public string FormMasterMetadataLocalVersion()
        {
            return _version;
        }

        /// <summary>The manifest's masters; empty when the manifest could not be loaded.</summary>
        public IReadOnlyList<ManifestMaster> Masters { get; }

        /// <summary>The manifest's environment variables (ENV("name") in formulas), names compared ignoring case.</summary>
        public IReadOnlyDictionary<string, string> Variables { get; }

        public void Dispose() { }
    }
}

namespace Sfs.Max.Infrastructure.Extensions
{
    public static class ApplicationDataRequestExtensions
    {
        /// <summary>Answers the request from the manifest's variables: a number when the text parses as one,
        /// else the text. An unknown name leaves the request unanswered.</summary>
        public static void ArrLoadManifest(ApplicationDataRequest request, ManifestServer manifest)
        {
            string text;
            if (request.Name == null || !manifest.Variables.TryGetValue(request.Name, out text))
                return;
            double number;
            request.Result = double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number)
                ? Variant.Create(number)
                : Variant.Create(text);
        }
    }
}
