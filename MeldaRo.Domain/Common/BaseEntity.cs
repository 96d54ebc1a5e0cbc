/*
 * Gives every entity a new random Guid and UTC creation and update times when it is constructed;
 * only subclasses can replace the Id.
 */
namespace MeldaRo.Domain.Common;

public abstract class BaseEntity
{
    public Guid Id { get; protected set; } = Guid.NewGuid();
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
