/*
 * Stores one numbered item line of an invoice header, with quantity, unit price, amount, optional
 * tax and discount values and a promotion flag.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace DalraTec.Domain.Entities;

public class InvoiceLine : BaseEntity
{
    public long InvoiceHeaderId { get; set; }
    public int LineNumber { get; set; }
    public string? ItemCode { get; set; }
    public string ItemName { get; set; } = string.Empty;
    public string? Unit { get; set; }
    public decimal Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal Amount { get; set; }
    public decimal? TaxRate { get; set; }
    public decimal? TaxAmount { get; set; }
    public decimal? AmountAfterTax { get; set; }
    public decimal? DiscountRate { get; set; }
    public decimal? DiscountAmount { get; set; }
    /// <summary>Dòng chi tiết &lt;AdjustmentType&gt; từ GDT (1/5: chính; 3: điều chỉnh).</summary>
    [NotMapped]
    public int? GdtLineNature { get; set; }
    public string? Notes { get; set; }
    public bool IsPromotion { get; set; }
    public InvoiceHeader InvoiceHeader { get; set; } = null!;
}
