/*
 * Captcha-based login contract: get or refresh a captcha, pass its input and optional session id
 * to LoginAsync to get an AuthSession, then validate, refresh or log out that session.
 */
using DalraTec.Domain.Entities;

namespace DalraTec.Domain.Interfaces;

public interface IAuthService
{
    Task<CaptchaChallenge> GetCaptchaAsync(CancellationToken ct = default);
    Task<CaptchaChallenge> RefreshCaptchaAsync(string? currentSessionId = null, CancellationToken ct = default);
    Task<AuthSession> LoginAsync(string username, string password, string captchaInput, string? captchaSessionId = null, string? taxCode = null, CancellationToken ct = default);
    Task<bool> ValidateSessionAsync(AuthSession session, CancellationToken ct = default);
    Task<AuthSession> RefreshSessionAsync(AuthSession session, CancellationToken ct = default);
    Task LogoutAsync(AuthSession session, CancellationToken ct = default);
}
