using MediatR;

namespace MeldaRo.Application.Features.Templates.Commands.ApplyFormatting;

/// <summary>
/// Applies inline formatting (bold / italic / underline / colors) to a text range inside one
/// specific template file. The range comes from an Inspector ribbon command: a paragraph index,
/// a character offset within that paragraph, a length, and the verbatim selected text echoed for
/// validation. Tri-state toggles and nullable colors follow the same conventions as
/// <see cref="MeldaRo.Application.Templates.ApplyFormatRequest"/>.
///
/// <para>Handler rules:</para>
/// <list type="bullet">
///   <item>
///     <term>400 BadRequest — stale offsets.</term>
///     <description>
///       Validated before any rewrite: the paragraph at <see cref="ParagraphIndex"/> must exist,
///       and the extracted plain-text slice at [<see cref="CharOffset"/>, end) must equal
///       <see cref="SelectedText"/> exactly (ordinal compare, no trimming, no normalization). On
///       mismatch the handler throws <see cref="MeldaRo.Application.Common.Exceptions.ValidationException"/>
///       — the document was edited since the frontend measured the offsets.
///     </description>
///   </item>
///   <item>
///     <term>409 Conflict — straddling a template-builder field range.</term>
///     <description>
///       The range must lie inside one run OR cover whole one-or-more runs. A range boundary
///       falling strictly inside a contiguous cluster of field-range runs (template-builder
///       highlighting) is rejected with an
///       <see cref="MeldaRo.Domain.Exceptions.OperationConflictException"/> naming the violated
///       invariant; the editor surfaces that text as a deep-link toast. A "contained-in-one-field"
///       range — wholly inside one run of a field range — is allowed.
///     </description>
///   </item>
///   <item>
///     <term>No merging.</term>
///     <description>Adjacent runs with identical formatting are left as-is.</description>
///   </item>
/// </list>
///
/// <para>History: the handler pushes the pre-state onto the undo stack via
/// <see cref="MeldaRo.Application.Common.Interfaces.ITemplateSnapshotService.CaptureAsync"/>
/// and <c>PushUndo(templateId, snapshot)</c> AFTER authorisation and locate resolution but BEFORE
/// any DB write and BEFORE the <c>.docx</c> rewrite, so a rewrite failure still leaves the history
/// coherent with what a client could observe.</para>
/// </summary>
/// <param name="TemplateId">The template package that owns the file being formatted.</param>
/// <param name="UserId">The current user — the command is scoped to this user's template.</param>
/// <param name="FileId">The specific template file being formatted; must belong to <paramref name="TemplateId"/>.</param>
/// <param name="ParagraphIndex">
/// Zero-based paragraph index in the file's document-ordered paragraph projection (the same
/// paragraph model the runs API and the editor OOXML bridge share). The body-ordered
/// projection is what the editor measures character offsets against.
/// </param>
/// <param name="CharOffset">
/// Zero-based character offset within the paragraph's <b>plain text</b> — the concatenation of
/// its runs in order, with control characters filtered per the paragraph-text invariant. This is
/// the same offset model <c>PromoteHighlightHandler</c> targets via <c>IMarkerRewriter.InsertMarker</c>.
/// </param>
/// <param name="Length">Number of characters to format. Must be &gt; 0 for this endpoint.</param>
/// <param name="SelectedText">
/// The exact selected substring, echoed back by the editor. Compared verbatim (ordinal) against
/// the range's measured plain text for stale-offset detection.
/// </param>
/// <param name="ToggleBold">
/// Tri-state bold directive. <c>null</c> leaves the existing <c>w:b</c> alone on every affected
/// run; <c>true</c> ensures it on every affected run; <c>false</c> removes it (or materialises an
/// explicit <c>&lt;w:b w:val="0"/&gt;</c> override when the paragraph style would otherwise
/// inline-bold the run).
/// </param>
/// <param name="ToggleItalic">Tri-state italic directive — same semantics as <paramref name="ToggleBold"/> on <c>w:i</c>.</param>
/// <param name="ToggleUnderline">Tri-state underline directive — same semantics as <paramref name="ToggleBold"/> on <c>w:u w:val="single"</c>.</param>
/// <param name="TextColor">
/// Text color directive. <c>null</c> leaves the existing <c>w:color</c> alone; a
/// <c>"#RRGGBB"</c> hex string sets it on every affected run; an empty string clears it.
/// </param>
/// <param name="HighlightColor">
/// Highlight directive. <c>null</c> leaves the existing <c>w:highlight</c> alone; a
/// <c>"#RRGGBB"</c> hex string collapses to the nearest named <c>ST_HighlightColor</c>; an empty
/// string clears it.
/// </param>
public record ApplyFormattingCommand(
    Guid TemplateId,
    Guid UserId,
    Guid FileId,
    int ParagraphIndex,
    int CharOffset,
    int Length,
    string SelectedText,
    bool? ToggleBold,
    bool? ToggleItalic,
    bool? ToggleUnderline,
    string? TextColor,
    string? HighlightColor)
    : IRequest;
