/*
 * Turns a parsed workbook into one document per row for a template, using only the template's
 * non-archived fields. Each row gets its own scalar and repeater values stored as JSON, and then a
 * Docx export of all files is sent through the mediator. A failed workbook parse stops the whole
 * run. After that, each row runs in its own try/catch, so a failing row is recorded in the result
 * and later rows still run.
 */
using System.Text.Json;
using MediatR;
using Microsoft.Extensions.Logging;
using MeldaRo.Application.Common.Exceptions;
using MeldaRo.Application.DTOs.Templates;
using MeldaRo.Application.Features.Documents.Commands.ExportDocument;
using MeldaRo.Application.Templates;
using MeldaRo.Domain.Entities;
using MeldaRo.Domain.Exceptions;
using MeldaRo.Domain.Interfaces;
using MeldaRo.Domain.Interfaces.Services;

namespace MeldaRo.Application.Features.Templates.Commands.BulkCreateDocuments;

public class BulkCreateDocumentsHandler : IRequestHandler<BulkCreateDocumentsCommand, BulkCreateDocumentsResult>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IExcelService _excelService;
    private readonly IMediator _mediator;
    private readonly ILogger<BulkCreateDocumentsHandler> _logger;

    public BulkCreateDocumentsHandler(
        IUnitOfWork unitOfWork,
        IExcelService excelService,
        IMediator mediator,
        ILogger<BulkCreateDocumentsHandler> logger)
    {
        _unitOfWork = unitOfWork;
        _excelService = excelService;
        _mediator = mediator;
        _logger = logger;
    }

    public async Task<BulkCreateDocumentsResult> Handle(BulkCreateDocumentsCommand request, CancellationToken cancellationToken)
    {
        var template = await _unitOfWork.Templates.GetWithFilesAndFieldsAsync(request.TemplateId, cancellationToken);
        // An owner mismatch throws the same NotFoundException as a missing template, so another
        // user's template looks exactly like a missing one.
        if (template == null || template.UserId != request.UserId)
            throw new NotFoundException("TemplatePackage", request.TemplateId);

        var fields = template.TemplateFields.Where(f => !f.IsArchived).OrderBy(f => f.SortOrder).ToList();
        // Keys match case-insensitively, so "Name" and "name" resolve to the same field. Two live
        // fields whose keys differ only in case make ToDictionary throw here, before parsing.
        var fieldsByKey = fields.ToDictionary(f => f.FieldKey, StringComparer.OrdinalIgnoreCase);

        List<ParsedBulkRecord> records;
        try
        {
            // Any exception from parsing is logged with its detail, then replaced by a
            // DomainException with a generic message for the caller.
            records = _excelService.ParseWorkbook(request.ExcelStream, fields);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to parse Excel for template {TemplateId}", request.TemplateId);
            throw new DomainException("Cannot read Excel file. Make sure the file is a valid .xlsx file.");
        }

        // Every loop pass adds exactly one entry to Results and increments either SuccessCount or
        // FailureCount, so their sum ends equal to TotalRows.
        var result = new BulkCreateDocumentsResult { TotalRows = records.Count };

        for (var i = 0; i < records.Count; i++)
        {
            var record = records[i];
            var rowNumber = record.RowNumber;

            try
            {
                // The fallback name uses the 1-based loop position, not RowNumber. For example,
                // the third record with a blank name under template "Invoice" becomes "Invoice
                // #3".
                var docName = string.IsNullOrWhiteSpace(record.DocumentName)
                    ? $"{template.Name} #{i + 1}"
                    : record.DocumentName;

                var document = new DocumentPackage
                {
                    UserId = request.UserId,
                    TemplatePackageId = request.TemplateId,
                    Name = docName
                };

                // The document is saved on its own first, so it exists before the field values and
                // the export below reference document.Id.
                await _unitOfWork.Documents.AddAsync(document, cancellationToken);
                await _unitOfWork.SaveChangesAsync(cancellationToken);

                foreach (var (key, value) in record.Scalars)
                {
                    // Keys that match no live field and empty values are skipped, so blank cells
                    // create no stored value.
                    if (!fieldsByKey.TryGetValue(key, out var field)) continue;
                    if (string.IsNullOrEmpty(value)) continue;
                    // The scalar is stored as a JSON string, so abc becomes "abc" with quotes.
                    var json = JsonSerializer.Serialize(value);
                    await _unitOfWork.Documents.AddFieldValueAsync(new DocumentFieldValue
                    {
                        DocumentPackageId = document.Id,
                        TemplateFieldId = field.Id,
                        ValueJson = json
                    }, cancellationToken);
                }

                foreach (var (key, repeaterRows) in record.Repeaters)
                {
                    // A repeater is skipped if it has no rows, if its key matches no field, or if
                    // the field's column schema has no active keys. Otherwise its rows are
                    // serialized as parsed.
                    if (repeaterRows.Count == 0) continue;
                    if (!fieldsByKey.TryGetValue(key, out var field)) continue;
                    var activeKeys = RepeaterSchemaReconciler.GetActiveColumnKeys(field.RepeaterColumnsJson);
                    if (activeKeys.Count == 0) continue;
                    var json = JsonSerializer.Serialize(repeaterRows);
                    await _unitOfWork.Documents.AddFieldValueAsync(new DocumentFieldValue
                    {
                        DocumentPackageId = document.Id,
                        TemplateFieldId = field.Id,
                        ValueJson = json
                    }, cancellationToken);
                }

                // This second save writes the field values before the export command runs for this
                // document.
                await _unitOfWork.SaveChangesAsync(cancellationToken);

                // Trigger export (Docx, all files)
                await _mediator.Send(new ExportDocumentCommand(
                    document.Id,
                    request.UserId,
                    ExportScope.All,
                    null,
                    false,
                    ExportFormat.Docx), cancellationToken);

                result.SuccessCount++;
                result.Results.Add(new BulkRowResult
                {
                    RowNumber = rowNumber,
                    Success = true,
                    DocumentId = document.Id.ToString(),
                    DocumentName = docName
                });
            }
            catch (Exception ex)
            {
                // The row counts as failed even if the export threw after the document and its
                // values were saved. Error keeps only the exception message.
                _logger.LogWarning(ex, "Bulk create row {Row} failed for template {TemplateId}", rowNumber, request.TemplateId);
                result.FailureCount++;
                result.Results.Add(new BulkRowResult
                {
                    RowNumber = rowNumber,
                    Success = false,
                    Error = ex.Message
                });
            }
        }

        return result;
    }
}
