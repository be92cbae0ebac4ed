/*
 * Stores the buyer details of one invoice header, linked by InvoiceHeaderId, along with a computed
 * display name that is not persisted.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace DalraTec.Domain.Entities;

public class InvoiceBuyer : BaseEntity
{
    public long InvoiceHeaderId { get; set; }
    public string? TaxCode { get; set; }
    public string? Name { get; set; }
    public string? CompanyName { get; set; }
    public string? Address { get; set; }
    public string? BankAccount { get; set; }
    public string? BankName { get; set; }
    public string? Phone { get; set; }
    public string? Email { get; set; }
    public string? BuyerName { get; set; }

    /// <summary>
    /// Uses CompanyName if it has non-whitespace text, else Name, else BuyerName, else empty; for
    /// example, a blank CompanyName with Name "An" gives "An".
    /// </summary>
    [NotMapped]
    public string DisplayName => !string.IsNullOrWhiteSpace(CompanyName)
        ? CompanyName
        : !string.IsNullOrWhiteSpace(Name)
            ? Name
            : BuyerName ?? string.Empty;

    public InvoiceHeader InvoiceHeader { get; set; } = null!;
}
