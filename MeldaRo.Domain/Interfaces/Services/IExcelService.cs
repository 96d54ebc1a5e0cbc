using MeldaRo.Domain.Entities;

namespace MeldaRo.Domain.Interfaces.Services;

/// <summary>
/// Spreadsheet import and export for template fields.
/// </summary>
public interface IExcelService
{
    /// <summary>Generates a .xlsx template file for the given fields.</summary>
    byte[] GenerateTemplate(IList<TemplateField> fields);

    /// <summary>
    /// Reads a .xlsx file into one dictionary per data row.
    /// </summary>
    List<Dictionary<string, string>> ParseRows(Stream stream, IList<TemplateField> fields);

    /// <summary>
    /// Parses a bulk-upload workbook into bulk records.
    /// </summary>
    List<ParsedBulkRecord> ParseWorkbook(Stream stream, IList<TemplateField> fields);
}
