/*
 * Exposes HTTP endpoints to list, read, create, rename, fill in, delete and bulk-delete documents,
 * export them, and list, download or delete their export outputs. Most actions pair route and body
 * values with the caller's id from the base class into a MediatR query or command and return its
 * result unchanged. The export action first turns loose strings into enums and Guids. The ZIP
 * download is the one action with its own logic: it reuses the outputs query, reads the matching
 * files from the web root's outputs folder and returns an archive built in memory.
 */
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Mvc;
using MeldaRo.Application.Features.Documents.Commands.BulkDeleteDocuments;
using MeldaRo.Application.Features.Documents.Commands.CreateDocument;
using MeldaRo.Application.Features.Documents.Commands.DeleteDocument;
using MeldaRo.Application.Features.Documents.Commands.DeleteDocumentOutputs;
using MeldaRo.Application.Features.Documents.Commands.ExportDocument;
using MeldaRo.Application.Features.Documents.Commands.SaveFieldValues;
using MeldaRo.Application.Features.Documents.Commands.UpdateDocument;
using MeldaRo.Application.Features.Documents.Queries.GetDocumentById;
using MeldaRo.Application.Features.Documents.Queries.GetDocumentOutputs;
using MeldaRo.Application.Features.Documents.Queries.GetDocumentsList;
using MeldaRo.Domain.Interfaces.Services;
using MeldaRo.Application.DTOs.Documents;

namespace MeldaRo.API.Controllers;

public class DocumentsController : BaseApiController
{
    /// <summary>
    /// Supplies the web root folder that DownloadOutputsZip resolves output file refs against.
    /// </summary>
    private readonly IWebRootPathProvider _webRootProvider;

    public DocumentsController(IWebRootPathProvider webRootProvider)
    {
        _webRootProvider = webRootProvider;
    }

    [HttpGet]
    [ProducesResponseType(typeof(MeldaRo.Application.Common.Models.PaginatedList<MeldaRo.Application.DTOs.Documents.DocumentDto>), 200)]
    [ProducesResponseType(401)]
    public async Task<IActionResult> GetList(
        [FromQuery] int  page  = 1,
        [FromQuery] int  limit = 20,
        [FromQuery] Guid? templateId = null,
        CancellationToken cancellationToken = default)
    {
        // page defaults to 1 and limit to 20 when omitted; templateId stays null unless the query
        // string supplies it.
        var result = await Mediator.Send(
            new GetDocumentsListQuery(CurrentUserId, page, limit, templateId), cancellationToken);
        return Ok(result);
    }

    [HttpGet("{id:guid}")]
    [ProducesResponseType(typeof(MeldaRo.Application.DTOs.Documents.DocumentDto), 200)]
    [ProducesResponseType(401), ProducesResponseType(404)]
    public async Task<IActionResult> GetById(Guid id, CancellationToken cancellationToken = default)
    {
        var result = await Mediator.Send(
            new GetDocumentByIdQuery(id, CurrentUserId), cancellationToken);
        return Ok(result);
    }

    [HttpPost]
    [ProducesResponseType(typeof(MeldaRo.Application.DTOs.Documents.DocumentDto), 201)]
    [ProducesResponseType(401), ProducesResponseType(404), ProducesResponseType(422)]
    public async Task<IActionResult> Create(
        [FromBody] CreateDocumentDto dto,
        CancellationToken cancellationToken = default)
    {
        var result = await Mediator.Send(
            new CreateDocumentCommand(CurrentUserId, dto.TemplatePackageId, dto.Name),
            cancellationToken);
        // Answers 201 with a Location header built from GetById and the new document's id, and the
        // created document as the body.
        return CreatedAtAction(nameof(GetById), new { id = result.Id }, result);
    }

    [HttpPatch("{id:guid}")]
    [ProducesResponseType(typeof(MeldaRo.Application.DTOs.Documents.DocumentDto), 200)]
    [ProducesResponseType(401), ProducesResponseType(404), ProducesResponseType(422)]
    public async Task<IActionResult> Update(
        Guid id,
        [FromBody] UpdateDocumentDto dto,
        CancellationToken cancellationToken = default)
    {
        // Only the name from the body is forwarded; the document id comes from the route.
        var result = await Mediator.Send(
            new UpdateDocumentCommand(id, CurrentUserId, dto.Name),
            cancellationToken);
        return Ok(result);
    }

    [HttpPut("{id:guid}/field-values")]
    [ProducesResponseType(typeof(MeldaRo.Application.DTOs.Documents.DocumentDto), 200)]
    [ProducesResponseType(401), ProducesResponseType(404), ProducesResponseType(422)]
    public async Task<IActionResult> SaveFieldValues(
        Guid id,
        [FromBody] SaveFieldValuesDto dto,
        CancellationToken cancellationToken = default)
    {
        // The route id, the caller's id and the body's FieldValues form the command; nothing in
        // them is checked here.
        var result = await Mediator.Send(
            new SaveFieldValuesCommand(id, CurrentUserId, dto.FieldValues),
            cancellationToken);
        return Ok(result);
    }

    [HttpDelete("{id:guid}")]
    [ProducesResponseType(204), ProducesResponseType(401), ProducesResponseType(404)]
    public async Task<IActionResult> Delete(Guid id, CancellationToken cancellationToken = default)
    {
        // Returns 204 with no body once the command has completed.
        await Mediator.Send(new DeleteDocumentCommand(id, CurrentUserId), cancellationToken);
        return NoContent();
    }

    /// <summary>
    /// Xóa nhiều văn bản theo danh sách ID trong một lần yêu cầu.
    /// </summary>
    [HttpPost("bulk-delete")]
    [ProducesResponseType(typeof(BulkDeleteDocumentsResponse), 200)]
    [ProducesResponseType(401), ProducesResponseType(422)]
    public async Task<IActionResult> BulkDelete(
        [FromBody] BulkDeleteDocumentsRequest request,
        CancellationToken cancellationToken = default)
    {
        // A null Ids list becomes empty and strings that are not Guids are dropped without an
        // error, so ["x", "<guid>"] sends one id. Deleted then reports the count the command
        // returns, not the number of ids received.
        var ids = (request.Ids ?? [])
            .Where(id => Guid.TryParse(id, out _))
            .Select(Guid.Parse)
            .ToList();
        var deleted = await Mediator.Send(
            new BulkDeleteDocumentsCommand(ids, CurrentUserId), cancellationToken);
        return Ok(new BulkDeleteDocumentsResponse { Deleted = deleted });
    }

    // ---------------------------------------------------------------------------
    // Export
    // ---------------------------------------------------------------------------

    [HttpPost("{id:guid}/export")]
    [ProducesResponseType(typeof(MeldaRo.Application.DTOs.Jobs.JobDto), 200)]
    [ProducesResponseType(401), ProducesResponseType(404)]
    public async Task<IActionResult> Export(
        Guid id,
        [FromBody] ExportDocumentRequest request,
        CancellationToken cancellationToken = default)
    {
        // Scope and Format are parsed by name, ignoring case, so "all" and "ALL" parse alike; an
        // unknown or null name falls back to the enum's default value instead of failing the
        // request.
        var scope = Enum.TryParse<Application.Features.Documents.Commands.ExportDocument.ExportScope>(request.Scope, true, out var s)
            ? s : default;

        // fileIds stays null when the request lists none; otherwise only the entries that parse as
        // Guids are kept, which leaves an empty list if none do.
        List<Guid>? fileIds = null;
        if (request.FileIds is { Count: > 0 })
            fileIds = request.FileIds.Where(id => Guid.TryParse(id, out _)).Select(Guid.Parse).ToList();

        var format = Enum.TryParse<Application.Features.Documents.Commands.ExportDocument.ExportFormat>(request.Format, true, out var fmt)
            ? fmt : default;

        // MergeIntoOne is forwarded as received, and the command's result becomes the response
        // body.
        var result = await Mediator.Send(
            new Application.Features.Documents.Commands.ExportDocument.ExportDocumentCommand(
                id, CurrentUserId, scope, fileIds, request.MergeIntoOne, format),
            cancellationToken);

        return Ok(result);
    }

    // ---------------------------------------------------------------------------
    // Outputs
    // ---------------------------------------------------------------------------

    [HttpGet("{id:guid}/outputs")]
    [ProducesResponseType(typeof(List<MeldaRo.Application.DTOs.Documents.DocumentOutputDto>), 200)]
    [ProducesResponseType(401), ProducesResponseType(404)]
    public async Task<IActionResult> GetOutputs(Guid id, CancellationToken cancellationToken = default)
    {
        // Returns every output the query gives for this document, with no filtering by version.
        var result = await Mediator.Send(
            new GetDocumentOutputsQuery(id, CurrentUserId), cancellationToken);
        return Ok(result);
    }

    /// <summary>
    /// Download the outputs of one export version as a ZIP archive.
    /// Path traversal guard: only read files under the web root's outputs folder.
    /// </summary>
    [HttpGet("{id:guid}/outputs/zip")]
    [ProducesResponseType(typeof(FileResult), 200)]
    [ProducesResponseType(401), ProducesResponseType(404)]
    public async Task<IActionResult> DownloadOutputsZip(
        Guid id,
        [FromQuery] int    version,
        [FromQuery] string documentName,
        CancellationToken  cancellationToken = default)
    {
        var webRoot = _webRootProvider.WebRootPath;
        // Uses the same query as GetOutputs, so the candidates are exactly what that endpoint
        // would list for this document and caller.
        var outputs = await Mediator.Send(
            new GetDocumentOutputsQuery(id, CurrentUserId), cancellationToken);

        // Keeps only outputs of the requested version that have a file ref. A version with none
        // gives 404, but a version whose files are all skipped below still gives an empty archive.
        var filtered = outputs
            .Where(o => o.ExportVersion == version && o.OutputFileRef is not null)
            .ToList();

        if (filtered.Count == 0) return NotFound();

        // Normalised once, so each candidate's full path can be compared against it.
        var outputsRoot = Path.GetFullPath(Path.Combine(webRoot, "outputs"));

        using var zipStream = new MemoryStream();
        // leaveOpen keeps zipStream usable after the archive is disposed, and disposing the
        // archive at the end of this block writes the central directory the returned bytes need.
        using (var zip = new System.IO.Compression.ZipArchive(zipStream, System.IO.Compression.ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var output in filtered)
            {
                // A ref like "/outputs/a/b.docx" loses its leading slash and gets platform
                // separators, then resolves under webRoot to an absolute path with any ".."
                // segments collapsed.
                var relPath  = output.OutputFileRef!.TrimStart('/').Replace('/', Path.DirectorySeparatorChar);
                var fullPath = Path.GetFullPath(Path.Combine(webRoot, relPath));

                // Keeps only paths inside the outputs folder: webRoot/outputs/a/b.docx passes,
                // while a ref that resolves to webRoot/site.css or climbs out with ".." is
                // skipped. Appending the separator stops a sibling folder such as webRoot/outputs2
                // from matching by prefix.
                if (!fullPath.StartsWith(outputsRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) &&
                    !fullPath.Equals(outputsRoot, StringComparison.OrdinalIgnoreCase))
                    continue;

                // Outputs whose file is missing from disk are skipped, so the download does not
                // fail for them.
                if (!System.IO.File.Exists(fullPath)) continue;

                // A name already ending in .docx or .pdf, in any case, is kept; any other name
                // gets .docx appended, so "Contract" becomes "Contract.docx".
                var entryName = Regex.IsMatch(output.OutputName, @"\.(docx|pdf)$", RegexOptions.IgnoreCase)
                    ? output.OutputName : output.OutputName + ".docx";

                // Fastest compression trades a larger archive for less time spent building it in
                // memory.
                var entry = zip.CreateEntry(entryName, System.IO.Compression.CompressionLevel.Fastest);
                await using var entryStream = entry.Open();
                await using var fileStream = System.IO.File.OpenRead(fullPath);
                await fileStream.CopyToAsync(entryStream, cancellationToken);
            }
        }

        zipStream.Position = 0;

        var rawBase  = documentName ?? string.Empty;
        // Each character other than A–Z, a–z, a digit, space, underscore, dot or hyphen becomes
        // "_", so "Hợp đồng/1" turns into "H_p __ng_1"; the result is then trimmed, cut to 100
        // characters, and replaced by "export" if empty.
        var sanitized = Regex.Replace(rawBase, @"[^A-Za-z0-9 _.\-]", "_").Trim();
        if (sanitized.Length > 100) sanitized = sanitized[..100];
        var basePart = sanitized.Length == 0 ? "export" : sanitized;

        // The date comes from the server's local clock as yyyyMMdd, so version 3 of that name
        // downloads as "H_p __ng_1_v3_<yyyyMMdd>.zip".
        var today    = DateTime.Now.ToString("yyyyMMdd");
        var fileName = $"{basePart}_v{version}_{today}.zip";

        // Copies the whole archive into a byte array and sends it as an attachment named fileName.
        return File(zipStream.ToArray(), "application/zip", fileName);
    }

    /// <summary>
    /// Xóa một phiên bản xuất của văn bản, kèm các file kết quả tương ứng trong thư mục outputs.
    /// </summary>
    [HttpDelete("{id:guid}/outputs")]
    [ProducesResponseType(typeof(object), 200)]
    [ProducesResponseType(401), ProducesResponseType(404)]
    public async Task<IActionResult> DeleteOutputsByVersion(
        Guid id,
        [FromQuery] int version,
        CancellationToken cancellationToken = default)
    {
        // The command returns how many outputs it removed, and the response wraps that number as
        // deletedCount.
        var deleted = await Mediator.Send(
            new DeleteDocumentOutputsCommand(id, version, CurrentUserId),
            cancellationToken);
        return Ok(new { deletedCount = deleted });
    }
}

// ---------------------------------------------------------------------------
// Local request/response types
// ---------------------------------------------------------------------------

public class ExportDocumentRequest
{
    /// <summary>File IDs (guid strings) for a selected-files export</summary>
    public List<string>? FileIds { get; set; }
    /// <summary>Merge selected files into one output.</summary>
    public bool MergeIntoOne { get; set; } = false;
    /// <summary>Export scope name – default "All"</summary>
    public string Scope { get; set; } = "All";
    /// <summary>Output format name – default "Docx"</summary>
    public string Format { get; set; } = "Docx";
}

/// <summary>
/// Ids are plain strings; BulkDelete keeps only those that parse as Guids.
/// </summary>
public class BulkDeleteDocumentsRequest
{
    public List<string> Ids { get; set; } = [];
}

public class BulkDeleteDocumentsResponse
{
    /// <summary>
    /// Holds the number the bulk delete command returned.
    /// </summary>
    public int Deleted { get; set; }
}
