/*
 * Stores one tax-rate breakdown of an invoice header, with the rate, taxable amount, tax amount
 * and an optional code.
 */
namespace DalraTec.Domain.Entities;

public class InvoiceTax : BaseEntity
{
    public long InvoiceHeaderId { get; set; }
    public decimal TaxRate { get; set; }
    public decimal TaxableAmount { get; set; }
    public decimal TaxAmount { get; set; }
    public string? TaxCode { get; set; }
    public InvoiceHeader InvoiceHeader { get; set; } = null!;
}
