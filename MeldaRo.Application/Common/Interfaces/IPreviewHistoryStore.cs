using MeldaRo.Application.Common.Models;

namespace MeldaRo.Application.Common.Interfaces;

/// <summary>
/// Undo and redo stacks of template snapshots, per template.
/// </summary>
public interface IPreviewHistoryStore
{
    void PushUndo(Guid templateId, TemplateSnapshot before);
    TemplateSnapshot? PopUndo(Guid templateId, TemplateSnapshot current);
    TemplateSnapshot? PopRedo(Guid templateId, TemplateSnapshot current);
    (bool CanUndo, bool CanRedo) GetState(Guid templateId);
    void Clear(Guid templateId);
}
