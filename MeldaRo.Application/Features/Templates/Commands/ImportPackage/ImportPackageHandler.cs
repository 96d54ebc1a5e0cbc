using System.Text.Json;
using MediatR;
using MeldaRo.Application.Templates;
using MeldaRo.Domain.Exceptions;

namespace MeldaRo.Application.Features.Templates.Commands.ImportPackage;

/// <summary>
/// Handles package import. Delegates the reading and writing to ITemplatePackager.
/// </summary>
public class ImportPackageHandler : IRequestHandler<ImportPackageCommand, ImportResult>
{
    private readonly ITemplatePackager _packager;

    public ImportPackageHandler(ITemplatePackager packager)
    {
        _packager = packager;
    }

    /// <summary>
    /// The packager rejects a missing manifest or format itself; a stream that is not a zip, or a
    /// manifest that is not JSON, is turned into the same DomainException here. An upload shorter
    /// than a zip's end record makes ZipArchive seek before the start of the form stream, which
    /// throws ArgumentOutOfRangeException rather than InvalidDataException.
    /// </summary>
    public async Task<ImportResult> Handle(ImportPackageCommand request, CancellationToken cancellationToken)
    {
        try
        {
            return await _packager.ImportAsync(request.Archive, request.UserId, request.TargetFolderId, cancellationToken);
        }
        catch (Exception ex) when (ex is InvalidDataException or ArgumentOutOfRangeException or JsonException)
        {
            throw new DomainException("Gói không hợp lệ — không đọc được file .sfpkg.", ex);
        }
    }
}
