/*
 * The request carries package and user ids; the result carries the generated workbook bytes and
 * its file name.
 */
using MediatR;

namespace MeldaRo.Application.Features.Templates.Queries.GenerateExcelTemplate;

public record GenerateExcelTemplateQuery(
    Guid TemplateId,
    Guid UserId) : IRequest<GenerateExcelTemplateResult>;

public record GenerateExcelTemplateResult(
    byte[] Content,
    string FileName);
