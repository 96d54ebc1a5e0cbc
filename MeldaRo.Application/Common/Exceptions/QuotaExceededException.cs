namespace MeldaRo.Application.Common.Exceptions;

/// <summary>
/// A plan or balance allowance is used up (402); Code names which one.
/// </summary>
public class QuotaExceededException : Exception
{
    public string Code { get; }
    public int Used { get; }
    public int Limit { get; }

    public QuotaExceededException(string message, string code, int used, int limit)
        : base(message)
    {
        Code = code;
        Used = used;
        Limit = limit;
    }
}
