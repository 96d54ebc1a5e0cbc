/*
 * Lists payment order states; Pending is the zero value and therefore the default.
 */
namespace MeldaRo.Domain.Enums;

public enum PaymentOrderStatus
{
    Pending,
    Approved,
    Rejected,
    Expired,
    Cancelled
}
