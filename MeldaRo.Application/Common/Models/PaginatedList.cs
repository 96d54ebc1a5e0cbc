namespace MeldaRo.Application.Common.Models;

/// <summary>
/// One page of a list, with the paging figures the client needs.
/// </summary>
public class PaginatedList<T>
{
    public List<T> Items { get; }
    public int Page { get; }
    public int Limit { get; }
    public int TotalCount { get; }
    public int TotalPages { get; }

    public PaginatedList(List<T> items, int totalCount, int page, int limit)
    {
        Items = items;
        TotalCount = totalCount;
        Page = page;
        Limit = limit;
        TotalPages = limit > 0 ? (int)Math.Ceiling(totalCount / (double)limit) : 0;
    }

    public static PaginatedList<T> Create(List<T> items, int totalCount, int page, int limit)
        => new(items, totalCount, page, limit);
}
