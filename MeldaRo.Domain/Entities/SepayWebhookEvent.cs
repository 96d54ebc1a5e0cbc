using MeldaRo.Domain.Common;

namespace MeldaRo.Domain.Entities;

public class SepayWebhookEvent : AuditableEntity
{
    /// <summary>
    /// Audit row for every incoming webhook call, whether or not it is authenticated. Its fields
    /// stay nullable so failed calls are still recorded.
    /// </summary>
    public Guid? SepayAccountId { get; set; }      // which SePay account fired the webhook (null if auth failed)
    public string? SepayTransactionId { get; set; } // transactionId from payload
    public string? ReferenceCode { get; set; }      // extracted SMK-XXXXXX, if found
    public long AmountVnd { get; set; }             // transferAmount from payload
    /// <summary>Outcome: "Approved", "AmountMismatch", "DuplicateTransaction", "UnknownRef", "BadAuth", "NoCode".</summary>
    public string Outcome { get; set; } = string.Empty;
    /// <summary>
    /// Stored verbatim, so an event can be re-examined after parsing rules change.
    /// </summary>
    public string RawPayload { get; set; } = string.Empty;  // full stringified JSON body
    public string? Content { get; set; }            // transferContent field (human-readable memo)
    /// <summary>
    /// Null for outcomes that matched no order.
    /// </summary>
    public Guid? MatchedOrderId { get; set; }       // set if Outcome = Approved or AmountMismatch
    public string? ErrorMessage { get; set; }       // diagnostic detail for any outcome
}
