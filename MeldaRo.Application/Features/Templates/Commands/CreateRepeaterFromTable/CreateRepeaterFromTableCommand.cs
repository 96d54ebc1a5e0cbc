using MediatR;
using MeldaRo.Application.DTOs.Templates;

namespace MeldaRo.Application.Features.Templates.Commands.CreateRepeaterFromTable;

/// <summary>
/// Turns a table's data row into {RootKey.column} markers and adds the Repeater field.
/// </summary>
public record CreateRepeaterFromTableCommand(
    Guid TemplateId,
    Guid FileId,
    Guid UserId,
    int TableIndex,
    int DataRowIndex,
    string RootKey,
    string? GroupName,
    List<ColumnSpec> Columns) : IRequest<TemplateFieldDto>;

/// <summary>
/// One repeater column and the data-row cell that receives its marker.
/// </summary>
public record ColumnSpec(string Key, string Label, string Type, bool Required, int SortOrder, int CellIndex);
