using System.ComponentModel.DataAnnotations.Schema;
using DalraTec.Domain.Enums;

namespace DalraTec.Domain.Entities;

public class CompanyProfile : BaseEntity
{
    private string? _companyKey;

    public string CompanyName { get; set; } = string.Empty;
    public string TaxCode { get; set; } = string.Empty;
    public string EvbevoFolderName { get; set; } = string.Empty;

    /// <summary>
    /// Khóa công ty dùng cho SptkqtInvoices UniqueIndex (Company, ID).
    /// Không lưu riêng trong CompanyProfile — dùng giá trị gán lúc chạy, fallback EvbevoFolderName.
    /// </summary>
    [NotMapped]
    public string CompanyKey
    {
        // A null or empty assigned key falls back to EvbevoFolderName. For example, an unset key
        // with folder "ABC" reads "ABC".
        get => !string.IsNullOrEmpty(_companyKey) ? _companyKey : EvbevoFolderName;
        set => _companyKey = value;
    }

    /// <summary>Runtime-only; banner không kỳ vọng cấu hình công ty qua app.</summary>
    [NotMapped]
    public EvbevoVersion? EvbevoVersion { get; set; }

    /// <summary>
    /// Runtime-only like EvbevoVersion, so the value is lost when the profile is reloaded.
    /// </summary>
    [NotMapped]
    public string? EvbevoVersionLabel { get; set; }

    public string? GdtPassword { get; set; }
    public string GdtUsername { get; set; } = string.Empty;
    /// <summary>
    /// New profiles start active.
    /// </summary>
    public bool IsActive { get; set; } = true;
    public string? CurrentJwtToken { get; set; }
    /// <summary>SHA-256 của token lúc xác thực lần cuối; khác thì xóa companyLogin khi liệt kê hóa đơn.</summary>
    public string? GdtTokenBindingHash { get; set; }
    public DateTime? TokenExpiresAt { get; set; }
    public DateTime? LastLoginAt { get; set; }
    public CompanyLoginStatus LoginStatus { get; set; }
    public string? Notes { get; set; }
}
