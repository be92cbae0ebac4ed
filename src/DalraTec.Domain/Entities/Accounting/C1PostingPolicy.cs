namespace DalraTec.Domain.Entities.Accounting;

/// <summary>
/// Quy tắc hạch toán cho chứng từ C1.
/// </summary>
public static class C1PostingPolicy
{
    /// <summary>
    /// Trả về true nếu tài khoản phân bổ (642/5113) chỉ là tài khoản tuỳ chọn (chứ không bắt buộc) 
    /// theo quy tắc linh hoạt của C1.
    /// </summary>
    public static bool IsOptional(string? account)
    {
        // Null becomes empty and surrounding spaces are dropped, so " 642" still matches while
        // null or blank input returns false.
        account = account?.Trim() ?? string.Empty;
        return account.StartsWith("642", StringComparison.OrdinalIgnoreCase) || 
               account.StartsWith("5113", StringComparison.OrdinalIgnoreCase);
    }
}
