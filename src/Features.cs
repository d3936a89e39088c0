/*
 * Holds the build's fixed identity: connector version, feature list, compiled tax year and the
 * table of screened builds. It turns this into anonymous objects for version and detect reports.
 * DetectObject locates an install for a given year, reads its version and compares it with that
 * year's screened build.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace AtxBridge
{
    public static class Features
    {
        // Bumped per connector-observable build; version.connectorVersion.
        public const string ConnectorVersion = "1.4.2";
        public static readonly string[] All = {
            "spec.cells", "spec.date", "spec.clear", "spec.instances",
            "tables.append", "tables.replace", "tables.sync.driver",
            "tables.sync.linked",
            "readback.instance",
            "import.failClosed", "import.baseline", "baseline.payloadEtag", "import.descriptorPreflight", "route.preview", "route.import",
            "route.state", "route.checkReturn", "route.layout", "route.render.redact", "route.verify", "route.relationships", "relationships.famClient", "verify.blankTailRows", "verify.assetPlaceholderRow", "verify.tickMark", "cli.version", "cli.detect", "cli.initConfig", "cli.year", "import.taxYear" };
        /// <summary>
        /// Feeds AtxYear.Compiled, so it must stay within the constructor's 2010-2099 range or
        /// every use of the compiled year throws.
        /// </summary>
        public const int CompiledTaxYear = 2022;

        // The exact ATX build each year's bridge was screened against, by
        // ATX.exe's file version.
        public static string VerifiedBuild(int taxYear) { string b; return VerifiedBuilds.TryGetValue(taxYear, out b) ? b : null; }

        // The verified build of the compiled year.
        public static string AtxBuild { get { return VerifiedBuild(CompiledTaxYear); } }

        // Machine-readable version identity: the connector version, the tax year
        // this build serves, the exact ATX build it was screened against, the
        // supported operation list and the bridge's own executable path.
        public static object VersionObject()
        {
            return new {
                connectorVersion = ConnectorVersion,
                taxYear = CompiledTaxYear,
                atxBuild = AtxBuild,
                features = All,
                exePath = SafeExePath(),
            };
        }

        public static object DetectObject(string atxDirOverride, AtxYear year)
        {
            string found = null, note = null, installed = null;
            // A failed search is not fatal: its message becomes atxInstallNote and atxFound is
            // false.
            try { found = AtxAssemblies.FindAtxDir(atxDirOverride, year); }
            catch (Exception ex) { note = ex.Message; }
            if (found != null) installed = Program.AtxVersion(found);
            // True only when a file named as the bridge executable plus '.config' exists.
            var pairConfigured = System.IO.File.Exists(SafeExePath() + ".config");
            var build = VerifiedBuild(year.TaxYear);
            // isVerified needs an exact string match. An installed '22.2.9246.37050' for 2022 is
            // verified, while any other build, or a year with no table entry such as 2024, is not.
            return new {
                atxFound = found != null,
                taxYear = year.TaxYear,
                compiledTaxYear = CompiledTaxYear,
                installedAtxDir = found,
                installedAtxInstall = installed,
                verifiedBuild = build,
                isVerified = installed != null && build != null && installed == build,
                atxBridgeConfig = pairConfigured,
                connectorVersion = ConnectorVersion,
                atxInstallNote = note };
        }

        /// <summary>
        /// Any failure, including a null entry assembly, yields null rather than an exception.
        /// </summary>
        private static string SafeExePath() { try { return Assembly.GetEntryAssembly().Location; } catch { return null; } }

        /// <summary>
        /// Keyed by four-digit tax year; VerifiedBuild returns null for any year missing here.
        /// </summary>
        private static readonly Dictionary<int, string> VerifiedBuilds = new Dictionary<int, string> { { 2022, "22.2.9246.37050" }, { 2023, "23.2.9230.35477" } };
    }
}
