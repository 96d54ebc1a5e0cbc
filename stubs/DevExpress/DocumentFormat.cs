// Stand-in for DevExpress RichEdit's DocumentFormat (DevExpress cannot be had here): only the three
// formats MeldaRo names. OpenXml is .docx, Rtf is Rich Text, Doc is Word 97-2003 binary.
namespace DevExpress.XtraRichEdit;

public enum DocumentFormat
{
    OpenXml,
    Rtf,
    Doc,
}
