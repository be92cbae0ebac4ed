/*
 * Stores a login session for a username, with an optional token, refresh token, cookie text,
 * expiry and last-use times, a status and an error message; Username is the only non-nullable
 * string.
 */
using DalraTec.Domain.Enums;

namespace DalraTec.Domain.Entities;

public class AuthSession : BaseEntity
{
    public string Username { get; set; } = string.Empty;
    public string? TaxCode { get; set; }
    public string? Token { get; set; }
    public string? RefreshToken { get; set; }
    public string? SessionCookies { get; set; }
    public DateTime? ExpiresAt { get; set; }
    public AuthSessionStatus Status { get; set; }
    public string? SourceSystem { get; set; }
    public string? ErrorMessage { get; set; }
    public DateTime? LastUsedAt { get; set; }
}
