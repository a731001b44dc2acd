/*
 * Compares two objects by converting each to a JSON object and reporting each top-level property
 * whose JSON value differs, with both values as text.
 */
using Newtonsoft.Json.Linq;

namespace Petal.Framework;

/// <summary>
/// Holds one changed property with its old and new values as text.
/// </summary>
public class DiffEntry
{
    public string Prop { get; set; }
    public object ValPre { get; set; }
    public object ValNew { get; set; }
}

public static class ObjDiffer
{
    /// <summary>
    /// Only properties of pre are compared. A property missing from curr gives ValNew null.
    /// </summary>
    public static List<DiffEntry> Diff(object pre, object curr, params string[] exclude)
    {
        // This throws if the object serializes to something other than a JSON object, such as an
        // array.
        var preJson = JObject.FromObject(pre);
        var currJson = JObject.FromObject(curr);

        var result = new List<DiffEntry>();
        foreach (var prop in preJson)
        {
            // Excluded names are matched by exact, case-sensitive comparison with the JSON
            // property names.
            if (exclude.Contains(prop.Key)) continue;
            
            var preVal = prop.Value;
            var currVal = currJson.GetValue(prop.Key);
            // DeepEquals compares nested objects and arrays by content, so a nested change is
            // reported against the whole top-level property.
            if (!JToken.DeepEquals(preVal, currVal))
            {
                result.Add(new DiffEntry
                {
                    Prop = prop.Key,
                    ValPre = preVal.ToString(),
                    ValNew = currVal?.ToString(),
                });
            }
        }

        return result;
    }
}
