// Stand-in for Clippit's Xhtml names (Clippit cannot be had here): only the XHTML namespace and
// the img element name, which is what MeldaRo uses. Other XHTML names are not declared.
using System.Xml.Linq;

namespace Clippit;

public static class Xhtml
{
    public static readonly XNamespace xhtml = "http://www.w3.org/1999/xhtml";
    public static readonly XName img = xhtml + "img";
}
