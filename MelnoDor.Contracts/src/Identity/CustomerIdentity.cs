/*
 * Pairs a customer ID with an optional email address.
 */
namespace MelnoDor.Contracts.Identity;

public sealed record CustomerIdentity(string CustomerId, string? Email = null)
{
    public bool HasEmail => !string.IsNullOrWhiteSpace(Email) && Email.Contains('@');
    /// <summary>
    /// Empty unless HasEmail holds; otherwise the email is trimmed and lowercased.
    /// </summary>
    public string NormalizedEmail => HasEmail ? Email!.Trim().ToLowerInvariant() : string.Empty;
}
