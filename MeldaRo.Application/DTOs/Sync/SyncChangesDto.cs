/*
 * Bundles templates and documents for a sync response, stamped with a server time; both lists
 * start empty rather than null.
 */
using MeldaRo.Application.DTOs.Documents;
using MeldaRo.Application.DTOs.Templates;
using System;
using System.Collections.Generic;

namespace MeldaRo.Application.DTOs.Sync;

public class SyncChangesDto
{
    public DateTime ServerTime { get; set; }
    public List<TemplateDto> Templates { get; set; } = new();
    public List<DocumentDto> Documents { get; set; } = new();
}
