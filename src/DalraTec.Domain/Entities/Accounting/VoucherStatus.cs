/*
 * Voucher processing state; the two Skipped values keep skip reasons apart.
 */
namespace DalraTec.Domain.Entities.Accounting;

public enum VoucherStatus
{
    Pending = 0,
    Reviewed = 1,
    Committed = 2,
    Failed = 3,
    SkippedMultiTax = 4,
    /// <summary>Trùng hoá đơn.</summary>
    SkippedDuplicate = 5,
}
