namespace MeldaRo.Domain.Interfaces.Services;

/// <summary>
/// One per-row "record" parsed from an uploaded data workbook (Excel or CSV):
/// one DocumentName plus a flat dictionary of scalar values plus repeaters.
/// </summary>
public sealed class ParsedBulkRecord
{
    /// <summary>
    /// Defaults to empty rather than null, so a record read from a row with no name still carries a
    /// string.
    /// </summary>
    public string DocumentName { get; init; } = string.Empty;

    /// <summary>The record's own row number in the sheet (the header is row 1).</summary>
    public int RowNumber { get; init; }

    /// <summary>
    /// Flat key -> cell-text for every scalar column. Keys match the template's
    /// FieldKey for scalar fields (e.g. "ten_hop_dong").
    /// </summary>
    public Dictionary<string, string> Scalars { get; init; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Repeater key (root, e.g. "hang") -> list of row dictionaries
    /// (member key -> cell-text).
    /// </summary>
    public Dictionary<string, List<Dictionary<string, string>>> Repeaters { get; init; }
        = new(StringComparer.OrdinalIgnoreCase);
}
