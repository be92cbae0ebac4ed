using System.ComponentModel.DataAnnotations.Schema;
using DalraTec.Domain.Enums;

namespace DalraTec.Domain.Entities;

public class InvoiceHeader : BaseEntity
{
    /// <summary>
    /// Tên người mua dùng cho HĐ bán ra khi người mua không lấy hóa đơn.
    /// </summary>
    public const string RetailNoInvoiceBuyerName = "Người mua không lấy hóa đơn";

    public long InvoiceRawId { get; set; }
    public long SyncJobId { get; set; }
    public InvoiceDirection Direction { get; set; }
    public string? InvoiceUuid { get; set; }
    public string? InvoiceNumber { get; set; }
    public string? InvoiceSymbol { get; set; }
    public string? InvoiceSeries { get; set; }
    /// <summary>
    /// Non-nullable here although InvoiceRaw.InvoiceDate is nullable, so parsing must supply a
    /// date.
    /// </summary>
    public DateTime InvoiceDate { get; set; }
    public string? InvoiceType { get; set; }
    public string? TemplateCode { get; set; }
    public decimal TotalAmountBeforeTax { get; set; }
    public decimal TotalTaxAmount { get; set; }
    public decimal TotalAmount { get; set; }
    public decimal? DiscountAmount { get; set; }
    public string? CurrencyCode { get; set; }
    public decimal? ExchangeRate { get; set; }
    public string? PaymentMethod { get; set; }
    public string? PaymentStatus { get; set; }
    public InvoiceStatus Status { get; set; }
    public string? ErrorCode { get; set; }
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Hiện tại theo GDT: từ trường nullable status (chữ hoa, trim) hoặc thuộc tính &lt;status&gt; trên mã trạng thái HĐĐT (query GDT).
    /// </summary>
    public string? GdtInvoiceStatusText { get; set; }
    /// <summary>
    /// Lần ghi nhận trước gần nhất theo nhánh GDT.
    /// </summary>
    public string? GdtInvoiceStatusPreviousText { get; set; }
    public DateTime? GdtInvoiceStatusChangedAt { get; set; }
    /// <summary>Thời điểm người dùng đã xem thay đổi trạng thái GDT.</summary>
    public DateTime? GdtInvoiceStatusAcknowledgedAt { get; set; }

    public string? Notes { get; set; }
    public string? SourceSystem { get; set; }
    public string? Checksum { get; set; }
    public InvoiceRaw InvoiceRaw { get; set; } = null!;
    public InvoiceBuyer? Buyer { get; set; }
    public InvoiceSeller? Seller { get; set; }
    public ICollection<InvoiceLine>? Lines { get; set; }
    public ICollection<InvoiceTax>? Taxes { get; set; }

    /// <summary>
    /// False when Lines is null or not loaded, as well as when it is empty.
    /// </summary>
    [NotMapped]
    public bool HasDetails => Lines is { Count: > 0 };

    /// <summary>
    /// True khi trạng thái GDT hiện tại khác lần ghi nhận trước.
    /// </summary>
    [NotMapped]
    public bool HasGdtInvoiceStatusChanged
    {
        // False when no previous status exists, so a first recorded status never counts as a
        // change. The comparison trims and ignores case, e.g. "X " and "x" count as unchanged.
        get =>
            !string.IsNullOrWhiteSpace(GdtInvoiceStatusPreviousText)
            && !string.Equals(
                GdtInvoiceStatusText?.Trim(),
                GdtInvoiceStatusPreviousText?.Trim(),
                StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Tên người mua hiển thị; HĐ bán ra không có tên người mua thì dùng
    /// <see cref="RetailNoInvoiceBuyerName"/>.
    /// </summary>
    [NotMapped]
    public string BuyerDisplayName
    {
        get
        {
            // Buyer may be null. An empty or whitespace name then falls through to the sales
            // check.
            var chosen = Buyer?.DisplayName ?? string.Empty;
            if (string.IsNullOrWhiteSpace(chosen)
                && Direction == InvoiceDirection.Sales)
            {
                // Only sales get the fixed label. Purchase invoices keep the empty name.
                return RetailNoInvoiceBuyerName;
            }

            return chosen;
        }
    }
}
