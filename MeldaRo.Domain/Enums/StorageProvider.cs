/*
 * Lists storage backends; Local is the only member and so also the default.
 */
namespace MeldaRo.Domain.Enums;

public enum StorageProvider
{
    Local
}
