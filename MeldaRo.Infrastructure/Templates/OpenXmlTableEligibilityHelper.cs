using System.Text.RegularExpressions;
using DocumentFormat.OpenXml.Wordprocessing;

namespace MeldaRo.Infrastructure.Templates;

/// <summary>
/// OpenXML-specific table eligibility helpers for TemplateFormService.
/// </summary>
internal static class OpenXmlTableEligibilityHelper
{
    /// <summary>
    /// A table nested in another table is Unsafe. Otherwise walks the
    /// table's own rows and cells: any <c>w:hMerge</c> or <c>w:vMerge</c>
    /// or row-cell-count mismatch marks the whole table Unsafe. Clean
    /// tables with any markers get Markers, else Eligible.
    /// </summary>
    internal static char ComputeFlag(Table table)
    {
        // Any enclosing table, however deep, marks this one Unsafe, whatever its own layout is.
        var parentTable = table.Ancestors<Table>().FirstOrDefault();
        if (parentTable is not null)
        {
            return 'U';
        }

        // -1 means no row has been seen yet; the first row sets the cell count that every later
        // row must match, e.g. rows with 3, 3, 2 cells return Unsafe.
        var expected = -1;
        foreach (var row in table.Elements<TableRow>())
        {
            var cellCount = row.Elements<TableCell>().Count();
            if (expected < 0)
            {
                expected = cellCount;
            }
            if (cellCount != expected)
            {
                return 'U';
            }

            foreach (var cell in row.Elements<TableCell>())
            {
                var tcpr = cell.TableCellProperties;
                // The mere presence of either merge element counts, whatever its value.
                if (tcpr?.HorizontalMerge is not null || tcpr?.VerticalMerge is not null)
                {
                    return 'U';
                }
            }
        }

        // Marker scanning runs only after the structure checks pass, so an Unsafe table is never
        // reported as M.
        return HasMarkers(table) ? 'M' : 'E';
    }

    /// <summary>
    /// True when the table lives in the document body —
    /// with a Body somewhere up the chain and not inside a
    /// Header or Footer.
    /// </summary>
    internal static bool IsBodyTable(Table table)
    {
        return table.Ancestors<Body>().Any()
            && !table.Ancestors<Header>().Any()
            && !table.Ancestors<Footer>().Any();
    }

    /// <summary>
    /// Scans every paragraph under the table for the same
    /// <c>MarkerSyntax.Regex</c> the in-DOCX scan uses.
    /// </summary>
    internal static bool HasMarkers(Table table)
    {
        foreach (var paragraph in table.Descendants<Paragraph>())
        {
            // Only Text atoms are joined, so a marker split across runs by tabs or breaks is still
            // matched as contiguous text.
            var text = string.Concat(paragraph.Elements<Run>()
                .SelectMany(r => r.Elements<DocumentFormat.OpenXml.Wordprocessing.Text>()
                    .Select(t => t.Text)));
            if (MarkerSyntax.Regex.IsMatch(text))
            {
                return true;
            }
        }
        return false;
    }
}
