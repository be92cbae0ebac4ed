using System.Collections.Generic;

namespace DalraTec.Domain.Entities.Accounting;

/// <summary>
/// Master-data gaps found for a batch, plus source-level eligibility for the export gate.
/// </summary>
public sealed class MasterDataReport
{
    /// <summary>
    /// Get-only lists, filled in place, so references taken by callers stay current.
    /// </summary>
    public List<MasterDataGap> DmdvGaps { get; } = new();
    public List<MasterDataGap> C1Gaps { get; } = new();
    public List<long> EligibleInvoiceIds { get; } = new();
    public List<long> MultiTaxInvoiceIds { get; } = new();
    /// <summary>
    /// Nothing here stops one invoice id from appearing in several of these lists.
    /// </summary>
    public List<long> AlreadyAccountedIds { get; } = new();
}
