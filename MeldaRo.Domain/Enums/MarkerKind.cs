namespace MeldaRo.Domain.Enums;

/// <summary>
/// Lists the kinds of marker; Marker comes first and is therefore the default zero value.
/// </summary>
public enum MarkerKind
{
    Marker,
    Highlight,
    Color,
    Underline,
    Dotline,
    Bracket,
    DateVnComposite
}
