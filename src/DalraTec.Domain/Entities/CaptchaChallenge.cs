/*
 * Holds one captcha: its id, the image as bytes or Base64 text, the user's answer, used and
 * expired flags, the expiry time and the session id.
 */
namespace DalraTec.Domain.Entities;

public class CaptchaChallenge : BaseEntity
{
    public string CaptchaId { get; set; } = string.Empty;
    public byte[]? CaptchaImage { get; set; }
    public string? CaptchaImageBase64 { get; set; }
    public string? UserInput { get; set; }
    public bool IsUsed { get; set; }
    public bool IsExpired { get; set; }
    public DateTime? ExpiresAt { get; set; }
    public string? SessionId { get; set; }
}
