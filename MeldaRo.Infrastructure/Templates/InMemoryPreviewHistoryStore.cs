/*
 * Keeps undo and redo snapshot lists per template id in memory, with one lock serialising every
 * operation across all templates. Each list holds its newest snapshot at the front and drops its
 * oldest from the back once it is full. Popping from one list moves the caller's current snapshot
 * onto the other, so callers must pass the state they are leaving.
 */
using MeldaRo.Application.Common.Interfaces;
using MeldaRo.Application.Common.Models;

namespace MeldaRo.Infrastructure.Templates;

/// <summary>Lưu undo/redo trong bộ nhớ theo templateId. Restart → undo biến mất (chấp nhận V1).</summary>
internal sealed class InMemoryPreviewHistoryStore : IPreviewHistoryStore
{
    /// <summary>
    /// Per-list cap: with 20 entries already stored, adding a 21st removes the oldest (last) first,
    /// so the count stays at 20.
    /// </summary>
    private const int MaxDepth = 20;

    /// <summary>
    /// Value tuples of reference-type lists, so changes made through a tuple read from the
    /// dictionary reach the stored lists.
    /// </summary>
    private readonly Dictionary<Guid, (LinkedList<TemplateSnapshot> Undo, LinkedList<TemplateSnapshot> Redo)> _store = new();
    private readonly object _lock = new();

    public void PushUndo(Guid templateId, TemplateSnapshot before)
    {
        lock (_lock)
        {
            var (undo, redo) = GetOrCreate(templateId);
            if (undo.Count >= MaxDepth) undo.RemoveLast();
            undo.AddFirst(before);
            redo.Clear(); // nhánh mới → xóa redo
        }
    }

    public TemplateSnapshot? PopUndo(Guid templateId, TemplateSnapshot current)
    {
        lock (_lock)
        {
            // An unknown template or an empty undo list returns null and leaves redo untouched.
            // Otherwise the caller's current snapshot goes to the redo front, where PopRedo
            // returns it next.
            if (!_store.TryGetValue(templateId, out var s) || s.Undo.Count == 0) return null;
            var snap = s.Undo.First!.Value;
            s.Undo.RemoveFirst();
            if (s.Redo.Count >= MaxDepth) s.Redo.RemoveLast();
            s.Redo.AddFirst(current);
            return snap;
        }
    }

    public TemplateSnapshot? PopRedo(Guid templateId, TemplateSnapshot current)
    {
        lock (_lock)
        {
            // Mirrors PopUndo. The state being left goes back onto the undo front, so alternating
            // undo and redo moves the same snapshots between the two lists.
            if (!_store.TryGetValue(templateId, out var s) || s.Redo.Count == 0) return null;
            var snap = s.Redo.First!.Value;
            s.Redo.RemoveFirst();
            if (s.Undo.Count >= MaxDepth) s.Undo.RemoveLast();
            s.Undo.AddFirst(current);
            return snap;
        }
    }

    public (bool CanUndo, bool CanRedo) GetState(Guid templateId)
    {
        lock (_lock)
        {
            if (!_store.TryGetValue(templateId, out var s)) return (false, false);
            return (s.Undo.Count > 0, s.Redo.Count > 0);
        }
    }

    public void Clear(Guid templateId)
    {
        // Drops both lists. GetState then reports (false, false), and the next PushUndo starts
        // from empty lists.
        lock (_lock) _store.Remove(templateId);
    }

    /// <summary>
    /// Callers already hold _lock. The new empty pair is stored before it is returned, so the
    /// caller's writes persist.
    /// </summary>
    private (LinkedList<TemplateSnapshot> Undo, LinkedList<TemplateSnapshot> Redo) GetOrCreate(Guid templateId)
    {
        if (!_store.TryGetValue(templateId, out var s))
        {
            s = (new(), new());
            _store[templateId] = s;
        }
        return s;
    }
}
