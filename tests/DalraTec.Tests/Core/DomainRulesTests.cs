/*
 * Table-driven checks of small domain rules: the buyer name shown on an invoice, the GDT
 * status-change flag, the company key fallback, the sync percentage, Evbevo version text and which
 * accounts may omit C1. Each case builds its object inline and reads one computed property or
 * static helper, so no state is shared between cases.
 */
using DalraTec.Domain.Entities;
using DalraTec.Domain.Entities.Accounting;
using DalraTec.Domain.Enums;
using DalraTec.Domain.Interfaces;

namespace DalraTec.Tests.Core;

public class DomainRulesTests
{
    /// <summary>
    /// This is the name expected on sales invoices that have no usable buyer name.
    /// </summary>
    private const string Retail = InvoiceHeader.RetailNoInvoiceBuyerName;

    /// <summary>
    /// Company name comes first, then name, then buyer name, and a blank value counts as missing. A
    /// purchase with nothing usable gives an empty string, not the retail label.
    /// </summary>
    [Theory]
    [InlineData(true, "Cty A", "Ông B", "Bà C", InvoiceDirection.Purchase, "Cty A")]
    [InlineData(true, " ", "Ông B", "Bà C", InvoiceDirection.Sales, "Ông B")]
    [InlineData(true, null, " ", "Bà C", InvoiceDirection.Sales, "Bà C")]
    [InlineData(true, null, null, " ", InvoiceDirection.Sales, Retail)]
    [InlineData(false, null, null, null, InvoiceDirection.Sales, Retail)]
    [InlineData(true, null, null, null, InvoiceDirection.Purchase, "")]
    [InlineData(false, null, null, null, InvoiceDirection.Purchase, "")]
    public void Buyer_display_name_falls_back_to_the_retail_label_for_sales_only(
        bool hasBuyer, string? company, string? name, string? buyerName, InvoiceDirection direction, string expected)
    {
        var header = new InvoiceHeader
        {
            Direction = direction,
            Buyer = hasBuyer ? new InvoiceBuyer { CompanyName = company, Name = name, BuyerName = buyerName } : null,
        };
        Assert.Equal(expected, header.BuyerDisplayName);
    }

    /// <summary>
    /// The comparison trims and ignores case, so "valid " and " VALID" are equal. A null or blank
    /// previous status is never a change, while a null current status against VALID is.
    /// </summary>
    [Theory]
    [InlineData("CANCELLED", "VALID", true)]
    [InlineData(null, "VALID", true)]
    [InlineData("valid ", " VALID", false)]
    [InlineData("VALID", null, false)]
    [InlineData("VALID", " ", false)]
    public void Gdt_status_change_needs_a_previous_status_that_differs(string? current, string? previous, bool changed)
        => Assert.Equal(changed, new InvoiceHeader { GdtInvoiceStatusText = current, GdtInvoiceStatusPreviousText = previous }.HasGdtInvoiceStatusChanged);

    /// <summary>
    /// A null or empty assigned key reads back as the folder name.
    /// </summary>
    [Theory]
    [InlineData(null, "ABC")]
    [InlineData("", "ABC")]
    [InlineData("K1", "K1")]
    public void Company_key_falls_back_to_the_folder_name(string? assigned, string expected)
        => Assert.Equal(expected, new CompanyProfile { EvbevoFolderName = "ABC", CompanyKey = assigned! }.CompanyKey);

    /// <summary>
    /// 3 of 12 gives 25, and a zero total gives 0 rather than a division by zero. The comparison is
    /// to 6 decimal places.
    /// </summary>
    [Theory]
    [InlineData(3, 12, 25.0)]
    [InlineData(12, 12, 100.0)]
    [InlineData(5, 0, 0.0)]
    public void Sync_progress_percent_is_zero_without_a_total(int index, int total, double expected)
        => Assert.Equal(expected, new SyncProgress { CurrentIndex = index, TotalFound = total }.PercentComplete, 6);

    /// <summary>
    /// Unknown text and null give null. The second assert checks that each label parses back to the
    /// same version.
    /// </summary>
    [Theory]
    [InlineData(" evbevo20 ", EvbevoVersion.Evbevo20)]
    [InlineData("EVBEVO10", EvbevoVersion.Evbevo10)]
    [InlineData("EVBEVO30", null)]
    [InlineData(null, null)]
    public void Evbevo_version_text_parses_trimmed_and_any_case(string? text, EvbevoVersion? expected)
    {
        Assert.Equal(expected, EvbevoVersionText.Parse(text));
        if (expected is { } v) Assert.Equal(v, EvbevoVersionText.Parse(EvbevoVersionText.Label(v)));
    }

    /// <summary>
    /// default(EvbevoVersion) is refused with ArgumentOutOfRangeException.
    /// </summary>
    [Fact]
    public void Evbevo_version_label_refuses_an_unknown_version()
        => Assert.Throws<ArgumentOutOfRangeException>(() => EvbevoVersionText.Label(default));

    /// <summary>
    /// 642 and 6422 pass after trimming, but 1642 fails, so the leading digits decide. 511 alone is
    /// not enough for the 5113 rule.
    /// </summary>
    [Theory]
    [InlineData("642", true)]
    [InlineData(" 6422 ", true)]
    [InlineData("5113", true)]
    [InlineData("511", false)]
    [InlineData("1642", false)]
    [InlineData(" ", false)]
    [InlineData(null, false)]
    public void C1_is_optional_only_for_642_and_5113_accounts(string? account, bool optional)
        => Assert.Equal(optional, C1PostingPolicy.IsOptional(account));
}
