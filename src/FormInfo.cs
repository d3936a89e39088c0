using System.Collections.Generic;
using Newtonsoft.Json;

namespace AtxBridge
{
    /// <summary>One cell of a form master, as `cells` lists it.</summary>
    public class CellInfo
    {
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("hasFormula")] public bool HasFormula { get; set; }
        [JsonProperty("formula")] public string Formula { get; set; }
        [JsonProperty("sheet")] public string Sheet { get; set; }
        [JsonProperty("value")] public string Value { get; set; }
    }

    /// <summary>One cell of a sheet range (`range`) or one entered cell of a return (`entered`).</summary>
    public class RangeCellInfo
    {
        [JsonProperty("form", NullValueHandling = NullValueHandling.Ignore)] public string Form { get; set; }
        [JsonProperty("sheet")] public string Sheet { get; set; }
        [JsonProperty("address")] public string Address { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("hasFormula")] public bool HasFormula { get; set; }
        [JsonProperty("formula")] public string Formula { get; set; }
        [JsonProperty("value")] public string Value { get; set; }
        [JsonProperty("entered")] public string Entered { get; set; }
    }

    /// <summary>One data grid of a form master (`tables`): its title grid row and the array behind it.</summary>
    public class TableInfo
    {
        [JsonProperty("title")] public string Title { get; set; }
        [JsonProperty("sheet")] public string Sheet { get; set; }
        [JsonProperty("array")] public string Array { get; set; }
        [JsonProperty("addArray")] public string AddArray { get; set; }
        [JsonProperty("deleteArray")] public string DeleteArray { get; set; }
        [JsonProperty("columns")] public List<string> Columns { get; set; }
        [JsonProperty("numRows")] public int NumRows { get; set; }
    }
}
