namespace MeldaRo.Infrastructure.Templates;

/// <summary>
/// Identifies which story part a <see cref="FieldPath"/> belongs to within a .docx.
/// Discriminates the Clippit header/footer variants — each needs its own XML root
/// (&lt;w:hdr&gt; / &lt;w:ftr&gt;) and relationship path, distinct from the body's &lt;w:document&gt;.
/// </summary>
internal enum DocxStoryKind
{
    /// <summary>
    /// The main document part, the only story not held in a separate header or footer part.
    /// </summary>
    Body,
    HeaderEven,
    HeaderPrimary,
    HeaderFirst,
    FooterEven,
    FooterPrimary,
    FooterFirst,
}
