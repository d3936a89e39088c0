/*
 * Runs the AtxBridge executable end to end through Cli and checks its exit code, its plain-text
 * output, its stderr text and the JSON it prints. SetupTests runs commands that need no server,
 * pointing them at the ATX folder that Repo finds. ServerTests shares one AtxServer through the
 * "server" collection and writes documents straight into its store with PutDocument before
 * querying them. Exit code 0 means success, 1 comes with the usage text, and 2 means a refused or
 * failed command.
 */
using System;
using System.IO;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AtxBridge.Tests
{
    /// <summary>The commands that need no server: usage, version, detect, init-config, selftest.</summary>
    public class SetupTests
    {
        [Fact]
        public void NoCommandAndHelpPrintTheUsageWithExit1()
        {
            // With no arguments, the usage text goes to stdout with exit code 1, the same code
            // that "help" returns.
            var none = Cli.Run();
            Assert.Equal(1, none.Code);
            Assert.StartsWith("AtxBridge <command>", none.Out);
            var help = Cli.Run("help", "--atx", Repo.AtxDir);
            Assert.Equal(1, help.Code);
            Assert.Contains("import <spec.json>", help.Out);
        }

        [Fact]
        public void VersionNamesTheCompiledYearAndTheVerifiedBuild()
        {
            var r = Cli.Run("version");
            Assert.Equal(0, r.Code);
            // Json parses stdout on each access, and the cast fails the test if the field is
            // missing or is not a number.
            Assert.Equal(2022, (int)r.Json["taxYear"]);
            Assert.Equal("22.2.9246.37050", (string)r.Json["atxBuild"]);
        }

        [Fact]
        public void DetectFindsTheStandInAsVerifiedAndRefusesAnotherYearsFolder()
        {
            var found = Cli.Run("detect", "--atx", Repo.AtxDir);
            Assert.Equal(0, found.Code);
            Assert.True((bool)found.Json["atxFound"]);
            Assert.True((bool)found.Json["isVerified"]);
            Assert.Equal("22.2.9246.37050", (string)found.Json["installedAtxInstall"]);

            // With --year 2023 on the same folder, the test expects atxFound to be false and a
            // note naming the year that the folder actually holds; it does not check the exit
            // code.
            var other = Cli.Run("detect", "--year", "2023", "--atx", Repo.AtxDir);
            Assert.False((bool)other.Json["atxFound"]);
            Assert.Contains("holds ATX 2022", (string)other.Json["atxInstallNote"]);
        }

        [Fact]
        public void InitConfigWritesTheBridgeConfigFromAtxsOwn()
        {
            // TempDir returns a new unique directory, so the written config cannot collide with
            // files from earlier runs.
            string path = Path.Combine(Repo.TempDir(), "AtxBridge.exe.config");
            var r = Cli.Run("init-config", path, "--atx", Repo.AtxDir);
            Assert.Equal(0, r.Code);
            Assert.True((bool)r.Json["ok"]);
            string config = File.ReadAllText(path);
            // The marker is read from the tested assembly's BridgeConfig, so this check follows
            // whatever marker the bridge writes.
            Assert.Contains(BridgeConfig.Marker, config);
            Assert.Contains("<appSettings>", config);
        }

        [Fact]
        public void InitConfigWithoutAtxConfigFailsWithExit2()
        {
            string dir = Repo.TempDir();
            // Only ATX.exe is copied, so ATX.exe.config is missing, and the failure must show up
            // both as exit code 2 and as JSON with ok set to false.
            File.Copy(Path.Combine(Repo.AtxDir, "ATX.exe"), Path.Combine(dir, "ATX.exe"));
            var r = Cli.Run("init-config", Path.Combine(dir, "out.config"), "--atx", dir);
            Assert.Equal(2, r.Code);
            Assert.False((bool)r.Json["ok"]);
            Assert.Contains("ATX.exe.config not found", (string)r.Json["error"]);
        }

        [Fact]
        public void SelftestPasses()
        {
            var r = Cli.Run("selftest", "--atx", Repo.AtxDir);
            Assert.Equal(0, r.Code);
            Assert.Contains("selftest: all passed", r.Out);
        }
    }

    /// <summary>The read commands against the server, and the year rules.</summary>
    [Collection("server")]
    public class ServerTests
    {
        /// <summary>
        /// xUnit injects the single AtxServer instance that every test in the "server" collection
        /// shares.
        /// </summary>
        private readonly AtxServer _server;

        public ServerTests(AtxServer server) { _server = server; }

        [Fact]
        public void InfoReportsTheEndpointsAndTheManifest()
        {
            var r = Cli.On(_server, "info");
            Assert.Equal(0, r.Code);
            Assert.Equal(_server.Url + "raven", (string)r.Json["ravenEndpoint"]);
            Assert.Equal(_server.Url + "data", (string)r.Json["dataEndpoint"]);
            Assert.StartsWith("ok: Sfs.mft v", (string)r.Json["standardsBuild"]);
        }

        [Fact]
        public void MastersListsTheManifestsMasters()
        {
            var r = Cli.On(_server, "masters");
            Assert.Equal(0, r.Code);
            var names = r.Json.ToObject<string[]>();
            Assert.Contains("_1040", names);
            Assert.Contains("W2WKST", names);
            Assert.Contains("MAININFO", names);
        }

        [Fact]
        public void StateOfAMissingAndOfAStoredDescriptor()
        {
            // A fresh Guid cannot match a stored descriptor, and a missing one still exits 0 with
            // exists false rather than with an error.
            var missing = Cli.On(_server, "state", Guid.NewGuid().ToString());
            Assert.Equal(0, missing.Code);
            Assert.False((bool)missing.Json["exists"]);

            string id = Guid.NewGuid().ToString();
            // The descriptor is stored under the "FormsetDescriptors/" prefix, and its Name and
            // SavedCount are expected back under the keys name and savedCount.
            _server.PutDocument("FormsetDescriptors/" + id, "{\"Name\":\"Doe, Jane\",\"SavedCount\":3}");
            var stored = Cli.On(_server, "state", id).Json;
            Assert.True((bool)stored["exists"]);
            Assert.Equal("Doe, Jane", (string)stored["name"]);
            Assert.Equal(3, (int)stored["savedCount"]);
            Assert.False(string.IsNullOrEmpty((string)stored["etag"]));
            Assert.False(string.IsNullOrEmpty((string)stored["lastModified"]));
            Assert.False((bool)stored["locked"]);

            // A document under "Locks/" with the same id is enough to make locked true; its body
            // is only an empty JSON object.
            _server.PutDocument("Locks/" + id, "{}");
            Assert.True((bool)Cli.On(_server, "state", id).Json["locked"]);
            // The store is shared, so returns may list descriptors from other tests, and Contains
            // looks only for this one.
            var listed = (JArray)Cli.On(_server, "returns").Json;
            Assert.Contains(listed, x => (string)x["returnId"] == id && (string)x["name"] == "Doe, Jane" && (bool)x["locked"]);
        }

        [Fact]
        public void AnotherYearIsRefusedAndTheMismatchOverrideRefusesWrites()
        {
            // A refused year is reported on stderr with exit code 2, not as JSON on stdout.
            var refused = Cli.On(_server, "info", "--year", "2023");
            Assert.Equal(2, refused.Code);
            Assert.Contains("compiled against ATX 2022", refused.Err);

            // Even with --allow-year-mismatch, a write command such as import is refused with exit
            // code 2; the test never creates the spec.json it names.
            var write = Cli.On(_server, "import", "spec.json", "--year", "2023", "--allow-year-mismatch");
            Assert.Equal(2, write.Code);
            Assert.Contains("read-only commands only", write.Err);
        }
    }
}
