using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace AtxBridge
{
    /// <summary>The rules of the relationship reader that need no ATX: version refusal, value
    /// folding and the cross-checks between properties and assets.</summary>
    public static class RelationshipChecks
    {
        /// <summary>Null when the rows may be reported; otherwise missing, state_unreadable or
        /// version_changed. Without an after-state only the caller's expectations are compared.</summary>
        public static string VersionRefusal(ReturnState before, ReturnState after, string expectEtag, string expectPayload)
        {
            foreach (ReturnState st in new[] { before, after })
            {
                if (st == null) continue;
                if (!st.Exists) return "missing";
                if (st.Error != null) return "state_unreadable";
            }
            if (!SameEtag(expectEtag, before.Etag, StringComparison.OrdinalIgnoreCase)
                || !SameEtag(expectPayload, before.PayloadEtag, StringComparison.Ordinal))
                return "version_changed";
            if (after != null && (!string.Equals(ImportChecks.NormalizeEtag(before.Etag), ImportChecks.NormalizeEtag(after.Etag), StringComparison.OrdinalIgnoreCase)
                || before.SavedCount != after.SavedCount || before.LastModified != after.LastModified
                || ImportChecks.NormalizeEtag(before.PayloadEtag) != ImportChecks.NormalizeEtag(after.PayloadEtag)))
                return "version_changed";
            return null;
        }

        // An expectation that is not given always passes.
        private static bool SameEtag(string expected, string live, StringComparison comparison)
        {
            string want = ImportChecks.NormalizeEtag(expected);
            return want == null || string.Equals(want, ImportChecks.NormalizeEtag(live), comparison);
        }

        /// <summary>A date as yyyy-mm-dd: a DateTime, a date string or an OLE Automation serial.</summary>
        public static string FormatDate(object value)
        {
            DateTime d;
            if (value is DateTime dt) d = dt;
            else if (value is string s)
            {
                if (!DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out d)) return null;
            }
            else
            {
                decimal? serial = Number(value);
                if (serial == null || serial <= 0) return null;
                d = DateTime.FromOADate((double)serial.Value);
            }
            return d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        /// <summary>A number, or numeric text; null for empty text, bools and everything else.</summary>
        public static decimal? Number(object value)
        {
            switch (value)
            {
                case decimal m: return m;
                case double d: return (decimal)d;
                case float f: return (decimal)f;
                case int i: return i;
                case long l: return l;
                case string s:
                    decimal parsed;
                    return decimal.TryParse(s.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out parsed) ? parsed : (decimal?)null;
                default: return null;
            }
        }

        /// <summary>Trimmed text; null when empty.</summary>
        public static string Text(object value)
        {
            string s = value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture).Trim();
            return string.IsNullOrEmpty(s) ? null : s;
        }

        /// <summary>Properties sharing a unique id, and (when the assets are known) assets on no
        /// property: on another form's activity (unassigned) or on no activity of the return (orphan).</summary>
        public static List<RelationshipDiagnostic> Diagnose(List<PropertyLink> properties, List<AssetLink> assets, bool assetsKnown, IEnumerable<string> atxActivities)
        {
            var found = new List<RelationshipDiagnostic>();
            foreach (PropertyLink p in properties.Where(p => p.UniqueId != null && properties.Count(o => o.UniqueId == p.UniqueId) > 1))
                found.Add(new RelationshipDiagnostic("duplicate_id", "property at position " + p.Position + " shares its unique id with another property"));
            if (!assetsKnown) return found;
            var propertyActivities = new HashSet<string>(properties.Select(p => p.ActivityId).Where(a => a != null), StringComparer.OrdinalIgnoreCase);
            var formActivities = new HashSet<string>(atxActivities ?? new string[0], StringComparer.OrdinalIgnoreCase);
            foreach (AssetLink a in assets)
            {
                string label = "asset " + a.AssetId.ToString(CultureInfo.InvariantCulture);
                if (a.ActivityId != null && propertyActivities.Contains(a.ActivityId)) continue;
                if (a.ActivityId == null)
                    found.Add(new RelationshipDiagnostic("unassigned", label + " is on no activity"));
                else if (formActivities.Contains(a.ActivityId))
                    found.Add(new RelationshipDiagnostic("unassigned", label + " is on activity " + a.ActivityId + " of another form, not on a rental property"));
                else
                    found.Add(new RelationshipDiagnostic("orphan_asset", label + " is on activity " + a.ActivityId + ", which no property or form of the return has"));
            }
            return found;
        }
    }
}
