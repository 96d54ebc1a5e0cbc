namespace MeldaRo.Domain.Enums;

/// <summary>
/// Tells ordinary users apart from admins; a new User entity starts with the User role.
/// </summary>
public enum UserRole
{
    User,
    Admin
}
