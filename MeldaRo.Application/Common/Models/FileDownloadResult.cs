/*
 * A stream, its content type and the file name to offer when sending a file.
 */
namespace MeldaRo.Application.Common.Models;

public sealed record FileDownloadResult(Stream Content, string ContentType, string FileName);
