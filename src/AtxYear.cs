using System;
using System.Globalization;

namespace AtxBridge
{
    // =======================================================================
    // AtxYear — every per-year surface of the bridge, as one value.
    // -----------------------------------------------------------------------
    // Every per-year name (service name, registry roots, install folder,
    // masters path, export extension) derives from the product YEAR alone.
    // `Compiled` is the year this build serves; everything else is computed
    // from an AtxYear, either the compiled one or one the caller names.
    // =======================================================================
    public sealed class AtxYear
    {
        public int TaxYear { get; private set; }

        public AtxYear(int taxYear)
        {
            // The accepted range, 2010 to 2099, matches the span YearOfAtxVersion can map back
            // from a two-digit major version, so every valid AtxYear round-trips through a file
            // version.
            if (taxYear < 2010 || taxYear > 2099)
                throw new ArgumentOutOfRangeException("taxYear", "tax year must be a four-digit year like 2023");
            TaxYear = taxYear;
        }

        // The tax year this bridge build was cut and screened for. Not overridable.
        public static AtxYear Compiled { get { return new AtxYear(Features.CompiledTaxYear); } }

        /// <summary>
        /// Always two digits: 2022 gives "22", and a year like 2105 cannot occur because the
        /// constructor rejects it.
        /// </summary>
        public string TwoDigit { get { return (TaxYear % 100).ToString("00", CultureInfo.InvariantCulture); } }

        // ---- install folder ------------------------------------------------
        // Both spellings of the folder name: without and with a space.
        public string[] InstallFolderNames { get { return new[] { "ATX" + TaxYear, "ATX " + TaxYear }; } }

        public string DefaultInstallDir
        {
            get { return @"C:\Program Files (x86)\Wolters Kluwer\ATX" + TaxYear; }
        }

        // ---- roaming registry state ----------------------------------------
        // The per-user hive, and the machine hives under the 32- and 64-bit views.
        public string RegistryUserRoot
        {
            get { return @"Software\CCH Small Firm Services\ATX\" + TaxYear; }
        }
        public string[] MachineRegistryHives
        {
            get
            {
                // The WOW6432Node view is listed first, so a caller that takes the first hive that
                // exists reads the 32-bit machine key before the native one.
                return new[] {
                    @"SOFTWARE\WOW6432Node\CCH Small Firm Services\ATX\" + TaxYear,
                    @"SOFTWARE\CCH Small Firm Services\ATX\" + TaxYear,
                };
            }
        }

        // The repository path the year's masters live under.
        public string MastersRepoPath
        {
            get { return "Assets/" + TaxYear + "/Masters"; }
        }

        // The server's service name carries the tax year.
        public string ServiceName
        {
            get { return "Sfs.Server." + TaxYear; }
        }

        // The export extension carries the two-digit year: ".atx22Export".
        public string ExportExtension
        {
            get { return ".atx" + TwoDigit + "Export"; }
        }

        // ---- which year a binary actually is -------------------------------
        // ATX.exe's file version starts with the two-digit tax year
        // ("22.2.9246.37050" is 2022); that is what names the year of a folder.
        public static int? YearOfAtxVersion(string fileVersion)
        {
            if (string.IsNullOrEmpty(fileVersion)) return null;
            // Only the text before the first dot is read: "22.2.9246.37050" yields "22", and a
            // version with no dot is parsed whole.
            var dot = fileVersion.IndexOf('.');
            var head = dot < 0 ? fileVersion : fileVersion.Substring(0, dot);
            int major;
            // NumberStyles.None rejects signs, spaces and thousands separators, so " 22" or "+22"
            // is not treated as a year.
            if (!int.TryParse(head, NumberStyles.None, CultureInfo.InvariantCulture, out major)) return null;
            // Outside 10-99 (2010-2099) this is not an ATX version, so it is not a year.
            if (major < 10 || major > 99) return null;
            return 2000 + major;
        }

        // Null when the folder holds this tree's year; otherwise the complaint.
        public string VersionMismatch(string fileVersion)
        {
            var found = YearOfAtxVersion(fileVersion);
            if (found == null) return "ATX.exe version '" + (fileVersion ?? "") + "' does not name a product year";
            // An unreadable version and a version naming another year are both mismatches; only an
            // exact year match returns null.
            if (found.Value != TaxYear)
                return "that folder holds ATX " + found.Value + " (build " + fileVersion + "), not ATX " + TaxYear;
            return null;
        }

        public override string ToString() { return TaxYear.ToString(CultureInfo.InvariantCulture); }
    }
}
