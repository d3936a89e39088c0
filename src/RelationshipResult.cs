/*
 * Holds the JSON shapes returned for a return's property and asset links, with field names fixed
 * by Newtonsoft.Json JsonProperty attributes. The result's constructor starts every list empty so
 * that a refused result still serializes empty arrays. FamKeys is left null, though, until a
 * completed read sets it.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace AtxBridge
{
    // The linked property and asset view of a saved return.
    public class RelationshipResult
    {
        /// <summary>
        /// Defaults are what a refused result carries, since the reader then sets only the id,
        /// year, state and refusal.
        /// </summary>
        public RelationshipResult()
        {
            Source = "saved_return_projection";
            Properties = new List<PropertyLink>();
            Assets = new List<AssetLink>();
            // Dotted paths naming the two result fields that the list marks as calculated.
            Calculated = new[] { "properties.depreciation", "assets.currentDepreciation" };
            Diagnostics = new List<RelationshipDiagnostic>();
        }

        [JsonProperty("returnId")] public string ReturnId { get; set; }
        [JsonProperty("taxYear")] public int TaxYear { get; set; }
        /// <summary>
        /// Non-null means the read was refused and the lists below are empty.
        /// </summary>
        [JsonProperty("refusal")] public string Refusal { get; set; }
        /// <summary>
        /// The state after the read when the second check ran, else the state found first.
        /// </summary>
        [JsonProperty("state")] public ReturnState State { get; set; }
        [JsonProperty("source")] public string Source { get; set; }

        // 1040_E1 "arrDBProp" rows.
        [JsonProperty("properties")] public List<PropertyLink> Properties { get; set; }

        // 4562DB asset rows.
        [JsonProperty("assets")] public List<AssetLink> Assets { get; set; }

        // False when 4562DB could not be read: the asset side is UNKNOWN, not empty.
        [JsonProperty("assetsKnown")] public bool AssetsKnown { get; set; }

        // Whether this return has Fixed Asset Manager data: true / false / null (unknown),
        // and which FAM keys it has.
        [JsonProperty("famClient")] public bool? FamClient { get; set; }
        /// <summary>
        /// Null on a refused result; empty when the return has no FAM keys.
        /// </summary>
        [JsonProperty("famKeys")] public List<string> FamKeys { get; set; }

        [JsonProperty("calculated")] public string[] Calculated { get; set; }

        [JsonProperty("diagnostics")] public List<RelationshipDiagnostic> Diagnostics { get; set; }
    }

    // One 1040_E1 arrDBProp row.
    public class PropertyLink
    {
        /// <summary>
        /// The row's 1-based place in arrDBProp, set even when the row has no row id.
        /// </summary>
        [JsonProperty("position")] public int Position { get; set; }
        [JsonProperty("rowId")] public string RowId { get; set; }
        [JsonProperty("uniqueId")] public decimal? UniqueId { get; set; }
        [JsonProperty("activityId")] public string ActivityId { get; set; }
        [JsonProperty("address")] public string Address { get; set; }
        [JsonProperty("depreciation")] public decimal? Depreciation { get; set; }
    }

    // One 4562DB asset row, assembled from AssetInfoNoTreat, AssetInfoWithTreat and
    // WithTreatCalcsOutputFed by assetId.
    public class AssetLink
    {
        /// <summary>
        /// Never null, because rows without a readable AssetID are not reported.
        /// </summary>
        [JsonProperty("assetId")] public decimal AssetId { get; set; }
        [JsonProperty("childAssetId")] public string ChildAssetId { get; set; }
        [JsonProperty("rowId")] public string RowId { get; set; }
        [JsonProperty("activityId")] public string ActivityId { get; set; }
        [JsonProperty("itemNumber")] public string ItemNumber { get; set; }
        [JsonProperty("description")] public string Description { get; set; }
        [JsonProperty("placedInService")] public string PlacedInService { get; set; }
        [JsonProperty("cost")] public decimal? Cost { get; set; }
        [JsonProperty("method")] public string Method { get; set; }
        [JsonProperty("recoveryPeriod")] public decimal? RecoveryPeriod { get; set; }
        [JsonProperty("currentDepreciation")] public decimal? CurrentDepreciation { get; set; }
    }

    /// <summary>
    /// Codes used by the reader include read_error, truncated, duplicate_id, no_projection and
    /// fam_unknown; Detail is free text.
    /// </summary>
    public class RelationshipDiagnostic
    {
        public RelationshipDiagnostic(string code, string detail)
        {
            Code = code;
            Detail = detail;
        }

        [JsonProperty("code")] public string Code { get; set; }
        [JsonProperty("detail")] public string Detail { get; set; }
    }
}
