namespace DalraTec.Domain.Entities.Accounting;

/// <summary>Chứng từ đi kèm (phiếu bán/mua) gắn với một HĐ mua vào; không bắt buộc.</summary>
public sealed record PurchaseReceipt(string Number, DateOnly? Date, string Name, string Address)
{
    public static PurchaseReceipt Empty { get; } = new(string.Empty, null, string.Empty, string.Empty);

    /// <summary>
    /// Emptiness depends only on Number. A receipt with a date and name but a blank number still
    /// counts as empty.
    /// </summary>
    public bool IsEmpty => string.IsNullOrWhiteSpace(Number);

    public string Display => IsEmpty ? string.Empty : Number;
}
