/*
 * Pairs an exported content stream with a suggested download file name.
 */
using System.IO;

namespace MeldaRo.Application.Templates;

public sealed record PackagedExport(Stream Content, string SuggestedFileName);
