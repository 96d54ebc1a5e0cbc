using System.Globalization;
using ClosedXML.Excel;
using MeldaRo.Application.Templates;
using MeldaRo.Domain.Entities;
using MeldaRo.Domain.Enums;
using MeldaRo.Domain.Interfaces.Services;

namespace MeldaRo.Infrastructure.Services;

/// <summary>
/// The bulk-create workbook: a first sheet with DocumentName and one column per non-repeater field
/// key (a document a row), and one sheet per repeater, named by its key (cut to Excel's 31
/// characters), whose items carry the first sheet's row number in a Row column.
/// </summary>
public class ExcelService : IExcelService
{
    private const string NameColumn = "DocumentName";
    private const string RowColumn = "Row";

    public byte[] GenerateTemplate(IList<TemplateField> fields)
    {
        using var workbook = new XLWorkbook();
        var main = workbook.Worksheets.Add("Documents");
        main.Cell(1, 1).Value = NameColumn;
        var column = 2;
        foreach (var field in fields.Where(f => !IsRepeater(f)))
        {
            var cell = main.Cell(1, column++);
            cell.Value = field.FieldKey;
            cell.CreateComment().AddText(field.Override?.CustomLabel ?? field.DefaultLabel);
        }

        foreach (var field in fields.Where(IsRepeater))
        {
            var sheet = workbook.Worksheets.Add(SheetName(field));
            sheet.Cell(1, 1).Value = RowColumn;
            column = 2;
            foreach (var key in RepeaterSchemaReconciler.GetActiveColumnKeys(field.RepeaterColumnsJson))
                sheet.Cell(1, column++).Value = key;
        }

        using var ms = new MemoryStream();
        workbook.SaveAs(ms);
        return ms.ToArray();
    }

    public List<Dictionary<string, string>> ParseRows(Stream stream, IList<TemplateField> fields)
    {
        using var workbook = new XLWorkbook(stream);
        return ReadRows(workbook.Worksheet(1), NameColumn).Select(r => r.Values).ToList();
    }

    public List<ParsedBulkRecord> ParseWorkbook(Stream stream, IList<TemplateField> fields)
    {
        using var workbook = new XLWorkbook(stream);
        var rows = ReadRows(workbook.Worksheet(1), NameColumn);

        // Items of each repeater sheet, grouped by the first sheet's row number they belong to.
        var items = new Dictionary<string, ILookup<int, Dictionary<string, string>>>(StringComparer.OrdinalIgnoreCase);
        foreach (var field in fields.Where(IsRepeater))
        {
            if (!workbook.Worksheets.TryGetWorksheet(SheetName(field), out var sheet)) continue;
            items[field.FieldKey] = ReadRows(sheet, RowColumn).ToLookup(
                r => int.TryParse(r.Values[RowColumn], NumberStyles.None, CultureInfo.InvariantCulture, out var n)
                    ? n : throw new InvalidDataException($"Sheet '{sheet.Name}' row {r.Number}: Row is not a row number."),
                r => r.Values.Where(v => v.Key != RowColumn).ToDictionary(v => v.Key, v => v.Value));
        }

        return rows.Select(r =>
        {
            var record = new ParsedBulkRecord { DocumentName = r.Values[NameColumn], RowNumber = r.Number };
            foreach (var (key, value) in r.Values.Where(v => v.Key != NameColumn))
                record.Scalars[key] = value;
            foreach (var (key, byRow) in items)
                if (byRow.Contains(r.Number))
                    record.Repeaters[key] = byRow[r.Number].ToList();
            return record;
        }).ToList();
    }

    /// <summary>
    /// The non-empty data rows of a sheet whose first header is <paramref name="firstHeader"/>, as
    /// header → cell text; throws when the sheet does not start with that header.
    /// </summary>
    private static List<(int Number, Dictionary<string, string> Values)> ReadRows(IXLWorksheet sheet, string firstHeader)
    {
        if (sheet.Cell(1, 1).GetString() != firstHeader)
            throw new InvalidDataException($"Sheet '{sheet.Name}' does not start with a {firstHeader} column.");
        var headers = sheet.Row(1).CellsUsed().Select(c => (c.Address.ColumnNumber, Key: c.GetString().Trim())).ToList();
        var last = sheet.LastRowUsed()?.RowNumber() ?? 1;
        var rows = new List<(int, Dictionary<string, string>)>();
        for (var number = 2; number <= last; number++)
        {
            var values = headers.ToDictionary(h => h.Key, h => Text(sheet.Cell(number, h.ColumnNumber)), StringComparer.OrdinalIgnoreCase);
            if (values.Values.Any(v => v.Length > 0))
                rows.Add((number, values));
        }
        return rows;
    }

    /// <summary>Cell text; a date as yyyy-MM-dd, a number in invariant form.</summary>
    private static string Text(IXLCell cell) => cell.Value.IsDateTime
        ? cell.Value.GetDateTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
        : cell.Value.ToString(CultureInfo.InvariantCulture).Trim();

    private static string SheetName(TemplateField field) => field.FieldKey.Length > 31 ? field.FieldKey[..31] : field.FieldKey;

    private static bool IsRepeater(TemplateField field) => field.IsRepeatable || field.FieldType == FieldType.Repeater;
}
