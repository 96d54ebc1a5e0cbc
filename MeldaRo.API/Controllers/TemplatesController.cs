/*
 * Exposes the HTTP endpoints for templates, their fields, their uploaded .docx files, package
 * import and export, text and formatting edits, bulk document creation and the preview undo
 * history. Each action binds values from the route, query string, JSON body or multipart form. It
 * builds exactly one MediatR command or query, stamped with the caller's id from CurrentUserId,
 * and sends it through the inherited Mediator. The reply is then mapped onto an HTTP result such
 * as Ok, CreatedAtAction, NoContent, File or Content. The controller keeps no state between
 * requests. Apart from a few guards on uploads and on id lists, it leaves every lookup to
 * Mediator.Send and catches nothing that call throws.
 */
using MediatR;
using Microsoft.AspNetCore.Mvc;
using MeldaRo.API;
using MeldaRo.Application.Features.Templates.Commands.CreateTemplate;
using MeldaRo.Application.Features.Templates.Commands.DeleteTemplate;
using MeldaRo.Application.Features.Templates.Commands.MoveTemplateToFolder;
using MeldaRo.Application.Features.Templates.Commands.UpdateTemplate;
using MeldaRo.Application.Features.Templates.Queries.GetTemplateById;
using MeldaRo.Application.Features.Templates.Queries.GetTemplatesList;
using MeldaRo.Application.Common.Interfaces;
using MeldaRo.Application.DTOs.Templates;

namespace MeldaRo.API.Controllers;

/// <summary>
/// Mediator and CurrentUserId are inherited from BaseApiController. No route attribute sits on this
/// class, so relative templates such as "{id:guid}/fields" are joined to whatever base route
/// applies there.
/// </summary>
public class TemplatesController : BaseApiController
{
    /// <summary>
    /// Danh sách mẫu của user hiện tại (phân trang).
    /// </summary>
    [HttpGet]
    [ProducesResponseType(typeof(Application.Common.Models.PaginatedList<Application.DTOs.Templates.TemplateDto>), 200)]
    [ProducesResponseType(401)]
    public async Task<IActionResult> GetList(
        [FromQuery] int page = 1,
        [FromQuery] int limit = 20,
        [FromQuery] Guid? folderId = null,
        [FromQuery] bool noFolder = false,
        CancellationToken cancellationToken = default)
    {
        // page, limit, folderId and noFolder are forwarded as bound. This action checks no ranges
        // and does not choose between folderId and noFolder when both are set, so page=0 or
        // limit=-1 reaches the query unchanged.
        var result = await Mediator.Send(
            new Application.Features.Templates.Queries.GetTemplatesList.GetTemplatesListQuery(CurrentUserId, page, limit, folderId, noFolder),
            cancellationToken);
        // The paginated list goes out as the 200 body without reshaping.
        return Ok(result);
    }

    /// <summary>
    /// Chi tiết mẫu theo Id.
    /// </summary>
    [HttpGet("{id:guid}")]
    [ProducesResponseType(typeof(Application.DTOs.Templates.TemplateDto), 200)]
    [ProducesResponseType(401)]
    [ProducesResponseType(404)]
    public async Task<IActionResult> GetById(Guid id, CancellationToken cancellationToken = default)
    {
        // The {id:guid} constraint keeps a non-Guid segment from ever reaching this action, so the
        // query always receives a parsed Guid.
        var result = await Mediator.Send(
            new Application.Features.Templates.Queries.GetTemplateById.GetTemplateByIdQuery(id, CurrentUserId),
            cancellationToken);
        // This action never returns NotFound itself; whatever the query returns is passed to Ok
        // without a null check.
        return Ok(result);
    }

    /// <summary>
    /// Tạo mẫu mới.
    /// </summary>
    [HttpPost]
    [ProducesResponseType(typeof(Application.DTOs.Templates.TemplateDto), 201)]
    [ProducesResponseType(401)]
    [ProducesResponseType(422)]
    public async Task<IActionResult> Create(
        [FromBody] Application.DTOs.Templates.CreateTemplateDto dto,
        CancellationToken cancellationToken = default)
    {
        // Only Name, Description and FolderId are read from the DTO, and they are passed
        // positionally after the caller's id.
        var result = await Mediator.Send(
            new Application.Features.Templates.Commands.CreateTemplate.CreateTemplateCommand(
                CurrentUserId, dto.Name, dto.Description, dto.FolderId),
            cancellationToken);
        // CreatedAtAction builds the Location header from the GetById action and result.Id, so the
        // 201 points at the new template's detail route and carries the created TemplateDto as its
        // body.
        return CreatedAtAction(nameof(GetById), new { id = result.Id }, result);
    }

    /// <summary>
    /// Di chuyển mẫu vào thư mục khác.
    /// </summary>
    [HttpPatch("{id:guid}/folder")]
    [ProducesResponseType(typeof(Application.DTOs.Templates.TemplateDto), 200)]
    [ProducesResponseType(401)]
    [ProducesResponseType(404)]
    public async Task<IActionResult> MoveToFolder(
        Guid id,
        [FromBody] MoveTemplateToFolderRequest request,
        CancellationToken cancellationToken = default)
    {
        // The template comes from the route and the target folder from request.FolderId. This
        // action does not check that the folder exists or belongs to the caller.
        var result = await Mediator.Send(
            new Application.Features.Templates.Commands.MoveTemplateToFolder.MoveTemplateToFolderCommand(
                id, CurrentUserId, request.FolderId),
            cancellationToken);
        // Returns the handler's TemplateDto as a 200 body.
        return Ok(result);
    }

    /// <summary>
    /// Cập nhật tên / mô tả mẫu.
    /// </summary>
    [HttpPatch("{id:guid}")]
    [ProducesResponseType(typeof(Application.DTOs.Templates.TemplateDto), 200)]
    [ProducesResponseType(401)]
    [ProducesResponseType(404)]
    [ProducesResponseType(422)]
    public async Task<IActionResult> Update(
        Guid id,
        [FromBody] Application.DTOs.Templates.UpdateTemplateDto dto,
        CancellationToken cancellationToken = default)
    {
        // Name and Description are forwarded exactly as bound, so this action does not tell a
        // missing value from an empty one.
        var result = await Mediator.Send(
            new Application.Features.Templates.Commands.UpdateTemplate.UpdateTemplateCommand(
                id, CurrentUserId, dto.Name, dto.Description),
            cancellationToken);
        // Returns the updated TemplateDto as a 200 body.
        return Ok(result);
    }

    /// <summary>
    /// Xóa mẫu.
    /// </summary>
    [HttpDelete("{id:guid}")]
    [ProducesResponseType(204)]
    [ProducesResponseType(401)]
    [ProducesResponseType(404)]
    public async Task<IActionResult> Delete(Guid id, CancellationToken cancellationToken = default)
    {
        // Any reply from the command is discarded; the client learns of success only through the
        // 204.
        await Mediator.Send(
            new Application.Features.Templates.Commands.DeleteTemplate.DeleteTemplateCommand(id, CurrentUserId),
            cancellationToken);
        return NoContent();
    }

    /// <summary>
    /// Xoá nhiều template cùng lúc.
    /// </summary>
    [HttpPost("bulk-delete")]
    [ProducesResponseType(typeof(BulkDeleteTemplatesResponse), 200)]
    [ProducesResponseType(401)]
    [ProducesResponseType(422)]
    public async Task<IActionResult> BulkDelete(
        [FromBody] BulkDeleteTemplatesRequest request,
        CancellationToken cancellationToken = default)
    {
        // A null Ids list becomes empty, and every string that fails Guid.TryParse is dropped
        // silently. For example, ["abc", one valid Guid string] sends a single id, and an
        // all-invalid list sends an empty one. Guid.Parse cannot throw here because only strings
        // that already passed TryParse reach it. Duplicates are kept.
        var ids = (request.Ids ?? new List<string>())
            .Where(s => Guid.TryParse(s, out _))
            .Select(Guid.Parse)
            .ToList();

        // The command's reply becomes the Deleted value. It may be smaller than the number of
        // strings posted, because invalid ones were filtered out above.
        var deleted = await Mediator.Send(
            new Application.Features.Templates.Commands.BulkDeleteTemplates.BulkDeleteTemplatesCommand(ids, CurrentUserId),
            cancellationToken);

        // Wrapping the count in BulkDeleteTemplatesResponse gives the client an object with
        // Deleted rather than a bare number.
        return Ok(new BulkDeleteTemplatesResponse { Deleted = deleted });
    }

    /// <summary>
    /// Danh sách trường của template.
    /// </summary>
    [HttpGet("{id:guid}/fields")]
    [ProducesResponseType(typeof(List<Application.DTOs.Templates.TemplateFieldDto>), 200)]
    [ProducesResponseType(401)]
    [ProducesResponseType(404)]
    public async Task<IActionResult> GetFields(Guid id, CancellationToken cancellationToken = default)
    {
        // Sends only the template id and the caller. The list of TemplateFieldDto comes back from
        // the query unchanged.
        var result = await Mediator.Send(
            new Application.Features.Templates.Queries.GetTemplateFields.GetTemplateFieldsQuery(id, CurrentUserId),
            cancellationToken);
        return Ok(result);
    }

    /// <summary>
    /// Thêm trường mới vào template.
    /// </summary>
    [HttpPost("{id:guid}/fields")]
    [ProducesResponseType(typeof(Application.DTOs.Templates.TemplateFieldDto), 201)]
    [ProducesResponseType(401)]
    [ProducesResponseType(404)]
    [ProducesResponseType(422)]
    public async Task<IActionResult> AddField(
        Guid id,
        [FromBody] AddTemplateFieldRequest request,
        CancellationToken cancellationToken = default)
    {
        // Every field attribute from the body is passed positionally, so this order must match
        // AddTemplateFieldCommand's parameters. Swapping two values of the same type, such as
        // IsRequired and IsRepeatable, would still compile but would mix them up.
        var result = await Mediator.Send(
            new Application.Features.Templates.Commands.AddTemplateField.AddTemplateFieldCommand(
                id, CurrentUserId,
                request.FieldKey, request.DefaultLabel, request.FieldType,
                request.IsRequired, request.IsRepeatable, request.SortOrder, request.GroupName),
            cancellationToken);
        // The Location header points at GetFields for the template, since this controller has no
        // GET action for a single field. The route value is the template id and the body is the
        // new field.
        return CreatedAtAction(nameof(GetFields), new { id }, result);
    }

    /// <summary>
    /// Xóa trường khỏi template (tuỳ chọn dọn marker / bảng lặp).
    /// </summary>
    [HttpDelete("{id:guid}/fields/{fieldId:guid}")]
    [ProducesResponseType(204)]
    [ProducesResponseType(401)]
    [ProducesResponseType(404)]
    public async Task<IActionResult> RemoveField(
        Guid id,
        Guid fieldId,
        [FromQuery] bool removeMarkers = false,
        [FromQuery] bool removeRepeaterTable = false,
        CancellationToken cancellationToken = default)
    {
        // Both cleanup flags come from the query string and default to false, so a bare DELETE
        // sends false for removeMarkers and for removeRepeaterTable.
        await Mediator.Send(
            new Application.Features.Templates.Commands.RemoveTemplateField.RemoveTemplateFieldCommand(
                id, fieldId, CurrentUserId, removeMarkers, removeRepeaterTable),
            cancellationToken);
        return NoContent();
    }

    /// <summary>
    /// Sắp xếp lại thứ tự trường theo danh sách fieldIds truyền lên (theo thứ tự trong mảng).
    /// </summary>
    [HttpPost("{id:guid}/fields/reorder")]
    [ProducesResponseType(204)]
    [ProducesResponseType(401)]
    [ProducesResponseType(404)]
    public async Task<IActionResult> ReorderFields(
        Guid id,
        [FromBody] ReorderFieldsRequest body,
        CancellationToken cancellationToken = default)
    {
        // The position in the array is the new order. Unparseable strings are dropped without
        // disturbing the relative order of the rest, so ["b-id", "x", "a-id"] sends [b, a].
        var ids = body.FieldIds
            .Where(s => Guid.TryParse(s, out _))
            .Select(Guid.Parse)
            .ToList();
        // The filtered, ordered id list goes into ReorderFieldsCommand after the template id and
        // the caller.
        await Mediator.Send(new Application.Features.Templates.Commands.ReorderFields.ReorderFieldsCommand(
            id, CurrentUserId, ids), cancellationToken);
        return NoContent();
    }

    /// <summary>
    /// Archive orphan candidate fields so they are hidden from /fields.
    /// Returns the number of archived fields.
    /// </summary>
    [HttpPost("{id:guid}/fields/archive-orphans")]
    [ProducesResponseType(200)]
    [ProducesResponseType(401)]
    [ProducesResponseType(404)]
    public async Task<IActionResult> ArchiveOrphans(
        Guid id,
        [FromBody] ArchiveOrphansRequest body,
        CancellationToken ct = default)
    {
        // Uses the same TryParse filter as ReorderFields; invalid strings are skipped rather than
        // rejected with 400.
        var fieldIds = body.FieldIds
            .Where(s => Guid.TryParse(s, out _))
            .Select(Guid.Parse)
            .ToList();

        // The command returns how many fields it archived, and that number becomes the response
        // value.
        var archived = await Mediator.Send(
            new MeldaRo.Application.Features.Templates.Commands.ArchiveOrphanFields.ArchiveOrphanFieldsCommand(
                id, CurrentUserId, fieldIds),
            ct);

        // The anonymous object gives a JSON body with one property named archived, taken from the
        // local variable's name.
        return Ok(new { archived });
    }

    /// <summary>
    /// Reorders the template's uploaded files in the order of FileIds and answers 204. It drops
    /// invalid id strings the same way ReorderFields does.
    /// </summary>
    [HttpPost("{id:guid}/files/reorder")]
    [ProducesResponseType(204)]
    [ProducesResponseType(401)]
    [ProducesResponseType(404)]
    public async Task<IActionResult> ReorderFiles(
        Guid id,
        [FromBody] ReorderFilesRequest body,
        CancellationToken cancellationToken = default)
    {
        // Position in FileIds is the new file order, after unparseable entries are removed.
        var ids = body.FileIds
            .Where(s => Guid.TryParse(s, out _))
            .Select(Guid.Parse)
            .ToList();
        // The ordered ids are sent after the template id and the caller, as
        // ReorderTemplateFilesCommand expects.
        await Mediator.Send(new Application.Features.Templates.Commands.ReorderTemplateFiles.ReorderTemplateFilesCommand(
            id, CurrentUserId, ids), cancellationToken);
        return NoContent();
    }

    /// <summary>
    /// Người dùng sửa một trường (override).
    /// </summary>
    [HttpPut("{id:guid}/fields/{fieldId:guid}/override")]
    [ProducesResponseType(typeof(Application.DTOs.Templates.TemplateFieldDto), 200)]
    [ProducesResponseType(401)]
    [ProducesResponseType(404)]
    public async Task<IActionResult> UpsertFieldOverride(
        Guid id,
        Guid fieldId,
        [FromBody] UpsertFieldOverrideRequest request,
        CancellationToken cancellationToken = default)
    {
        // Thirteen request values follow id, fieldId and CurrentUserId positionally, so their
        // order must stay in step with UpsertFieldOverrideCommand. The members ending in Json and
        // SelectOptions are passed through unparsed.
        var result = await Mediator.Send(
            new Application.Features.Templates.Commands.UpsertFieldOverride.UpsertFieldOverrideCommand(
                id, fieldId, CurrentUserId,
                request.CustomLabel, request.CustomType, request.IsRequired, request.HelpText,
                request.SortOrder, request.IsRepeatable, request.NewFieldKey, request.GroupName,
                request.SelectOptions, request.DefaultValueJson, request.ValidationRulesJson,
                request.RepeaterColumnsJson, request.RepeaterValuesPerLine),
            cancellationToken);
        // Returns the resulting TemplateFieldDto as 200 and uses no CreatedAtAction, even when the
        // override did not exist before.
        return Ok(result);
    }

    /// <summary>
    /// Danh sách tệp đã tải lên của một template (để soạn thảo trường).
    /// </summary>
    [HttpGet("{id:guid}/files")]
    [ProducesResponseType(typeof(List<Application.DTOs.Templates.TemplateFileDto>), 200)]
    [ProducesResponseType(401)]
    [ProducesResponseType(404)]
    public async Task<IActionResult> GetFiles(Guid id, CancellationToken cancellationToken = default)
    {
        // Lists the template's uploaded files through a query carrying only the template id and
        // the caller.
        var result = await Mediator.Send(
            new Application.Features.Templates.Queries.GetTemplateFiles.GetTemplateFilesQuery(id, CurrentUserId),
            cancellationToken);
        return Ok(result);
    }

    /// <summary>
    /// Upload file .docx vào template.
    /// </summary>
    [HttpPost("{id:guid}/files/upload")]
    // The handler's own limit decides: up to the 500 MB the storage settings allow, and the form's
    // own headers.
    [RequestSizeLimit(524_388_000)]
    [RequestFormLimits(MultipartBodyLengthLimit = 524_388_000)]
    [ProducesResponseType(typeof(Application.DTOs.Templates.TemplateFileDto), 201)]
    [ProducesResponseType(400)]
    [ProducesResponseType(401)]
    [ProducesResponseType(404)]
    [ProducesResponseType(422)]
    public async Task<IActionResult> UploadFile(
        Guid id,
        [FromForm] IFormFile file,
        CancellationToken cancellationToken = default)
    {
        // Rejects a missing form part and a zero-byte upload before any command is built. file is
        // null when the form has no part bound to the name file.
        if (file == null || file.Length == 0)
            return BadRequest("A non-empty file is required.");

        // OpenReadStream gives the handler a read stream over the uploaded content, along with the
        // client-supplied file name. The name and extension are not checked here.
        var result = await Mediator.Send(
            new Application.Features.Templates.Commands.UploadTemplateFile.UploadTemplateFileCommand(
                id, CurrentUserId, file.FileName, file.OpenReadStream()),
            cancellationToken);
        // The Location header points at the template's GetById route, not at the file, while the
        // body is the new TemplateFileDto.
        return CreatedAtAction(nameof(GetById), new { id }, result);
    }

    /// <summary>
    /// Thay thế nội dung file .docx đã upload.
    /// </summary>
    [HttpPost("{id:guid}/files/{fileId:guid}/replace")]
    // The same request limits as UploadFile.
    [RequestSizeLimit(524_388_000)]
    [RequestFormLimits(MultipartBodyLengthLimit = 524_388_000)]
    [ProducesResponseType(typeof(Application.DTOs.Templates.TemplateFileDto), 200)]
    [ProducesResponseType(400)]
    [ProducesResponseType(401)]
    [ProducesResponseType(404)]
    [ProducesResponseType(422)]
    public async Task<IActionResult> ReplaceFile(
        Guid id,
        Guid fileId,
        [FromForm] IFormFile file,
        CancellationToken cancellationToken = default)
    {
        // Uses the same guard as UploadFile, so an empty replacement never reaches the command.
        if (file == null || file.Length == 0)
            return BadRequest("A non-empty file is required.");

        // fileId names the stored file to replace; the new content arrives as a stream together
        // with the uploaded file name.
        var result = await Mediator.Send(
            new Application.Features.Templates.Commands.ReplaceTemplateFile.ReplaceTemplateFileCommand(
                id, fileId, CurrentUserId, file.FileName, file.OpenReadStream()),
            cancellationToken);
        // Answers 200 with the updated TemplateFileDto, as declared, since no new file id appears
        // in the route.
        return Ok(result);
    }

    /// <summary>
    /// Tải xuống tệp .docx đã lưu.
    /// </summary>
    [HttpGet("{id:guid}/files/{fileId:guid}/download")]
    [ProducesResponseType(typeof(FileStreamResult), 200)]
    [ProducesResponseType(401)]
    [ProducesResponseType(404)]
    public async Task<IActionResult> DownloadFile(
        Guid id,
        Guid fileId,
        CancellationToken cancellationToken = default)
    {
        // The query returns the bytes together with the content type and file name to use.
        var result = await Mediator.Send(
            new Application.Features.Templates.Queries.DownloadTemplateFile.DownloadTemplateFileQuery(id, fileId, CurrentUserId),
            cancellationToken);
        // File() writes result.Content with the handler's content type and sets
        // Content-Disposition to attachment using result.FileName.
        return File(result.Content, result.ContentType, result.FileName);
    }

    /// <summary>
    /// Xem trước file .docx dưới dạng HTML.
    /// </summary>
    [HttpGet("{id:guid}/files/{fileId:guid}/preview-html")]
    [Produces("text/html")]
    [ProducesResponseType(typeof(string), 200)]
    [ProducesResponseType(401)]
    [ProducesResponseType(404)]
    public async Task<IActionResult> PreviewFile(
        Guid id,
        Guid fileId,
        CancellationToken cancellationToken = default)
    {
        // The query returns the rendered HTML as a string.
        var html = await Mediator.Send(
            new Application.Features.Templates.Queries.PreviewTemplateFile.PreviewTemplateFileQuery(id, fileId, CurrentUserId),
            cancellationToken);
        // Lets the browser, but not shared caches, reuse this HTML for 60 seconds. A re-fetch
        // within that minute after EditText or FormatText may therefore show the earlier HTML.
        Response.Headers["Cache-Control"] = "private, max-age=60";
        // An explicit charset makes the string go out as UTF-8 HTML, matching the Produces
        // attribute.
        return Content(html, "text/html; charset=utf-8");
    }

    /// <summary>
    /// Export toàn bộ folders + templates của user hiện tại thành một gói .sfpkg.
    /// </summary>
    [HttpGet("export-all")]
    [ProducesResponseType(typeof(FileStreamResult), 200)]
    [ProducesResponseType(401)]
    public async Task<IActionResult> ExportAll(CancellationToken cancellationToken = default)
    {
        // Exports everything owned by CurrentUserId, so the query needs no other input.
        var exportResult = await Mediator.Send(
            new Application.Features.Templates.Queries.ExportAllPackage.ExportAllPackageQuery(CurrentUserId),
            cancellationToken);
        // The content type is fixed to the package type, and only the bytes and the suggested file
        // name come from the handler.
        return File(exportResult.Content, "application/x-meldaro-package", exportResult.SuggestedFileName);
    }

    /// <summary>
    /// Export một template thành gói .sfpkg.
    /// </summary>
    [HttpGet("{id:guid}/export")]
    [ProducesResponseType(typeof(FileStreamResult), 200)]
    [ProducesResponseType(401)]
    [ProducesResponseType(404)]
    public async Task<IActionResult> ExportTemplate(Guid id, CancellationToken cancellationToken = default)
    {
        // Same as ExportAll but scoped to one template id, which is why 404 is also declared.
        var exportResult = await Mediator.Send(
            new Application.Features.Templates.Queries.ExportTemplatePackage.ExportTemplatePackageQuery(id, CurrentUserId),
            cancellationToken);
        // Uses the same fixed package content type as ExportAll.
        return File(exportResult.Content, "application/x-meldaro-package", exportResult.SuggestedFileName);
    }

    /// <summary>
    /// Import gói .sfpkg — folders + templates tạo mới dưới user hiện tại.
    /// </summary>
    [HttpPost("import")]
    [ProducesResponseType(typeof(ImportPackageResponse), 200)]
    [ProducesResponseType(400)]
    [ProducesResponseType(401)]
    [RequestSizeLimit(500_000_000)]
    public async Task<IActionResult> ImportPackage(
        [FromForm] IFormFile file,
        [FromForm] Guid? folderId,
        CancellationToken cancellationToken = default)
    {
        // Unlike the upload actions, this guard returns a JSON object with an error code, so
        // clients can branch on error being missing_file.
        if (file == null || file.Length == 0)
            return BadRequest(new { error = "missing_file", message = "Cần cung cấp file .sfpkg để import." });

        // await using disposes the stream only when the action exits, which is after Mediator.Send
        // completes. The command must therefore finish reading the package within that call.
        await using var stream = file.OpenReadStream();
        // folderId is optional in the form and is forwarded as bound, including null.
        var result = await Mediator.Send(
            new Application.Features.Templates.Commands.ImportPackage.ImportPackageCommand(
                stream, CurrentUserId, folderId),
            cancellationToken);
        // The import result is copied member by member into ImportPackageResponse, so any new
        // member on the result stays out of the body until it is added here.
        return Ok(new ImportPackageResponse
        {
            FoldersCreated = result.FoldersCreated,
            TemplatesCreated = result.TemplatesCreated,
            FilesImported = result.FilesImported,
            Warnings = result.Warnings
        });
    }

    /// <summary>
    /// Preview .sfpkg file trước khi import — phát hiện xung đột tên folder/template.
    /// </summary>
    [HttpPost("import/preview")]
    [ProducesResponseType(typeof(ImportPreviewResponse), 200)]
    [ProducesResponseType(400)]
    [RequestSizeLimit(500_000_000)]
    public async Task<IActionResult> PreviewImport(
        [FromForm] IFormFile file,
        [FromForm] Guid? folderId,
        CancellationToken cancellationToken = default)
    {
        // The same missing_file guard as ImportPackage, with a message for the preview.
        if (file == null || file.Length == 0)
            return BadRequest(new { error = "missing_file", message = "Cần cung cấp file .sfpkg để preview." });

        // The stream is disposed when the action ends, so the preview command must read it within
        // the send.
        await using var stream = file.OpenReadStream();
        // Uses PreviewImportPackageCommand from the ImportPackage namespace; this action itself
        // only reads the returned result.
        var result = await Mediator.Send(
            new Application.Features.Templates.Commands.ImportPackage.PreviewImportPackageCommand(
                stream, CurrentUserId, folderId),
            cancellationToken);
        // Each conflict is copied into its own response type keeping only OriginalName and
        // SuggestedName. ToList materialises both projections before serialization.
        return Ok(new ImportPreviewResponse
        {
            TotalTemplates = result.TotalTemplates,
            TotalFolders = result.TotalFolders,
            Conflicts = result.Conflicts.Select(c => new ImportConflictResponse { OriginalName = c.OriginalName, SuggestedName = c.SuggestedName }).ToList(),
            FolderConflicts = result.FolderConflicts.Select(f => new ImportFolderConflictResponse { OriginalName = f.OriginalName, SuggestedName = f.SuggestedName }).ToList()
        });
    }

    /// <summary>
    /// Relink a {{key}} marker in a DOCX template file from oldKey to newKey.
    /// Response: { oldFieldArchived: bool, oldFieldKey: string? }
    /// </summary>
    [HttpPost("{id:guid}/relink-marker")]
    [ProducesResponseType(typeof(RelinkMarkerResponseBody), 200)]
    [ProducesResponseType(400)]
    [ProducesResponseType(401)]
    [ProducesResponseType(404)]
    public async Task<IActionResult> RelinkMarker(
        Guid id,
        [FromBody] RelinkMarkerRequest body,
        CancellationToken cancellationToken = default)
    {
        // OldKey, NewKey and FileId are taken from the body and forwarded without checks in this
        // action.
        var result = await Mediator.Send(
            new MeldaRo.Application.Features.Templates.Commands.RelinkMarker.RelinkMarkerCommand(
                id, CurrentUserId, body.OldKey, body.NewKey, body.FileId),
            cancellationToken);
        // RelinkMarkerResponseBody is built positionally from the two result members, in the order
        // OldFieldArchived then OldFieldKey.
        return Ok(new RelinkMarkerResponseBody(result.OldFieldArchived, result.OldFieldKey));
    }

    /// <summary>
    /// Promote the highlighted span to a field (promoting from candidate if existingFieldId is provided).
    /// Returns the promoted TemplateFieldDto.
    /// </summary>
    [HttpPost("{id:guid}/files/{fileId:guid}/promote-highlight")]
    [ProducesResponseType(typeof(Application.DTOs.Templates.TemplateFieldDto), 200)]
    [ProducesResponseType(400)]
    [ProducesResponseType(401)]
    [ProducesResponseType(404)]
    public async Task<IActionResult> PromoteHighlight(
        Guid id,
        Guid fileId,
        [FromBody] PromoteHighlightRequest body,
        CancellationToken cancellationToken = default)
    {
        // The span is located by ParagraphIndex, CharOffset and Length, and SelectedText is sent
        // alongside them. The handler therefore receives both the position and the text the client
        // saw. ExistingFieldId is passed as given.
        var result = await Mediator.Send(
            new MeldaRo.Application.Features.Templates.Commands.PromoteHighlight.PromoteHighlightCommand(
                id, fileId, CurrentUserId,
                body.ParagraphIndex, body.CharOffset, body.Length,
                body.FieldKey, body.Label, body.FieldType, body.GroupName,
                body.ExistingFieldId, body.SelectedText),
            cancellationToken);
        // Answers 200 with the promoted field rather than 201.
        return Ok(result);
    }

    /// <summary>
    /// Edit plain text at a specific location in the document.
    /// </summary>
    [HttpPost("{id:guid}/files/{fileId:guid}/edit-text")]
    [ProducesResponseType(204)]
    [ProducesResponseType(401)]
    [ProducesResponseType(404)]
    public async Task<IActionResult> EditText(
        Guid id,
        Guid fileId,
        [FromBody] EditTextRequest body,
        CancellationToken ct = default)
    {
        // The argument order here puts CurrentUserId before fileId, unlike PromoteHighlight and
        // CreateRepeaterFromTable. Each command defines its own parameter order, and this call has
        // to match it.
        await Mediator.Send(
            new MeldaRo.Application.Features.Templates.Commands.EditTemplateText.EditTemplateTextCommand(
                id, CurrentUserId, fileId,
                body.ParagraphIndex, body.CharOffset, body.Length,
                body.SelectedText, body.NewText),
            ct);
        // Any reply is discarded and the client gets a bare 204.
        return NoContent();
    }

    /// <summary>
    /// Apply formatting (bold/italic/underline/color) to a span in the document.
    /// </summary>
    [HttpPost("{id:guid}/files/{fileId:guid}/format-text")]
    [ProducesResponseType(200)]
    [ProducesResponseType(401)]
    [ProducesResponseType(404)]
    public async Task<IActionResult> FormatText(
        Guid id,
        Guid fileId,
        [FromBody] FormatTextRequest body,
        CancellationToken ct = default)
    {
        // The three toggle flags and two colour values go through as bound; TextColor and
        // HighlightColor are not parsed or validated here.
        await Mediator.Send(
            new MeldaRo.Application.Features.Templates.Commands.ApplyFormatting.ApplyFormattingCommand(
                id, CurrentUserId, fileId,
                body.ParagraphIndex, body.CharOffset, body.Length,
                body.SelectedText,
                body.ToggleBold, body.ToggleItalic, body.ToggleUnderline,
                body.TextColor, body.HighlightColor),
            ct);
        // Returns an empty 200 rather than 204, in line with its ProducesResponseType.
        return Ok();
    }

    /// <summary>
    /// Create a repeater field from a table structure in the document.
    /// </summary>
    [HttpPost("{id:guid}/files/{fileId:guid}/create-repeater-from-table")]
    [ProducesResponseType(typeof(TemplateFieldDto), 200)]
    [ProducesResponseType(400)]
    [ProducesResponseType(401)]
    [ProducesResponseType(404)]
    [ProducesResponseType(409)]
    [ProducesResponseType(422)]
    public async Task<IActionResult> CreateRepeaterFromTable(
        Guid id,
        Guid fileId,
        [FromBody] CreateRepeaterFromTableRequest body,
        CancellationToken cancellationToken = default)
    {
        // Each body column becomes a ColumnSpec in the same order, with its six values copied
        // positionally. TableIndex, DataRowIndex, RootKey and GroupName are forwarded unchanged.
        var result = await Mediator.Send(
            new MeldaRo.Application.Features.Templates.Commands.CreateRepeaterFromTable.CreateRepeaterFromTableCommand(
                id, fileId, CurrentUserId,
                body.TableIndex, body.DataRowIndex, body.RootKey, body.GroupName,
                body.Columns.Select(c => new MeldaRo.Application.Features.Templates.Commands.CreateRepeaterFromTable.ColumnSpec(
                    c.Key, c.Label, c.Type, c.Required, c.SortOrder, c.CellIndex)).ToList()),
            cancellationToken);
        // Returns the created repeater field as 200.
        return Ok(result);
    }

    /// <summary>
    /// Convert all tables in a template file into repeater fields.
    /// </summary>
    [HttpPost("{id:guid}/files/{fileId:guid}/convert-all-tables-to-repeaters")]
    [ProducesResponseType(typeof(List<TemplateFieldDto>), 200)]
    [ProducesResponseType(401)]
    [ProducesResponseType(404)]
    public async Task<IActionResult> ConvertAllTablesToRepeaters(
        Guid id,
        Guid fileId,
        CancellationToken cancellationToken = default)
    {
        // Takes no body; the template, the file and the caller are the whole input.
        var result = await Mediator.Send(
            new MeldaRo.Application.Features.Templates.Commands.ConvertAllTablesToRepeaters.ConvertAllTablesToRepeatersCommand(
                id, fileId, CurrentUserId),
            cancellationToken);
        // The reply is the list of fields produced from the file's tables, returned as is.
        return Ok(result);
    }

    /// <summary>
    /// Upload file .zip chứa nhiều file .docx vào template.
    /// </summary>
    [HttpPost("{id:guid}/files/upload-zip")]
    // The handler's own limit decides: up to the 2 GB the storage settings allow, and the form's
    // own headers.
    [RequestSizeLimit(2_147_583_648)]
    [RequestFormLimits(MultipartBodyLengthLimit = 2_147_583_648)]
    [ProducesResponseType(typeof(List<TemplateFileDto>), 201)]
    [ProducesResponseType(400)]
    [ProducesResponseType(401)]
    [ProducesResponseType(404)]
    [ProducesResponseType(422)]
    public async Task<IActionResult> UploadZip(
        Guid id,
        [FromForm] IFormFile file,
        CancellationToken cancellationToken = default)
    {
        // The same empty-upload guard as UploadFile.
        if (file == null || file.Length == 0)
            return BadRequest("A non-empty file is required.");

        // These three content types are accepted as zip uploads, and they are compared
        // case-insensitively.
        var acceptedContentTypes = new[] { "application/zip", "application/x-zip-compressed", "application/octet-stream" };
        // Rejection needs both tests to fail. "a.zip" sent as text/plain passes on its name,
        // "data.bin" sent as application/octet-stream passes on its type, and "a.txt" sent as
        // text/plain gets 400.
        if (!acceptedContentTypes.Contains(file.ContentType, StringComparer.OrdinalIgnoreCase)
            && !file.FileName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            return BadRequest("Only .zip files are accepted.");

        // The archive goes on as a stream with its file name; the .docx files inside are not
        // inspected here.
        var result = await Mediator.Send(
            new Application.Features.Templates.Commands.UploadZip.UploadZipCommand(
                id, CurrentUserId, file.FileName, file.OpenReadStream()),
            cancellationToken);
        // The Location header points at the template's GetById route, and the body is the list of
        // file DTOs the command returns.
        return CreatedAtAction(nameof(GetById), new { id }, result);
    }

    /// <summary>
    /// Download tất cả file .docx trong template dưới dạng .zip.
    /// </summary>
    [HttpGet("{id:guid}/download-zip")]
    [ProducesResponseType(typeof(FileStreamResult), 200)]
    [ProducesResponseType(401)]
    [ProducesResponseType(404)]
    public async Task<IActionResult> DownloadZip(
        Guid id,
        CancellationToken cancellationToken = default)
    {
        // The query supplies the archive bytes, content type and file name.
        var result = await Mediator.Send(
            new Application.Features.Templates.Queries.DownloadTemplateZip.DownloadTemplateZipQuery(id, CurrentUserId),
            cancellationToken);
        // Streams the archive as an attachment named result.FileName.
        return File(result.Content, result.ContentType, result.FileName);
    }

    /// <summary>
    /// Xóa file .docx khỏi template.
    /// </summary>
    [HttpDelete("{id:guid}/files/{fileId:guid}")]
    [ProducesResponseType(204)]
    [ProducesResponseType(401)]
    [ProducesResponseType(404)]
    public async Task<IActionResult> DeleteFile(
        Guid id,
        Guid fileId,
        CancellationToken cancellationToken = default)
    {
        // Only the template id, the file id and the caller are sent; no cleanup options exist
        // here, unlike RemoveField.
        await Mediator.Send(
            new Application.Features.Templates.Commands.DeleteTemplateFile.DeleteTemplateFileCommand(id, fileId, CurrentUserId),
            cancellationToken);
        return NoContent();
    }

    /// <summary>
    /// Runs an extraction on the template. Mode (a number): Markup, Candidate (default, extract
    /// candidates), ColoredText, Ai, Both.
    /// </summary>
    [HttpPost("{id:guid}/analyze")]
    [ProducesResponseType(typeof(Application.DTOs.Jobs.JobDto), 200)]
    [ProducesResponseType(401)]
    [ProducesResponseType(404)]
    public async Task<IActionResult> Analyze(
        Guid id,
        [FromBody] AnalyzeTemplateRequest? request = null,
        CancellationToken cancellationToken = default)
    {
        // A request with no body falls back to AnalyzeMode.Candidate, and a body that omits Mode gets
        // the same value from AnalyzeTemplateRequest's initializer.
        var mode = request?.Mode ?? Application.Features.Templates.Commands.AnalyzeTemplate.AnalyzeMode.Candidate;
        // The resolved mode goes into AnalyzeTemplateCommand together with the template id and the
        // caller.
        var job = await Mediator.Send(
            new Application.Features.Templates.Commands.AnalyzeTemplate.AnalyzeTemplateCommand(id, CurrentUserId, mode),
            cancellationToken);
        // Returns the JobDto from the command as 200.
        return Ok(job);
    }

    /// <summary>
    /// Tải file Excel mẫu định dạng chuẩn — dùng để tạo nhiều tài liệu cùng lúc.
    /// </summary>
    [HttpGet("{id:guid}/excel-template")]
    [ProducesResponseType(typeof(FileResult), 200)]
    [ProducesResponseType(401)]
    [ProducesResponseType(404)]
    public async Task<IActionResult> DownloadExcelTemplate(Guid id, CancellationToken cancellationToken = default)
    {
        // The query returns the workbook bytes and the file name.
        var result = await Mediator.Send(
            new Application.Features.Templates.Queries.GenerateExcelTemplate.GenerateExcelTemplateQuery(id, CurrentUserId),
            cancellationToken);
        // The content type is fixed to the .xlsx spreadsheet type; only the content and the name
        // come from the handler.
        return File(
            result.Content,
            "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
            result.FileName);
    }

    /// <summary>
    /// Đọc file Excel đã điền và tạo nhiều tài liệu cùng lúc từ template.
    /// </summary>
    [HttpPost("{id:guid}/bulk-create")]
    [ProducesResponseType(typeof(Application.Features.Templates.Commands.BulkCreateDocuments.BulkCreateDocumentsResult), 200)]
    [ProducesResponseType(400)]
    [ProducesResponseType(401)]
    [ProducesResponseType(404)]
    public async Task<IActionResult> BulkCreate(
        Guid id,
        [FromForm] IFormFile file,
        CancellationToken cancellationToken = default)
    {
        // Only emptiness is checked; neither the extension nor the content type is tested, despite
        // the .xlsx wording of the message.
        if (file == null || file.Length == 0)
            return BadRequest("A non-empty .xlsx file is required.");

        // Only the stream is forwarded; the uploaded file name and content type are not passed to
        // the command.
        var result = await Mediator.Send(
            new Application.Features.Templates.Commands.BulkCreateDocuments.BulkCreateDocumentsCommand(
                id, CurrentUserId, file.OpenReadStream()),
            cancellationToken);
        // Returns the BulkCreateDocumentsResult as the 200 body.
        return Ok(result);
    }

    /// <summary>
    /// Bulk-promote all candidates sang Fields. Trả về số trường đã duyệt.
    /// </summary>
    [HttpPost("{id:guid}/commit")]
    [ProducesResponseType(typeof(int), 200)]
    [ProducesResponseType(400)]
    [ProducesResponseType(401)]
    [ProducesResponseType(404)]
    [ProducesResponseType(422)]
    public async Task<IActionResult> CommitCandidates(Guid id, CancellationToken cancellationToken = default)
    {
        // The command replies with a count, so the body is a bare number such as 5 rather than an
        // object.
        var committed = await Mediator.Send(
            new Application.Features.Templates.Commands.CommitTemplate.CommitTemplateCommand(id, CurrentUserId),
            cancellationToken);
        return Ok(committed);
    }

    /// <summary>
    /// Hoàn thiện template: chèn ContentControls cho các trường đã duyệt.
    /// </summary>
    [HttpPost("{id:guid}/finalize")]
    [ProducesResponseType(typeof(Application.DTOs.Templates.TemplateDto), 200)]
    [ProducesResponseType(401)]
    [ProducesResponseType(404)]
    [ProducesResponseType(409)]
    public async Task<IActionResult> Finalize(Guid id, CancellationToken cancellationToken = default)
    {
        // Sends only the template id and the caller; the reply is returned as a TemplateDto.
        var result = await Mediator.Send(
            new Application.Features.Templates.Commands.FinalizeTemplate.FinalizeTemplateCommand(id, CurrentUserId),
            cancellationToken);
        return Ok(result);
    }

    /// <summary>
    /// Single-file mapping preview for key renaming. Nothing persisted.
    /// Returns 404 when the machine key edition is enabled.
    /// </summary>
    [HttpPost("{id:guid}/files/{fileId:guid}/normalize-preview")]
    [ProducesResponseType(typeof(Application.DTOs.Templates.NormalizePreviewResult), 200)]
    [ProducesResponseType(401)]
    [ProducesResponseType(404)]
    [ProducesResponseType(422)]
    public async Task<IActionResult> NormalizePreview(
        Guid id, Guid fileId,
        [FromServices] Application.Common.Interfaces.IMachineKeyService machineKeyService,
        CancellationToken cancellationToken = default)
    {
        // When IsEditionEnabled is true, the action answers 404 before any query is sent, so the
        // endpoint looks absent. The service is injected per call through FromServices instead of
        // through the constructor.
        if (machineKeyService.IsEditionEnabled) return NotFound();
        // Only reached when edition is disabled; the preview query receives the template, the file
        // and the caller.
        var result = await Mediator.Send(
            new Application.Features.Templates.Queries.NormalizePreview.NormalizePreviewQuery(id, fileId, CurrentUserId),
            cancellationToken);
        return Ok(result);
    }

    /// <summary>
    /// Apply user-confirmed mappings to a single file.
    /// </summary>
    [HttpPost("{id:guid}/files/{fileId:guid}/apply-normalization")]
    [ProducesResponseType(typeof(Application.DTOs.Templates.ApplyNormalizationResult), 200)]
    [ProducesResponseType(400)]
    [ProducesResponseType(401)]
    [ProducesResponseType(404)]
    [ProducesResponseType(422)]
    public async Task<IActionResult> ApplyNormalization(
        Guid id, Guid fileId,
        [FromBody] List<Application.DTOs.Templates.NormalizeMappingItem> mappings,
        CancellationToken cancellationToken = default)
    {
        // The mapping list is forwarded exactly as bound from the body; an empty or missing list
        // is not rejected in this action.
        var result = await Mediator.Send(
            new Application.Features.Templates.Commands.ApplyNormalization.ApplyNormalizationCommand(
                id, fileId, CurrentUserId, mappings),
            cancellationToken);
        return Ok(result);
    }

    /// <summary>
    /// Preview undo. Returns updated history state (canUndo/canRedo + current html).
    /// </summary>
    [HttpPost("{id:guid}/preview/undo")]
    [ProducesResponseType(typeof(Application.DTOs.Templates.PreviewHistoryStateDto), 200)]
    [ProducesResponseType(401)]
    [ProducesResponseType(404)]
    public async Task<IActionResult> UndoPreview(Guid id, CancellationToken ct = default)
    {
        // Takes no body; the command carries only the template id and the caller, and it returns
        // the new history state.
        var result = await Mediator.Send(
            new Application.Features.Templates.Commands.UndoPreview.UndoPreviewCommand(id, CurrentUserId),
            ct);
        return Ok(result);
    }

    /// <summary>
    /// Preview redo: inverse of undo.
    /// </summary>
    [HttpPost("{id:guid}/preview/redo")]
    [ProducesResponseType(typeof(Application.DTOs.Templates.PreviewHistoryStateDto), 200)]
    [ProducesResponseType(401)]
    [ProducesResponseType(404)]
    public async Task<IActionResult> RedoPreview(Guid id, CancellationToken ct = default)
    {
        // Mirrors UndoPreview with the same inputs and the same response type.
        var result = await Mediator.Send(
            new Application.Features.Templates.Commands.RedoPreview.RedoPreviewCommand(id, CurrentUserId),
            ct);
        return Ok(result);
    }

    /// <summary>
    /// Read-only view of history state (current html + canUndo/canRedo).
    /// </summary>
    [HttpGet("{id:guid}/preview/history")]
    [ProducesResponseType(typeof(Application.DTOs.Templates.PreviewHistoryStateDto), 200)]
    [ProducesResponseType(401)]
    [ProducesResponseType(404)]
    public async Task<IActionResult> GetPreviewHistory(Guid id, CancellationToken ct = default)
    {
        // Read with GET, while undo and redo use POST; the query carries only the template id and
        // the caller.
        var result = await Mediator.Send(
            new Application.Features.Templates.Queries.GetPreviewHistoryState.GetPreviewHistoryStateQuery(id, CurrentUserId),
            ct);
        return Ok(result);
    }
}

/// <summary>
/// Analyze request — chọn extraction mode (Candidate by default).
/// </summary>
public class AnalyzeTemplateRequest
{
    /// <summary>
    /// The default is Candidate, so a JSON body without "mode" behaves like no body at all.
    /// </summary>
    public Application.Features.Templates.Commands.AnalyzeTemplate.AnalyzeMode Mode { get; set; }
        = Application.Features.Templates.Commands.AnalyzeTemplate.AnalyzeMode.Candidate;
}
