/*
 * Covers finding Evbevo installations and loading the JSON account-mapping file. Root builds fake
 * install folders with an optional DATA subfolder and empty executables, so Discover can be fed a
 * mix of good and bad roots. The mapping tests write a JSON file, load it and turn its sections
 * into accounting rules. The last theory pins down the exception that each kind of missing or
 * broken file raises.
 */
using System.Text.Json;
using DalraTec.Application.Mapping;
using DalraTec.Domain.Entities.Accounting;
using DalraTec.Domain.Enums;
using DalraTec.Infrastructure.Evbevo;
using DalraTec.Tests.Support;

namespace DalraTec.Tests.Core;

public class EvbevoTests
{
    /// <summary>
    /// The executables are written empty, so their names and presence are what the locator sees.
    /// </summary>
    private static string Root(TempFolder t, string name, bool data, params string[] exes)
    {
        var root = Directory.CreateDirectory(t.File(name)).FullName;
        if (data) Directory.CreateDirectory(Path.Combine(root, "DATA"));
        foreach (var exe in exes) File.WriteAllText(Path.Combine(root, exe), "");
        return root;
    }

    [Fact]
    public void Discover_keeps_the_first_verified_root_of_each_version()
    {
        using var t = new TempFolder();
        var v10 = Root(t, "v10", true, "evbevo.exe");
        var both = Root(t, "both", true, "evbevo.exe", "KTVNWFAPP.exe");
        string[] roots =
        [
            Root(t, "noExe", true),
            Root(t, "noData", false, "KTVNWFAPP.exe"),
            v10 + Path.DirectorySeparatorChar,
            both,
            Root(t, "later20", true, "KTVNWFAPP.exe"),
            t.File("absent"),
            "",
        ];

        // Traced: noExe lacks an executable, noData lacks DATA, and the absent and blank roots are
        // not folders. v10 is found despite its trailing separator and returned without it. both,
        // which holds both executables, counts as version 20, so later20 is dropped as a second
        // 20. Here 20 is listed before 10 although v10 comes first among the roots.
        var found = EvbevoInstallationLocator.Discover(roots);

        Assert.Equal(
            [new EvbevoInstallation(EvbevoVersion.Evbevo20, both), new EvbevoInstallation(EvbevoVersion.Evbevo10, v10)],
            found);
        // DataPath is the DATA folder under the root.
        Assert.Equal(Path.Combine(v10, "DATA"), found[1].DataPath);
    }

    /// <summary>
    /// A UNC path yields only that server's two roots, whatever follows the server name. A bare \\,
    /// a local path or null yields the D, C and E drive roots, each with 20 before 10.
    /// </summary>
    [Theory]
    [InlineData(@"\\SRV\EVBEVO20\bin", @"\\SRV\EVBEVO20|\\SRV\EVBEVO10")]
    [InlineData(@"\\SRV", @"\\SRV\EVBEVO20|\\SRV\EVBEVO10")]
    [InlineData(@"\\", @"D:\EVBEVO20|D:\EVBEVO10|C:\EVBEVO20|C:\EVBEVO10|E:\EVBEVO20|E:\EVBEVO10")]
    [InlineData(@"C:\App", @"D:\EVBEVO20|D:\EVBEVO10|C:\EVBEVO20|C:\EVBEVO10|E:\EVBEVO20|E:\EVBEVO10")]
    [InlineData(null, @"D:\EVBEVO20|D:\EVBEVO10|C:\EVBEVO20|C:\EVBEVO10|E:\EVBEVO20|E:\EVBEVO10")]
    public void Candidate_roots_follow_the_unc_server_or_the_local_drives(string? exeDir, string expected)
        => Assert.Equal(expected.Split('|'), EvbevoInstallationLocator.CandidateRoots(exeDir));

    /// <summary>
    /// Shared phieuThu and phieuChi sections. goodsUnits mixes a number in with the strings.
    /// </summary>
    private const string PhieuThuChi = """
        "phieuThu": { "mactu": "08", "invoiceTypeCode": "1", "defaultTKNo": "131", "defaultTKCo": "5111",
                      "outputTaxAccount": "33311", "receivableAccount": "131", "bankAccount": "1122",
                      "goodsRevenueAccount": "5111", "goodsUnits": ["kg", 5, "thùng"] },
        "phieuChi": { "mactu": "02", "invoiceTypeCode": "2", "invoiceTypeCodeNoTax": "3", "defaultTKNo": "156",
                      "defaultTKCo": "1111", "inputTaxAccount": "1331", "cashAccount": "1111" }
        """;

    [Fact]
    public void Mapping_file_loads_rules_prefixes_and_the_stock_receipt_section()
    {
        using var t = new TempFolder();
        File.WriteAllText(t.File("evbevo_mapping.json"), "{ \"defaultMappings\": {" + PhieuThuChi + """
            , "phieuNhapKho": { "mactu": "06", "invoiceTypeCode": "4", "defaultTKNo": "152", "defaultTKCo": "331",
                                "inputTaxAccount": "1331", "cashAccount": "3311", "amountThreshold": 2000000 },
              "c1Prefixes": { "_note": "x", "Thit": "TH", "thit": "T2", "Mi": 7 },
              "nameAbbreviations": { "Công ty": "Cty" } } }
            """);

        var m = EvbevoMappingLoader.Load(t.File("evbevo_mapping.json"));

        // One phieuThu section yields two rules. The bank rule takes 1122 as both its debit and
        // its cash account, replacing defaultTKNo 131.
        var bank = m.PhieuThu.ToAccountingRule();
        var cash = m.PhieuThu.ToCashReceiptRule();
        Assert.Equal((VoucherType.PhieuThu, "1122", "5111", "33311", "1122", "1"),
            (bank.VoucherType, bank.DefaultTKNo, bank.DefaultTKCo, bank.TaxAccount, bank.CashOrReceivableAccount, bank.InvoiceTypeCode));
        // phieuThu has no cashAccount, yet the cash rule uses 1111 for both its debit and its cash
        // account.
        Assert.Equal((VoucherType.PhieuThuTienMat, "1111", "1111"), (cash.VoucherType, cash.DefaultTKNo, cash.CashOrReceivableAccount));
        // Only the string units are kept, and the number 5 is dropped.
        Assert.Equal(["kg", "thùng"], cash.GoodsUnits!);
        var chi = m.PhieuChi.ToAccountingRule();
        // phieuChi keeps its no-tax invoice type 3, and its cash account is 1111.
        Assert.Equal((VoucherType.PhieuChi, "156", "1111", "1331", "1111", "3"),
            (chi.VoucherType, chi.DefaultTKNo, chi.DefaultTKCo, chi.TaxAccount, chi.CashOrReceivableAccount, chi.InvoiceTypeCodeNoTax));
        var nk = m.PhieuNhapKho.ToAccountingRule();
        // The stock receipt rule uses cashAccount 3311 and has no no-tax type code when the
        // section gives none.
        Assert.Equal(("06", VoucherType.PhieuNhapKho, "152", "3311", "4", (string?)null),
            (m.PhieuNhapKho.Mactu, nk.VoucherType, nk.DefaultTKNo, nk.CashOrReceivableAccount, nk.InvoiceTypeCode, nk.InvoiceTypeCodeNoTax));
        // The threshold is read from inside the phieuNhapKho section.
        Assert.Equal(2000000m, m.AmountThreshold);
        // A lookup by THIT finds the T2 of thit, so the two spellings share one key and the later
        // one wins. Neither _note nor the numeric Mi entry is kept.
        Assert.Equal(("T2", 1), (m.C1Prefixes["THIT"], m.C1Prefixes.Count));
        // The abbreviation is found under a different case of its key.
        Assert.Equal("Cty", m.NameAbbreviations["công ty"]);
    }

    [Fact]
    public void Mapping_without_stock_receipt_section_reuses_phieu_chi_and_credits_331()
    {
        using var t = new TempFolder();
        File.WriteAllText(t.File("m.json"), "{ \"defaultMappings\": {" + PhieuThuChi + "} }");

        var m = EvbevoMappingLoader.Load(t.File("m.json"));

        var nk = m.PhieuNhapKho;
        // Without a phieuNhapKho section, the receipt takes phieuChi's invoice types, debit 156
        // and input tax 1331, with mactu 05, credit 331 and a threshold of 5,000,000.
        Assert.Equal(("05", "2", "3", "156", "331", "1331", "331", 5000000m),
            (nk.Mactu, nk.InvoiceTypeCode, nk.InvoiceTypeCodeNoTax, nk.DefaultTKNo, nk.DefaultTKCo, nk.InputTaxAccount, nk.CreditAccount, m.AmountThreshold));
        Assert.Equal("1111", m.PhieuThu.CashAccount);
        Assert.Empty(m.C1Prefixes);
    }

    /// <summary>
    /// A missing file, a missing defaultMappings key, a section lacking its fields and truncated
    /// JSON each raise their own exception type.
    /// </summary>
    [Theory]
    [InlineData(null, typeof(FileNotFoundException))]
    [InlineData("{ \"other\": {} }", typeof(InvalidOperationException))]
    [InlineData("{ \"defaultMappings\": { \"phieuThu\": {} } }", typeof(KeyNotFoundException))]
    [InlineData("{ \"defaultMappings\": ", typeof(JsonException))]
    public void Mapping_file_missing_or_broken_fails_fast(string? content, Type expected)
    {
        using var t = new TempFolder();
        if (content is not null) File.WriteAllText(t.File("m.json"), content);
        Assert.IsAssignableFrom(expected, Record.Exception(() => EvbevoMappingLoader.Load(t.File("m.json"))));
    }
}
