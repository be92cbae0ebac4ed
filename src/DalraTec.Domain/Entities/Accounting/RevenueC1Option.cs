namespace DalraTec.Domain.Entities.Accounting;

/// <summary>Một lựa chọn cho tiêu thức kế toán C1 trên doanh thu.</summary>
public sealed record RevenueC1Option(string MaC1, string TenC1)
{
    /// <summary>
    /// An empty name shows the code alone, e.g. code "A1" with no name gives "A1".
    /// </summary>
    public string Display => string.IsNullOrEmpty(TenC1) ? MaC1 : $"{MaC1} — {TenC1}";

    public override string ToString() => Display;
}
