namespace MeldaRo.Domain.Interfaces.Services;

/// <summary>One detected repeater table (fixed columns = ordered cell markers).</summary>
public record DetectedRepeaterTable(
    int TableIndex,
    int DataRowIndex,
    string RootKey,
    IReadOnlyList<DetectedRepeaterColumn> Columns);

/// <summary>A single column inside a detected repeater table.</summary>
public record DetectedRepeaterColumn(int CellIndex, string Key, string Label);
