/*
 * Lists package kinds: free, credit pack or subscription; Free is the zero value.
 */
namespace MeldaRo.Domain.Enums;

public enum PackageKind
{
    Free,
    CreditPack,
    Subscription
}
