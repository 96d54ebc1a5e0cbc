/*
 * Serves files under the web root's outputs folder to authenticated callers. The catch-all route
 * path is normalized and rejected if it contains ".." or lacks the outputs/ prefix. It is then
 * resolved to a full path and checked again against the resolved outputs directory before being
 * streamed.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.StaticFiles;
using MeldaRo.Domain.Interfaces.Services;

namespace MeldaRo.API.Controllers;

[ApiController]
[Route("api/files")]
[Authorize]
public class FilesController : ControllerBase
{
    private const string DefaultContentType = "application/octet-stream";

    private static readonly FileExtensionContentTypeProvider ContentTypeProvider = new();

    private readonly IWebRootPathProvider _webRootProvider;

    public FilesController(IWebRootPathProvider webRootProvider)
    {
        _webRootProvider = webRootProvider;
    }

    /// <summary>
    /// The double-asterisk catch-all lets filePath span several segments, such as
    /// outputs/reports/a.pdf.
    /// </summary>
    [HttpGet("{**filePath}")]
    [ProducesResponseType(typeof(FileResult), 200)]
    [ProducesResponseType(400)]
    [ProducesResponseType(401)]
    [ProducesResponseType(404)]
    public IActionResult DownloadFile([FromRoute] string filePath)
    {
        if (string.IsNullOrEmpty(filePath))
            return BadRequest("File path is required.");

        // Belt-and-braces traversal guard.
        string normalized = filePath.Replace('\\', '/').TrimStart('/');
        // Any occurrence is refused, including one inside a name such as a..b.
        if (normalized.Contains(".."))
            return BadRequest("Invalid file path.");

        // Restrict serving to the outputs/ prefix.
        if (!normalized.StartsWith("outputs/", StringComparison.OrdinalIgnoreCase))
            return BadRequest("Access denied to this path.");

        string webRoot = _webRootProvider.WebRootPath;

        string combined = Path.GetFullPath(
            Path.Combine(webRoot, normalized.Replace('/', Path.DirectorySeparatorChar)));

        // Defence-in-depth: confirm the resolved path still sits under the outputs directory.
        string outputsDir = Path.GetFullPath(Path.Combine(webRoot, "outputs"));
        // Appending the separator keeps a sibling such as outputs2 from passing a plain prefix
        // test against outputs.
        if (!combined.StartsWith(outputsDir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            && !combined.Equals(outputsDir, StringComparison.OrdinalIgnoreCase))
            return BadRequest("Access denied to this path.");

        if (!System.IO.File.Exists(combined))
            return NotFound();

        string fileName = Path.GetFileName(combined);
        // Unknown extensions, such as .xyz, fall back to the octet-stream default, and the file
        // name becomes the download name.
        if (!ContentTypeProvider.TryGetContentType(fileName, out string? contentType))
            contentType = DefaultContentType;

        return PhysicalFile(combined, contentType, fileName);
    }
}
