/*
 * Carries sync progress; PercentComplete is 0 unless TotalFound is positive, and otherwise index 3
 * of 12 gives 25.
 */
namespace DalraTec.Domain.Interfaces;

public class SyncProgress
{
    public int TotalFound { get; set; }
    public int CurrentIndex { get; set; }
    public string? CurrentInvoice { get; set; }
    public string? StatusMessage { get; set; }

    public double PercentComplete => TotalFound > 0
        ? (double)CurrentIndex / TotalFound * 100
        : 0;
}
