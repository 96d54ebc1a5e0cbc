/*
 * Adds optional creator and updater identifiers to the identity and timestamps that BaseEntity
 * provides.
 */
namespace MeldaRo.Domain.Common;

public abstract class AuditableEntity : BaseEntity
{
    public string? CreatedBy { get; set; }
    public string? UpdatedBy { get; set; }
}
