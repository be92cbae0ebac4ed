using System;
using System.Collections.Generic;

namespace DalraTec.Domain.Entities.Accounting;

/// <summary>
/// A partner or material code from a batch's sales invoices that has no matching record in the
/// accounting database (DMDVDV / DMC1). Filling these in is the prerequisite to the desktop
/// accounting flow surfacing the invoices — an unknown partner is invisible to the accounting
/// flow's header filter, and an unknown material code blocks the detail rows for its line items.
/// </summary>
public sealed class MasterDataGap
{
    public required MasterDataKind Kind { get; init; }
    /// <summary>
    /// Used as given, with no trimming or case folding.
    /// </summary>
    public required string Key { get; init; }

    /// <summary>True for a buyer (goes into DMDVDV.ma_dvdvCP); false for a seller (DMDVDV.ma_dvCP).</summary>
    public bool IsPartyC1 { get; set; }

    // Inputs filled in by the accountant on the master-data screen.
    public string DonVi { get; set; } = string.Empty;
    public string DiaChi { get; set; } = string.Empty;
    public string MaSoThue { get; set; } = string.Empty;
    public string MaTk { get; set; } = string.Empty;
    /// <summary>
    /// Manual entries for a new record. MappedC1Code, when set, takes a material gap to an existing
    /// row instead.
    /// </summary>
    public string MaC1 { get; set; } = string.Empty;
    public string TenC1 { get; set; } = string.Empty;
    public string Dvt { get; set; } = string.Empty;

    /// <summary>
    /// Existing DMC1 rows the user may map an unknown material to instead of creating a new row.
    /// Populated only for <see cref="MasterDataKind.C1"/> gaps — empty for
    /// party gaps.
    /// </summary>
    public IReadOnlyList<C1MappingOption> ExistingC1Options { get; set; } = Array.Empty<C1MappingOption>();

    // Pre-export approval controls, independent of generation options.
    public bool Approved { get; set; } = true;
    /// <summary>
    /// Ids of the source invoices that raised this gap. Nothing here stops duplicates.
    /// </summary>
    public List<long> SourceInvoiceIds { get; } = new();

    /// <summary>
    /// Existing DMC1 row the accountant mapped this unknown material to instead of creating a
    /// new DMC1 row for it — empty when the accountant left the gap as "new" (the default).
    /// Only meaningful for <see cref="MasterDataKind.C1"/> gaps.
    /// </summary>
    private string _mappedC1Code = string.Empty;
    /// <summary>
    /// Null is stored as empty. Empty means no mapping was chosen and a new DMC1 row is intended.
    /// </summary>
    public string MappedC1Code { get => _mappedC1Code; set => _mappedC1Code = value ?? string.Empty; }
}
