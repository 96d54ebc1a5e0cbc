/*
 * Builds an Excel template for one template package. It loads the package with its fields and
 * rejects it unless the requesting user owns it. The live fields go to the Excel service in sort
 * order, and the returned bytes are paired with a file name built from the package name.
 */
using MediatR;
using MeldaRo.Application.Common.Exceptions;
using MeldaRo.Domain.Interfaces;
using MeldaRo.Domain.Interfaces.Services;

namespace MeldaRo.Application.Features.Templates.Queries.GenerateExcelTemplate;

public class GenerateExcelTemplateHandler : IRequestHandler<GenerateExcelTemplateQuery, GenerateExcelTemplateResult>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IExcelService _excelService;

    public GenerateExcelTemplateHandler(
        IUnitOfWork unitOfWork,
        IExcelService excelService)
    {
        _unitOfWork = unitOfWork;
        _excelService = excelService;
    }

    public async Task<GenerateExcelTemplateResult> Handle(
        GenerateExcelTemplateQuery request,
        CancellationToken cancellationToken)
    {
        var template = await _unitOfWork.Templates.GetWithFilesAndFieldsAsync(request.TemplateId, cancellationToken);

        // A missing package and one owned by another user raise the same error.
        if (template == null || template.UserId != request.UserId)
            throw new NotFoundException("TemplatePackage", request.TemplateId);

        var fields = template.TemplateFields
            .Where(f => !f.IsArchived)
            .OrderBy(f => f.SortOrder)
            .ToList();

        var content = _excelService.GenerateTemplate(fields);

        // Drops every character the platform forbids in file names, so a package named "Q1/Report"
        // yields "Q1Report_template.xlsx".
        var safeName = new string(template.Name
            .Where(c => !Path.GetInvalidFileNameChars().Contains(c))
            .ToArray());
        var fileName = $"{safeName}_template.xlsx";

        return new GenerateExcelTemplateResult(content, fileName);
    }
}
