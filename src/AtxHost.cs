/*
 * Finds the ATX.exe install directory for the requested AtxYear, makes the runtime load missing
 * assemblies from that directory, and opens the client objects used to talk to that install's
 * server. FindAtxDir builds an ordered list of candidate folders and returns the first one whose
 * ATX.exe version matches the year; InstallAssemblyResolver then hooks AppDomain.AssemblyResolve
 * to that folder. The AtxHost constructor checks the version and the process bitness and registers
 * the return header metadata keys. Connect must run before any query: it reads the endpoint list
 * and builds, in dependency order, the document store, the data accessor, the manifest server, the
 * master repository and the formset factory. The query methods read descriptor state over Raven
 * HTTP and fall back to a document session, while CreateFormset routes a formset's environment
 * requests to the manifest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reactive.Subjects;
using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Raven.Abstractions.Data;
using Raven.Client;
using Raven.Client.Document;
using Sfs.Core.Data;
using Sfs.Core.Data.Accessor;
using Sfs.Core.Metadata;
using Sfs.Core.Security;
using Sfs.Max.Infrastructure.Extensions;
using Sfs.Runtime.Calculation.Values;
using Sfs.Runtime.Raven;
using Sfs.Runtime.Structure.Forms;
using Sfs.Runtime.Structure.Forms.Client;
using Sfs.Runtime.Structure.Forms.Common;
using Sfs.Runtime.Structure.Forms.Data;
using Sfs.Runtime.Structure.Forms.Data.Standard;
using Sfs.Runtime.Structure.Forms.Masters;
using Sfs.Runtime.Structure.Forms.StoredFormset.Web;
using Sfs.Runtime.Structure.Manifests;
using Sfs.ServerHost.Client.Data;
using Sfs.StorageServices.Raven;
using Sfs.Taxes.Structure.Forms.Returns;

namespace AtxBridge
{
    /// <summary>
    /// Locates the ATX client install and adds an AssemblyResolve handler so that ATX
    /// assemblies are loaded straight out of that directory.
    /// </summary>
    public static class AtxAssemblies
    {
        /// <summary>
        /// Installs the resolver and returns the directory ATX was found in.
        /// </summary>
        public static string InstallAssemblyResolver(string atxDirOverride, AtxYear year)
        {
            // FindAtxDir throws when no matching install is found, so the handler below is only
            // registered for a directory already checked against the year.
            string dir = FindAtxDir(atxDirOverride, year);

            // The runtime calls this handler only after normal probing fails. Each call to
            // InstallAssemblyResolver adds another handler.
            AppDomain.CurrentDomain.AssemblyResolve += (sender, e) =>
            {
                string asmName = new AssemblyName(e.Name).Name;

                // .dll is tried before .exe, so when both exist the .dll file is loaded.
                foreach (string ext in new[] { ".dll", ".exe" })
                {
                    string candidate = Path.Combine(dir, asmName + ext);
                    if (File.Exists(candidate))
                        return Assembly.LoadFrom(candidate);
                }

                // Returning null leaves the request unresolved, and the runtime reports its usual
                // load failure.
                return null;
            };

            return dir;
        }

        /// <summary>
        /// Returns the first candidate that contains ATX.exe with a matching version. The
        /// candidates are checked in the order they are added to the list below.
        /// </summary>
        public static string FindAtxDir(string overrideDir, AtxYear year)
        {
            // Priority order: the explicit override, then the ATX_DIR environment variable, then
            // the year's install folders under each Program Files root, then folders named by
            // registry values.
            var candidates = new List<string>();

            if (!string.IsNullOrEmpty(overrideDir))
                candidates.Add(overrideDir);

            string env = Environment.GetEnvironmentVariable("ATX_DIR");
            if (!string.IsNullOrEmpty(env))
                candidates.Add(env);

            // Roots that resolve to an empty string are skipped in the loop.
            string pf86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);

            foreach (string root in new[] { pf86, pf })
            {
                if (string.IsNullOrEmpty(root))
                    continue;

                // Every folder name from year.InstallFolderNames is tried under a fixed vendor
                // subfolder of each root.
                foreach (string folder in year.InstallFolderNames)
                    candidates.Add(Path.Combine(root, "Wolters Kluwer", folder));

                // Older CCH install layout.
                candidates.Add(Path.Combine(root, "CCH Small Firm Services", year.InstallFolderNames[0]));
            }

            // Installer registry entries (HKLM) whose values point at an ATX install folder.
            try
            {
                // Each subkey comes from the year. A missing subkey gives null and is skipped, and
                // a value that is not a string becomes null through the as cast.
                foreach (string subKey in year.MachineRegistryHives)
                {
                    using (RegistryKey k = Registry.LocalMachine.OpenSubKey(subKey))
                    {
                        if (k == null)
                            continue;

                        foreach (string name in k.GetValueNames())
                        {
                            string v = k.GetValue(name) as string;
                            // A registry value is kept only if it names an existing folder that
                            // holds ATX.exe. These entries come last, so a Program Files match
                            // still wins when both match.
                            if (!string.IsNullOrEmpty(v) && Directory.Exists(v) &&
                                File.Exists(Path.Combine(v, "ATX.exe")))
                            {
                                candidates.Add(v);
                            }
                        }
                    }
                }
            }
            catch
            {
                // Registry not accessible – fall back to the known locations.
            }

            // An install of the right year wins over one earlier found on the search path.
            // A mismatching install is only an error when it was requested explicitly:
            string mismatch = null;
            // A folder may appear more than once in the list; the first valid match returns, so
            // duplicates only repeat a check.
            foreach (string dir in candidates)
            {
                if (Directory.Exists(dir) && File.Exists(Path.Combine(dir, "ATX.exe")))
                {
                    // A null result from VersionMismatch means the version matches. Any other
                    // value is the text that describes the mismatch.
                    string wrongVersion = year.VersionMismatch(Program.AtxVersion(dir));
                    if (wrongVersion == null)
                        return dir;

                    // Only a mismatching --atx override stops the search at once. For example, if
                    // ATX_DIR points at another year and a Program Files folder matches, the
                    // Program Files folder is returned.
                    if (!string.IsNullOrEmpty(overrideDir) && dir == overrideDir)
                        throw new InvalidOperationException(
                            "--atx \"" + dir + "\": " + wrongVersion + ".");

                    // Only the first mismatch is kept, to explain the final error when no
                    // candidate matches.
                    if (mismatch == null)
                        mismatch = dir + ": " + wrongVersion;
                }
            }

            // This is reached when no candidate both exists and matches. The message names the
            // default install directory as the --atx hint.
            throw new InvalidOperationException(
                "ATX " + year + " install folder not found" +
                (mismatch != null ? " (" + mismatch + ")" : "") +
                ". Pass --atx \"" + year.DefaultInstallDir + "\" or set ATX_DIR.");
        }
    }

    /// <summary>
    /// Client-side view of an ATX installation: the locations of the server services of one
    /// year's ATX and the applicable clients to these services.
    /// </summary>
    public sealed class AtxHost : IDisposable
    {
        #region Fields

        /// <summary>
        /// Name of the manifest the ManifestServer loads; it also appears in ManifestError text.
        /// </summary>
        public const string ManifestFileName = "Sfs.mft";

        #endregion

        #region Properties

        /// <summary>
        /// The ATX version the bridge works with – its tax year, install folder,
        /// service and registry locations.
        /// </summary>
        public AtxYear Year { get; private set; }
        /// <summary>
        /// Taken from Year on each read. Connect uses it for the cache subfolder and the manifest
        /// server key.
        /// </summary>
        public int TaxYear { get { return Year.TaxYear; } }
        /// <summary>
        /// Set by the constructor before any ATX type is used; the AtxVersion checks and the
        /// ATX.exe header read both use this folder.
        /// </summary>
        public string AtxDir { get; private set; }
        public string NetworkPath { get; private set; }
        public string RavenEndpoint { get; private set; }
        public string WebServerEndpoint { get; private set; }
        /// <summary>
        /// Read by Connect from WebServer/Info/DataEndpoint. It is the base URL for the data
        /// accessor and for GetPayloadEtag.
        /// </summary>
        public string DataEndpoint { get; private set; }
        /// <summary>
        /// Set to true by the constructor and set again by Connect through DetectEncryption, before
        /// the formset serializer is built.
        /// </summary>
        public bool EncryptionEnabled { get; private set; }
        public string CacheRoot { get; private set; }
        public IDocumentStore DocumentStore { get; private set; }
        public IDatabase Database { get; private set; }
        public WebDataAccessor DataAccessor { get; private set; }
        public IFormMasterRepository MasterRepository { get; private set; }
        public ManifestServer ManifestServer { get; private set; }
        /// <summary>
        /// Null means the manifest loaded. Any non-null text stops Attach from subscribing formsets
        /// to manifest answers.
        /// </summary>
        public string ManifestError { get; private set; }
        public AppFormsetFactory FormsetFactory { get; private set; }
        public WebBasedFormsetRepository FormsetRepository { get; private set; }
        public FormsetDataFactory FormsetDataFactory { get; private set; }
        public ICipherKeyProvider KeyProvider { get; private set; }

        #endregion

        #region Constructor

        /// <summary>
        /// Only local checks and registrations run here; no network call is made until Connect.
        /// </summary>
        public AtxHost(string atxDir, AtxYear year)
        {
            // The year is checked first because every later step reads it.
            if (year == null)
                throw new ArgumentNullException("year");

            // The install in the given folder must match the requested year.
            string wrongVersion = year.VersionMismatch(Program.AtxVersion(atxDir));
            // The version is checked again even when the folder came from FindAtxDir, so a folder
            // passed in directly must also match the year.
            if (wrongVersion != null)
                throw new InvalidOperationException(
                    "AtxBridge for ATX " + year + " cannot use \"" + atxDir + "\": " + wrongVersion + ".");

            Year = year;
            AtxDir = atxDir;

            // The bitness check reads ATX.exe's header and runs before any ATX type is used. Only
            // an ATX built for x86 needs a 32-bit process.
            if (IntPtr.Size != 4 && AssemblyName.GetAssemblyName(Path.Combine(atxDir, "ATX.exe")).ProcessorArchitecture == ProcessorArchitecture.X86)
                throw new InvalidOperationException(
                    "AtxBridge must run as a 32-bit process (ATX assemblies are x86 only).");
            // These three are created here because Connect passes the factory and key provider
            // into FormsetDataSerializer and reads EncryptionEnabled.
            FormsetDataFactory = new FormsetDataFactory();
            EncryptionEnabled = true;
            KeyProvider = new ApplicationKeyProvider();

            // Install keeps any service locator that is already set and only adds this empty one
            // when none is present.
            NoServicesLocator.Install();
            // Registering here means the keys exist before Connect or any query can read a stored
            // return.
            LoadMetadataKeyProviders();
        }

        /// <summary>
        /// Registers the return header metadata keys declared outside of Sfs.Core, so that
        /// metadata of stored returns can be read with the proper key types.
        /// </summary>
        private static void LoadMetadataKeyProviders()
        {
            // Registration goes through a separate NoInlining method so that the Sfs.Taxes type
            // loads only when that method runs.
            RegisterReturnHeaderKeys();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void RegisterReturnHeaderKeys()
        {
            // ReturnHeaderMetadata lives in Sfs.Taxes – this is a separate NoInlining method
            // so that the type is only loaded when the method runs.
            RuntimeHelpers.RunClassConstructor(typeof(ReturnHeaderMetadata).TypeHandle);
            // The class constructor run on the previous line sets up the static key fields before
            // they are collected and registered.
            MetadataKeyRegistry.RegisterKeys(MetadataKeyRegistry.GetMetadataKeysFromType(typeof(ReturnHeaderMetadata)));
        }

        /// <summary>
        /// Checks that the ReturnHeaderMetadata keys are registered with their declared types
        /// and not held by dynamically created keys; returns null when all is well.
        /// </summary>
        public string MetadataKeyProblem()
        {
            // Any exception, including a failure to load the Sfs.Taxes types when the NoInlining
            // method is compiled, becomes a message instead of escaping.
            try
            {
                return ReturnHeaderKeyProblem();
            }
            catch (Exception ex)
            {
                return "metadata registry unreadable: " + ex.GetType().Name + ": " + ex.Message;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string ReturnHeaderKeyProblem()
        {
            // Over65 is checked first and more strictly: it must be registered, not dynamic, and
            // typed as bool.
            MetadataKey over65 = ReturnHeaderMetadata.Over65;
            // A missing or dynamic Over65 shows that the keys were not registered before a
            // return was read.
            MetadataKey registered = MetadataKeyRegistry.Parse(over65.Name);
            if (registered == null)
                return over65.Name + " is not registered";
            // A key parsed from stored data before registration shows up as DynamiclyCreated, or
            // with a type other than bool.
            if (registered.DynamiclyCreated || registered.IntrinsicType != typeof(bool))
                return over65.Name + " is registered as a dynamic " +
                    (registered.IntrinsicType == null ? "untyped" : registered.IntrinsicType.Name) +
                    " key, not ATX's Boolean key (a return was read before Sfs.Taxes loaded)";

            // The remaining declared keys are checked only for presence and dynamic creation;
            // their types are not compared.
            var problems = new List<string>();
            foreach (MetadataKey key in MetadataKeyRegistry.GetMetadataKeysFromType(typeof(ReturnHeaderMetadata)))
            {
                MetadataKey reg = MetadataKeyRegistry.Parse(key.Name);
                if (reg == null || reg.DynamiclyCreated)
                    problems.Add(key.Name);
            }
            // At most five names are listed. With 7 problems the message reads "7
            // ReturnHeaderMetadata key(s) are missing or held by dynamic keys: k1, k2, k3, k4, k5,
            // ...".
            if (problems.Count > 0)
                return problems.Count + " ReturnHeaderMetadata key(s) are missing or held by dynamic keys: " +
                    string.Join(", ", problems.Take(5)) + (problems.Count > 5 ? ", ..." : "");

            // Null means both checks passed.
            return null;
        }

        #endregion

        #region Connection

        /// <summary>
        /// The order of steps matters: the endpoints feed the store and the accessor, the accessor
        /// feeds the manifest server, the manifest server feeds the master repository, and the
        /// master repository feeds the formset factory. An exception from any step ends Connect at
        /// that point.
        /// </summary>
        public void Connect(string networkPathOverride = null)
        {
            // Precedence is the explicit argument, then the NetworkPath value under the year's
            // HKCU key, then the default localhost endpoint list.
            NetworkPath = networkPathOverride ?? ReadNetworkPathFromRegistry() ??
                "http://localhost:60698/admin/endpoints";

            // Throws when the download fails or an endpoint is missing, so nothing after this line
            // runs without the Raven and data URLs.
            DiscoverEndpoints();

            DocumentStore = CreateDocumentStore(RavenEndpoint);
            Database = new RavenDatabase(DocumentStore);

            // There is one cache folder per tax year under the temp folder, for example
            // <temp>\Sfs.Cache\2022. It is created if missing.
            CacheRoot = Path.Combine(Path.GetTempPath(), "Sfs.Cache", TaxYear.ToString());
            Directory.CreateDirectory(CacheRoot);

            DataAccessor = new WebDataAccessor { BaseUri = DataEndpoint };

            // Must be set before the FormsetDataSerializer on the next line is constructed,
            // because the flag is passed into its constructor.
            EncryptionEnabled = DetectEncryption();
            DataAccessor.RegisterSerializer(new FormsetDataSerializer(KeyProvider, FormsetDataFactory, EncryptionEnabled));
            DataAccessor.RegisterSerializer(new BinaryDataSerializer());
            DataAccessor.RegisterSerializer(new UnversionedBinaryDataSerializer());
            DataAccessor.DefaultSerializer = new GenericBinaryDataSerializer();
            DataAccessor.Cache = new FileBasedDataAccessorCache(CacheRoot);

            // Keyed by the tax year string and reads Sfs.mft through the data accessor, so it
            // depends on the serializers and cache set up above.
            ManifestServer = new ManifestServer(
                TaxYear.ToString(),
                ManifestFileName,
                DataAccessor,
                new LocalManifestChangeMonitor(),
                null);

            // The repository path comes from the year. The repository relies on the manifest
            // server for master metadata.
            MasterRepository = AppFormMasterRepository.CreateWebBasedRepo(
                Year.MastersRepoPath,
                DataAccessor,
                new NoopFormMasterChangeMonitor(),
                ManifestServer);

            // Without the manifest the repository yields no master names; make that
            // failure mode visible.
            try
            {
                // A null repository or a thrown exception is recorded in ManifestError, and
                // Connect continues either way. On success ManifestError stays null.
                if (ManifestServer.FormMasterMetadataRepository() == null)
                    ManifestError = "manifest '" + ManifestFileName + "' not found or not valid on the ATX server";
            }
            catch (Exception mex)
            {
                ManifestError = "manifest load failed: " + mex.Message;
            }

            FormsetFactory = new AppFormsetFactory(MasterRepository, false);

            FormsetRepository = new WebBasedFormsetRepository(Database, DataAccessor);
        }

        /// <summary>
        /// Any registry failure, a missing key, or a non-string value yields null, so Connect falls
        /// back to the next source.
        /// </summary>
        private string ReadNetworkPathFromRegistry()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(Year.RegistryUserRoot))
                {
                    return key == null ? null : key.GetValue("NetworkPath") as string;
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Queries the server's endpoint list for the RavenDB and the web server
        /// endpoints.
        /// </summary>
        private void DiscoverEndpoints()
        {
            // This is a synchronous download. Network or HTTP errors propagate out of Connect.
            string json;
            using (var client = new WebClient())
            {
                json = client.DownloadString(NetworkPath);
            }

            // Expected shape:
            // {"raven":{"State":..,"EndPoint":..},"WebServer":{"State":..,"EndPoint":..,"Info":{"DataEndpoint":..}}}.
            // Property names are matched case-sensitively.
            JObject doc = JObject.Parse(json);
            JToken raven = doc["raven"];
            JToken web = doc["WebServer"];

            if (raven == null || web == null)
                throw new InvalidOperationException(
                    "ATX server did not report 'raven' and 'WebServer' endpoints: " + json);

            // The two State values are used only to explain an empty-endpoint error.
            string ravenState = (string)raven["State"];
            string webState = (string)web["State"];

            RavenEndpoint = (string)raven["EndPoint"];
            // WebServerEndpoint is stored but not validated; only the Raven and data endpoints are
            // required below.
            WebServerEndpoint = (string)web["EndPoint"];

            // The web server data endpoint is reported under WebServer/Info/DataEndpoint.
            JToken info = web["Info"];
            DataEndpoint = info == null ? null : (string)info["DataEndpoint"];

            // Whitespace-only endpoints count as missing. For example, raven State "Stopped" with
            // an empty EndPoint produces this error and names the year's service.
            if (string.IsNullOrWhiteSpace(RavenEndpoint) || string.IsNullOrWhiteSpace(DataEndpoint))
                throw new InvalidOperationException(
                    "ATX server endpoints are empty (raven=" + ravenState + ", web=" + webState + "). " +
                    "Is the '" + Year.ServiceName + "' service running?");
        }

        private static IDocumentStore CreateDocumentStore(string url)
        {
            var store = new DocumentStore { Url = url };

            // QueryYourWrites makes queries wait until indexes include the writes made through
            // this store.
            store.Conventions.DefaultQueryingConsistency = Raven.Client.Document.ConsistencyOptions.QueryYourWrites;
            store.Conventions.JsonContractResolver = new DictionaryContractResolver();
            store.Conventions.IdentityTypeConvertors.Add(new FormsetIdConverter());
            // Returning false for every request turns off the client's HTTP caching, so each read
            // goes to the server.
            store.Conventions.ShouldCacheRequest = x => false;

            // Initialize must run before any session is opened. Dispose releases the store.
            store.Initialize();

            return store;
        }

        #endregion

        #region Queries (read-only)

        /// <summary>
        /// Formset data is always treated as encrypted.
        /// </summary>
        private bool DetectEncryption()
        {
            // Constant result; Connect passes it to FormsetDataSerializer.
            return true;
        }

        /// <summary>
        /// ToList runs the query before the session is disposed by the using block.
        /// </summary>
        public List<FormsetDescriptor> ListReturns()
        {
            using (IDatabaseSession readSession = Database.OpenSession())
            {
                return readSession.Query<FormsetDescriptor>().ToList();
            }
        }

        public FormsetDescriptor GetDescriptor(Guid id)
        {
            using (IDatabaseSession readSession = Database.OpenSession())
            {
                return readSession.Load<FormsetDescriptor>(id);
            }
        }

        /// <summary>
        /// Checks whether a '<code>Locks/&lt;formsetId&gt;</code>' document exists
        /// (i.e. ATX currently holds a lock on the formset).
        /// </summary>
        public bool IsReturnLocked(Guid id)
        {
            // Uses a raw DocumentStore session rather than the Database wrapper. Any document
            // stored under "Locks/<guid>" counts as a lock, whatever its content.
            using (var session = DocumentStore.OpenSession())
            {
                return session.Load<object>("Locks/" + id) != null;
            }
        }

        /// <summary>
        /// The data document ETag without the descriptor – skips the Raven
        /// descriptor GET of GetReturnState when only the data version is needed.
        /// </summary>
        public string GetPayloadEtag(Guid id, out string error)
        {
            // Reset first, so callers see null error on success.
            error = null;
            try
            {
                DataAccessAttribute a = DataAccessAttribute.ResolveAttribute(
                    typeof(FormsetData), (new FormsetId(id)).ToString());
                string url = DataEndpoint.TrimEnd('/') + "/" + a.CollectionName + "/" + a.PrimaryKey;
                var req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "GET";
                // 30 second timeout. A timeout surfaces as a WebException and is reported through
                // error.
                req.Timeout = 30000;
                using (var resp = (HttpWebResponse)req.GetResponse())
                {
                    // Only the ETag header is read. Surrounding quotes are stripped, so "\"abc\""
                    // becomes abc.
                    string etag = Unquote(resp.Headers["ETag"]);
                    if (string.IsNullOrEmpty(etag))
                        error = "the data endpoint sent no ETag for the return's data";
                    // A missing or empty ETag returns null with error set, so callers can tell it
                    // apart from a successful read.
                    return string.IsNullOrEmpty(etag) ? null : etag;
                }
            }
            catch (WebException wex)
            {
                // Error status codes arrive as a WebException carrying a response. The numeric
                // code, such as 404, goes into the message, and the response is closed.
                var resp = wex.Response as HttpWebResponse;
                error = resp != null
                    ? "data endpoint answered " + (int)resp.StatusCode + " for the return's data"
                    : "data endpoint: " + wex.Message;
                if (resp != null) resp.Close();
                return null;
            }
            catch (Exception ex)
            {
                error = "data endpoint: " + ex.GetType().Name + ": " + ex.Message;
                return null;
            }
        }

        public ReturnState GetReturnState(Guid id)
        {
            // Descriptor state comes first. The data ETag is requested only when the descriptor
            // exists, so a missing return makes no data endpoint call.
            ReturnState state = GetDescriptorState(id);
            if (state.Exists)
            {
                string payloadError;
                state.PayloadEtag = GetPayloadEtag(id, out payloadError);
                state.PayloadError = payloadError;
            }
            return state;
        }

        /// <summary>
        /// Tries a raw Raven HTTP GET first and falls back to a document session. A failed lock
        /// check is recorded in Error but does not stop either attempt.
        /// </summary>
        private ReturnState GetDescriptorState(Guid id)
        {
            var st = new ReturnState { Id = id.ToString() };

            try
            {
                st.Locked = IsReturnLocked(id);
            }
            catch (Exception ex)
            {
                st.Error = "lock check: " + ex.Message;
            }

            string url = RavenEndpoint.TrimEnd('/') + "/docs/FormsetDescriptors/" + id.ToString();

            // 1) Raven HTTP API.
            try
            {
                using (var client = new WebClient())
                {
                    client.Headers[HttpRequestHeader.Accept] = "application/json";
                    string json = client.DownloadString(url);

                    // A successful download alone marks the descriptor as existing.
                    st.Exists = true;
                    st.Source = "raven-http";
                    // The headers are preferred: the ETag is unquoted, and Raven-Last-Modified
                    // wins over the standard Last-Modified.
                    st.Etag = Unquote(client.ResponseHeaders["ETag"]);
                    st.LastModified = client.ResponseHeaders["Raven-Last-Modified"]
                        ?? client.ResponseHeaders["Last-Modified"];

                    JObject doc = JObject.Parse(json);
                    // FindString and FindInt search the whole JSON tree, so a name found only in
                    // nested metadata still fills these fields.
                    st.Name = FindString(doc, "Name");
                    st.SavedCount = FindInt(doc, "SavedCount");

                    // Body fallbacks are used when the headers are absent; @etag and Last-Modified
                    // are searched anywhere in the document, such as inside @metadata.
                    if (st.Etag == null)
                        st.Etag = FindString(doc, "@etag");
                    if (st.LastModified == null)
                        st.LastModified = FindString(doc, "Last-Modified");

                    // On success the session fallback is skipped entirely.
                    return st;
                }
            }
            catch (WebException wex)
            {
                var resp = wex.Response as HttpWebResponse;
                // 404 is taken as a definite "does not exist" and returns without trying the
                // session.
                if (resp != null && resp.StatusCode == HttpStatusCode.NotFound)
                {
                    st.Exists = false;
                    st.Source = "raven-http";
                    return st;
                }
                // Any other HTTP failure is recorded and control falls through to the session
                // attempt.
                st.Error = Append(st.Error, "raven http: " + wex.Message);
            }
            catch (Exception ex)
            {
                st.Error = Append(st.Error, "raven http: " + ex.Message);
            }

            // 2) Raven document session (ETag and Last-Modified from the metadata).
            try
            {
                // The session path does not fill SavedCount.
                using (IDocumentSession session = DocumentStore.OpenSession())
                {
                    var descriptor = session.Load<FormsetDescriptor>("FormsetDescriptors/" + id.ToString());
                    st.Source = "raven-session";
                    if (descriptor == null)
                    {
                        st.Exists = false;
                        return st;
                    }

                    st.Exists = true;
                    st.Name = descriptor.Name;
                    // The session's ETag replaces any header value only when one is returned.
                    Etag etag = session.Advanced.GetEtagFor(descriptor);
                    if (etag != null)
                        st.Etag = etag.ToString();

                    var meta = session.Advanced.GetMetadataFor(descriptor);
                    if (meta != null && meta["Last-Modified"] != null)
                        st.LastModified = meta["Last-Modified"].ToString();
                }
            }
            catch (Exception ex)
            {
                // If both attempts fail, Exists keeps its default of false and Error holds every
                // message, joined with "; ".
                st.Error = Append(st.Error, "raven session: " + ex.Message);
            }

            return st;
        }

        /// <summary>
        /// Append(null, "x") gives "x"; Append("lock check: a", "raven http: b") gives "lock check:
        /// a; raven http: b".
        /// </summary>
        private static string Append(string a, string b)
        {
            return string.IsNullOrEmpty(a) ? b : a + "; " + b;
        }

        /// <summary>
        /// Trims whitespace and strips one enclosing pair of double quotes. A lone "\"" stays as it
        /// is because its length is below 2, and W/"x" keeps its quotes because it does not start
        /// with a quote.
        /// </summary>
        private static string Unquote(string s)
        {
            if (string.IsNullOrEmpty(s))
                return null;
            s = s.Trim();
            if (s.Length >= 2 && s[0] == '\"' && s[s.Length - 1] == '\"')
                s = s.Substring(1, s.Length - 2);
            return s;
        }

        /// <summary>
        /// Depth-first search that returns the first match. An object's own property wins before
        /// its children are searched, then children are searched in property order and arrays
        /// element by element. For {"a":{"Name":"x"},"Name":"y"} it returns "y".
        /// </summary>
        private static JToken FindToken(JToken node, string name)
        {
            var obj = node as JObject;
            if (obj != null)
            {
                JToken direct;
                if (obj.TryGetValue(name, out direct))
                    return direct;
                foreach (var kv in obj)
                {
                    JToken found = FindToken(kv.Value, name);
                    if (found != null)
                        return found;
                }
                return null;
            }

            var arr = node as JArray;
            if (arr != null)
            {
                foreach (JToken item in arr)
                {
                    JToken found = FindToken(item, name);
                    if (found != null)
                        return found;
                }
            }

            return null;
        }

        private static string FindString(JToken doc, string name)
        {
            JToken t = FindToken(doc, name);
            // A JSON null gives null. Other tokens go through ToString, so the number 5 becomes
            // "5".
            return (t == null || t.Type == JTokenType.Null) ? null : t.ToString();
        }

        private static int? FindInt(JToken doc, string name)
        {
            JToken t = FindToken(doc, name);
            if (t == null || t.Type == JTokenType.Null)
                return null;
            int v;
            // Values that do not parse as an int give null, for example 5.5 or "abc"; 3 or "3"
            // give 3.
            return int.TryParse(t.ToString(), out v) ? v : (int?)null;
        }

        public IEnumerable<string> ListMasterNames()
        {
            // Several master ids may share a name, so names are de-duplicated and then sorted with
            // the default string comparer.
            return MasterRepository.MasterIds.Select(m => m.Name).Distinct().OrderBy(n => n);
        }

        #endregion

        #region Loading (formset restore)

        /// <summary>
        /// Creates a new (empty) formset.
        /// </summary>
        public IFormset CreateFormset(FormsetFactoryCreateFlags flags)
        {
            // Both overloads go through Attach, so every formset created here gets the same
            // manifest wiring.
            return Attach(FormsetFactory.Create(flags));
        }

        /// <summary>
        /// Creates a formset instance for the given id from already loaded formset data.
        /// </summary>
        public IFormset CreateFormset(FormsetId id, IFormsetData data, FormsetFactoryCreateFlags flags)
        {
            return Attach(FormsetFactory.Create(id, data, flags));
        }

        /// <summary>
        /// Subscribes only when the manifest loaded without error. Otherwise this host does not
        /// answer the formset's environment requests.
        /// </summary>
        private IFormset Attach(IFormset fs)
        {
            // When a manifest is available, answer the formset's environment variable
            // requests with the manifest data.
            if (fs != null && fs.EnvironmentVariableRequest != null && ManifestServer != null && ManifestError == null)
                fs.EnvironmentVariableRequest.Subscribe(OnDataRequest);

            return fs;
        }

        /// <summary>
        /// Failures are caught and stored so the exception does not propagate back into the
        /// formset's request observable.
        /// </summary>
        private void OnDataRequest(ApplicationDataRequest request)
        {
            try
            {
                ApplicationDataRequestExtensions.ArrLoadManifest(request, ManifestServer);
            }
            catch (Exception ex)
            {
                LastDataRequestError = ex.Message;
            }
        }

        /// <summary>
        /// Holds the message of a failed manifest answer; it stays null until one fails.
        /// </summary>
        public string LastDataRequestError { get; private set; }

        #endregion

        #region Classes

        /// <summary>
        /// IDisposable
        /// </summary>
        public void Dispose()
        {
            // The null checks let Dispose run even when Connect never ran or failed part way. The
            // document store is disposed last.
            if (ManifestServer != null)
                ManifestServer.Dispose();
            if (FormsetRepository != null)
                FormsetRepository.Dispose();
            if (DocumentStore != null)
                DocumentStore.Dispose();
        }

        /// <summary>
        /// A formset master change monitor which never reports any change by itself.
        /// </summary>
        private sealed class NoopFormMasterChangeMonitor : IFormMasterChangeMonitor
        {
            /// <summary>
            /// These subjects emit only when the Notify methods are called; nothing in this class
            /// calls them.
            /// </summary>
            private readonly Subject<FormMasterId> _updated = new Subject<FormMasterId>();
            private readonly Subject<FormMasterId> _deleted = new Subject<FormMasterId>();

            public IObservable<FormMasterId> FormMasterUpdated { get { return _updated; } }
            public IObservable<FormMasterId> FormMasterDeleted { get { return _deleted; } }

            public void NotifyFormMasterUpdated(FormMasterId formMasterId) { _updated.OnNext(formMasterId); }
            public void NotifyFormMasterDeleted(FormMasterId formMasterId) { _deleted.OnNext(formMasterId); }
        }

        #endregion
    }

    /// <summary>
    /// Minimal service locator that provides no services.
    /// </summary>
    internal sealed class NoServicesLocator : CommonServiceLocator.ServiceLocatorImplBase
    {
        /// <summary>
        /// One shared instance is handed out by the provider that Install sets.
        /// </summary>
        private static readonly NoServicesLocator Instance = new NoServicesLocator();

        public static void Install()
        {
            // An already configured provider is kept, so this only fills the gap when none exists.
            if (!CommonServiceLocator.ServiceLocator.IsLocationProviderSet)
                CommonServiceLocator.ServiceLocator.SetLocatorProvider(() => Instance);
        }

        protected override object DoGetInstance(Type serviceType, string key)
        {
            // Every single-instance lookup fails with NotSupportedException naming the requested
            // type.
            throw new NotSupportedException("AtxBridge provides no " + (serviceType == null ? "service" : serviceType.FullName));
        }

        protected override IEnumerable<object> DoGetAllInstances(Type serviceType)
        {
            // Multi-instance lookups succeed but return an empty sequence.
            return new object[0];
        }
    }
}
