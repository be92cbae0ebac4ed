namespace DalraTec.Infrastructure.Accounting;

/// <summary>Classifies a sales ``Phương thức thanh toán`` into the sales debit account (1112 vs 1121).</summary>
public static class SalesPaymentClassifier
{
    /// <summary>True for bank-transfer labels (Chuyển khoản, CK), false for Tiền mặt/Cash/other.</summary>
    public static bool IsBankTransfer(string? paymentMethod)
    {
        if (string.IsNullOrWhiteSpace(paymentMethod))
        {
            return false;
        }

        // SanitizeToAscii folds diacritics, so Vietnamese labels like "Chuyển khoản" normalize to "CHUYENKHOAN".
        var normalized = C1CodeGenerator.SanitizeToAscii(paymentMethod);
        // "CK" must be the whole normalized label, while "CHUYENKHOAN" may appear anywhere; spaces
        // and dots are stripped, so "C.K." also matches.
        return normalized.Contains("CHUYENKHOAN", StringComparison.Ordinal) || normalized == "CK";
    }
}
