using System.Text.Json;
using MediatR;
using MeldaRo.Application.Templates;
using MeldaRo.Domain.Exceptions;

namespace MeldaRo.Application.Features.Templates.Commands.ImportPackage;

/// <summary>
/// Handles the import preview: reads the package and lists name clashes, writing nothing.
/// </summary>
public class PreviewImportPackageHandler : IRequestHandler<PreviewImportPackageCommand, ImportPreviewResult>
{
    private readonly ITemplatePackager _packager;

    public PreviewImportPackageHandler(ITemplatePackager packager)
    {
        _packager = packager;
    }

    /// <summary>As ImportPackageHandler: an unreadable package is a DomainException.</summary>
    public async Task<ImportPreviewResult> Handle(PreviewImportPackageCommand request, CancellationToken cancellationToken)
    {
        try
        {
            return await _packager.PreviewImportAsync(request.Archive, request.UserId, request.TargetFolderId, cancellationToken);
        }
        catch (Exception ex) when (ex is InvalidDataException or ArgumentOutOfRangeException or JsonException)
        {
            throw new DomainException("Gói không hợp lệ — không đọc được file .sfpkg.", ex);
        }
    }
}
