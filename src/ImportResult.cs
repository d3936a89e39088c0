/*
 * Data classes describing the outcome of an import, serialized to JSON with Newtonsoft attributes
 * that set each key name. ImportResult is the top-level report: a state string, flags, lists of
 * forms, messages, cell writes and readback values, and per-table row counts. It can also nest a
 * follow-on ImportResult and a CheckReturnResult, which holds CheckReturnItem findings. TableCount
 * entries live only in memory, because the property holding them is excluded from the JSON.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Raven.Abstractions.Data;
using Raven.Client;
using Raven.Client.Linq;
using Sfs.Core;
using Sfs.StorageServices;
using Sfs.Taxes;

namespace AtxBridge
{
    public class ImportResult
    {
        /// <summary>
        /// The allowed string values for ResultState; the constructor starts every result at
        /// NotWritten.
        /// </summary>
        public const string NotWritten = "not_written";
        public const string Preview = "preview";
        public const string SavedReadbackOk = "saved_readback_ok";
        public const string SavedReadbackFailed = "saved_readback_failed";
        public const string SavedVerificationFailed = "saved_verification_failed";
        public const string Unknown = "unknown";

        /// <summary>
        /// Sets every collection to an empty instance, so a new result serializes them as empty
        /// arrays rather than null and callers can add to them without null checks.
        /// </summary>
        public ImportResult()
        {
            Forms = new List<string>();
            Warnings = new List<string>();
            Problems = new List<string>();
            Cells = new List<CellWriteResult>();
            Readback = new List<ReadbackValue>();
            TableRows = new Dictionary<string, int>();
            ExpectedRows = new List<TableCount>();
            ResultState = NotWritten;
        }

        [JsonProperty("ok")]
        public bool Ok { get; set; }

        [JsonProperty("mode")]
        public string Mode { get; set; }

        /// <summary>
        /// A plain string rather than an enum, so it accepts any value; the constants above are the
        /// values defined for it.
        /// </summary>
        [JsonProperty("resultState")]
        public string ResultState { get; set; }

        [JsonProperty("refusal")]
        public string Refusal { get; set; }

        [JsonProperty("saved")]
        public bool Saved { get; set; }

        [JsonProperty("returnId")]
        public string ReturnId { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("created")]
        public bool Created { get; set; }

        [JsonProperty("baselineBefore")]
        public ReturnState BaselineBefore { get; set; }

        [JsonProperty("baselineAfter")]
        public ReturnState BaselineAfter { get; set; }

        [JsonProperty("forms")]
        public List<string> Forms { get; set; }

        [JsonProperty("warnings")]
        public List<string> Warnings { get; set; }

        [JsonProperty("problems")]
        public List<string> Problems { get; set; }

        [JsonProperty("cells")]
        public List<CellWriteResult> Cells { get; set; }

        [JsonProperty("readback")]
        public List<ReadbackValue> Readback { get; set; }

        /// <summary>
        /// Serializes as a JSON object keyed by the dictionary keys; assigning an existing key
        /// replaces its count instead of adding a second entry.
        /// </summary>
        [JsonProperty("tableRows")]
        public Dictionary<string, int> TableRows { get; set; }

        /// <summary>
        /// JsonIgnore keeps the expected table counts out of the JSON, so they are only available
        /// to code holding the object.
        /// </summary>
        [JsonIgnore]
        public List<TableCount> ExpectedRows { get; set; }

        /// <summary>
        /// Result of a follow-on import. Null when none was queued.
        /// </summary>
        [JsonProperty("then", NullValueHandling = NullValueHandling.Ignore)]
        public ImportResult Then { get; set; }

        /// <summary>
        /// The return check run for this import. Null when not requested.
        /// </summary>
        [JsonProperty("checkReturn", NullValueHandling = NullValueHandling.Ignore)]
        public CheckReturnResult CheckReturn { get; set; }

        [JsonProperty("complete")]
        public bool Complete { get; set; }

        [JsonProperty("error")]
        public string Error { get; set; }

        [JsonProperty("outputFile")]
        public string OutputFile { get; set; }
    }

    /// <summary>
    /// What the product's own CheckReturn validation found for a return the
    /// bridge wrote.
    /// </summary>
    public sealed class CheckReturnResult
    {
        /// <summary>
        /// Creates the three lists empty for the same reason as in ImportResult: they serialize as
        /// [] and can be appended to right away.
        /// </summary>
        public CheckReturnResult()
        {
            Items = new List<CheckReturnItem>();
            Warnings = new List<string>();
            Retried = new List<string>();
        }

        [JsonProperty("attempts")]
        public int Attempts { get; set; }

        /// <summary>Labels re-run after a first pass. Empty when the first
        /// pass was clean.</summary>
        [JsonProperty("retried")]
        public List<string> Retried { get; set; }

        /// <summary>True when the last pass returned cleanly.</summary>
        [JsonProperty("ok")]
        public bool Ok { get; set; }

        /// <summary>
        /// NullValueHandling.Ignore drops the key when the value is null, while the int counts
        /// below are always written and read 0 when never set.
        /// </summary>
        [JsonProperty("returnId", NullValueHandling = NullValueHandling.Ignore)]
        public string ReturnId { get; set; }

        [JsonProperty("errors")]
        public int Errors { get; set; }

        /// <summary>
        /// Needs its own JSON key because "warnings" already names the list of warning messages
        /// below, and Newtonsoft does not allow two members with the same key.
        /// </summary>
        [JsonProperty("warningCount")]
        public int WarningCount { get; set; }

        [JsonProperty("information")]
        public int Information { get; set; }

        /// <summary>Workbook modifications counted by the check.</summary>
        [JsonProperty("modifications")]
        public int Modifications { get; set; }

        /// <summary>Every finding of the check.</summary>
        [JsonProperty("items")]
        public List<CheckReturnItem> Items { get; set; }

        [JsonProperty("warnings")]
        public List<string> Warnings { get; set; }

        /// <summary>Failure message when ok is false.</summary>
        [JsonProperty("error", NullValueHandling = NullValueHandling.Ignore)]
        public string Error { get; set; }
    }

    /// <summary>
    /// One finding from the check. The location and provider keys are left out when null, but
    /// level, message and filing are always written, as null if unset.
    /// </summary>
    public sealed class CheckReturnItem
    {
        [JsonProperty("level")]
        public string Level { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }

        [JsonProperty("form", NullValueHandling = NullValueHandling.Ignore)]
        public string Form { get; set; }

        [JsonProperty("sheet", NullValueHandling = NullValueHandling.Ignore)]
        public string Sheet { get; set; }

        [JsonProperty("cell", NullValueHandling = NullValueHandling.Ignore)]
        public string Cell { get; set; }

        [JsonProperty("filing")]
        public string Filing { get; set; }

        [JsonProperty("provider", NullValueHandling = NullValueHandling.Ignore)]
        public string Provider { get; set; }
    }

    /// <summary>
    /// No JsonProperty attributes, so any serializer would use the property names as they stand.
    /// ImportResult keeps these only in its ignored ExpectedRows list.
    /// </summary>
    public sealed class TableCount
    {
        public string FormKey { get; set; }
        public string Table { get; set; }
        public int Rows { get; set; }
        public bool Replace { get; set; }

        public List<List<string>> RowColumns { get; set; }
    }
}
