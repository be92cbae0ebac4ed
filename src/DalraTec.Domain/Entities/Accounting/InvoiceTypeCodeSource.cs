namespace DalraTec.Domain.Entities.Accounting;

/// <summary>Nguồn của LoaiHoaDon trên chứng từ C1.</summary>
public enum InvoiceTypeCodeSource
{
    /// <summary>
    /// Mapping is 0, so an unset source reads as Mapping.
    /// </summary>
    Mapping = 0,
    CompanySettings = 1,
    Posted = 2,
    Manual = 3,
}
