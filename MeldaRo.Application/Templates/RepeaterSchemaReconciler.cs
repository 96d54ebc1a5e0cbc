/*
 * Keeps a stored JSON list of repeater columns in step with a set of discovered column keys.
 * Reconcile parses the stored list into a case-insensitive map and emits the discovered keys in
 * their given order. New keys are numbered after the existing sort orders, and stored keys no
 * longer discovered are appended and flagged as removed. GetActiveColumnKeys reads the same JSON
 * back, dropping removed columns and ordering by SortOrder. Blank or malformed JSON counts as an
 * empty list in both paths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace MeldaRo.Application.Templates;

public static class RepeaterSchemaReconciler
{
    /// <summary>
    /// Null properties are left out when writing, so a column whose Removed is null carries no
    /// removed field in the JSON.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Merge discovered column keys with the existing TableRaw JSON schema.
    /// New keys → active columns.
    /// Missing keys → marked with removed: true, preserved in JSON.
    /// Existing keys → metadata preserved, Removed cleared to null.
    /// Returns updated JSON, or null if there are no columns at all.
    /// </summary>
    public static string? Reconcile(string? existingJson, IReadOnlyList<string> discoveredColumns)
    {
        var existing = ParseExisting(existingJson);
        var result = new List<RepeaterColumn>(existing.Count + discoveredColumns.Count);
        // New columns continue after the highest stored order; stored orders 0 and 3 give new
        // columns 4, 5 and so on.
        var nextSortOrder = existing.Count > 0 ? existing.Values.Max(c => c.SortOrder) + 1 : 0;

        // Case-insensitive, so a key differing only in case from a stored column is neither
        // re-added nor marked removed.
        var discoveredSet = new HashSet<string>(discoveredColumns, StringComparer.OrdinalIgnoreCase);

        foreach (var discoveredKey in discoveredColumns)
        {
            if (existing.TryGetValue(discoveredKey, out var col))
            {
                // A matched column keeps its stored label, type, order and key casing, and
                // clearing Removed revives it if it had been removed.
                result.Add(col with { Removed = null });
            }
            else
            {
                // Duplicate discovered keys are not collapsed. Here "due_date" becomes an optional
                // Text column labelled "Due date".
                result.Add(new RepeaterColumn(discoveredKey, HumanizeKey(discoveredKey), "Text", false, nextSortOrder++));
            }
        }

        foreach (var (key, col) in existing)
        {
            if (!discoveredSet.Contains(key))
                result.Add(col with { Removed = true });
        }

        // This happens only when both the stored list and the discovered keys are empty.
        if (result.Count == 0) return null;
        return JsonSerializer.Serialize(result, JsonOpts);
    }

    internal static string? HumanizeKey(string key)
    {
        if (string.IsNullOrEmpty(key)) return key;
        // Only the first word is capitalised. A key made only of underscores comes back unchanged.
        var words = key.Split('_', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return key;
        words[0] = char.ToUpperInvariant(words[0][0]) + words[0][1..];
        return string.Join(' ', words);
    }

    public static IReadOnlyList<string> GetActiveColumnKeys(string? json)
    {
        // An empty result means blank, unparseable or null JSON.
        if (string.IsNullOrWhiteSpace(json)) return [];
        try
        {
            var columns = JsonSerializer.Deserialize<List<RepeaterColumn>>(json, JsonOpts);
            if (columns is null) return [];
            return columns
                .Where(c => !string.IsNullOrEmpty(c.Key) && c.Removed != true)
                .OrderBy(c => c.SortOrder)
                .Select(c => c.Key!)
                .ToList();
        }
        catch
        {
            return [];
        }
    }

    private static Dictionary<string, RepeaterColumn> ParseExisting(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return new Dictionary<string, RepeaterColumn>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var columns = JsonSerializer.Deserialize<List<RepeaterColumn>>(json, JsonOpts);
            if (columns is null)
                return new Dictionary<string, RepeaterColumn>(StringComparer.OrdinalIgnoreCase);
            var dict = new Dictionary<string, RepeaterColumn>(StringComparer.OrdinalIgnoreCase);
            // Columns without a key are dropped and so vanish from Reconcile output. A later
            // duplicate key, in any case, overwrites an earlier one.
            foreach (var c in columns)
                if (!string.IsNullOrEmpty(c.Key)) dict[c.Key] = c;
            return dict;
        }
        catch
        {
            return new Dictionary<string, RepeaterColumn>(StringComparer.OrdinalIgnoreCase);
        }
    }
}

/// <summary>
/// Removed is true for columns no longer discovered and null otherwise. Reconcile copies
/// SelectOptions unchanged.
/// </summary>
public record RepeaterColumn(
    string? Key,
    string? Label,
    string? Type,
    bool Required,
    int SortOrder,
    string? SelectOptions = null,
    bool? Removed = null);
