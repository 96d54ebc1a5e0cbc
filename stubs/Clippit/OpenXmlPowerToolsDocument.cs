// Stand-in for Clippit's OpenXmlPowerToolsDocument and WmlDocument (Clippit cannot be had here).
// It only holds a file name and the package bytes, which is all MeldaRo reads back
// (DocumentByteArray). It does not check that the bytes are a valid package; the code that
// opens them (DocumentBuilder, WmlToHtmlConverter) does.
namespace Clippit
{
    public class OpenXmlPowerToolsDocument
    {
        protected OpenXmlPowerToolsDocument(string fileName, byte[] byteArray)
        {
            ArgumentNullException.ThrowIfNull(byteArray);
            FileName = fileName ?? string.Empty;
            DocumentByteArray = byteArray;
        }

        /// <summary>The package bytes (a .docx).</summary>
        public byte[] DocumentByteArray { get; }

        internal string FileName { get; }
    }
}

namespace Clippit.Word
{
    /// <summary>A WordprocessingML (.docx) package held as bytes.</summary>
    public class WmlDocument : OpenXmlPowerToolsDocument
    {
        public WmlDocument(string fileName, byte[] byteArray) : base(fileName, byteArray) { }
    }
}
