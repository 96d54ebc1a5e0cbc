namespace MeldaRo.Infrastructure.Templates;

/// <summary>
/// Pure helper for locating a run by rendered-text offset.
/// </summary>
internal static class RunOffsetHelper
{
    /// <summary>
    /// Returns the index of the run whose [start, end) range contains pos,
    /// or -1 when no run covers pos.
    /// </summary>
    public static int FindRunIndex(int[] starts, int[] ends, int pos)
    {
        // This is a linear scan and the first match wins, so overlapping ranges resolve to the
        // lower index; ends are exclusive, so a pos equal to the last end returns -1.
        for (int i = 0; i < starts.Length; i++)
        {
            if (pos >= starts[i] && pos < ends[i])
            {
                return i;
            }
        }
        return -1;
    }
}
