using DalraTec.Domain.Entities.Accounting;
using DalraTec.Tests.Support;

namespace DalraTec.Tests.VoucherRules;

/// <summary>Small builders shared by the voucher-rule tests.</summary>
internal static class Fixtures
{
    /// <summary>dmct{year}.DBF, the year's voucher catalog: (code, TKCO) pairs.</summary>
    public static void Dmct(string folder, int year, params (string Code, string TkCo)[] codes) =>
        TestDbf.Create(Path.Combine(folder, $"dmct{year}.DBF"), "MACTU C2, TENCT C30, TKCO C10",
            codes.Select(c => TestDbf.Row(("MACTU", c.Code), ("TENCT", "Chứng từ " + c.Code), ("TKCO", c.TkCo))).ToArray());

    /// <summary>A draft voucher of one line, as VoucherGenerationService makes them.</summary>
    public static AccountingVoucher Voucher(VoucherType type, long id, string number, DateOnly date, string customer = "") =>
        new()
        {
            SourceInvoiceHeaderId = id, VoucherType = type, Year = date.Year, Month = date.ToString("MM"),
            NgayGhiSo = date, NgayCt1 = date, CustomerName = customer, CustomerAddress = "", CustomerTaxCode = "",
            InvoiceNumber = number, InvoiceDate = date, Lines = { new VoucherLine { Amount = 100 } },
        };
}
