/*
 * Stores the seller details of one invoice header, linked by InvoiceHeaderId; unlike the buyer it
 * has a fax number and no computed display name.
 */
namespace DalraTec.Domain.Entities;

public class InvoiceSeller : BaseEntity
{
    public long InvoiceHeaderId { get; set; }
    public string? TaxCode { get; set; }
    public string? Name { get; set; }
    public string? CompanyName { get; set; }
    public string? Address { get; set; }
    public string? BankAccount { get; set; }
    public string? BankName { get; set; }
    public string? Phone { get; set; }
    public string? Fax { get; set; }
    public InvoiceHeader InvoiceHeader { get; set; } = null!;
}
