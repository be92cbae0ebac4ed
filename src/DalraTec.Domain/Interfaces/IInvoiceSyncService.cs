/*
 * Fetches invoices from a remote source using an AuthSession. Purchase and sales runs each return
 * an InvoiceSyncJob and can report progress, while the other methods count, fetch or retry single
 * invoices.
 */
using DalraTec.Domain.Entities;
using DalraTec.Domain.Enums;

namespace DalraTec.Domain.Interfaces;

public interface IInvoiceSyncService
{
    /// <summary>
    /// The unit of work is passed in by setter, as in the parser service.
    /// </summary>
    void SetUnitOfWork(IUnitOfWork unitOfWork);

    /// <summary>
    /// dateFrom and dateTo bound the run; progress is optional and may be null.
    /// </summary>
    Task<InvoiceSyncJob> SyncPurchaseInvoicesAsync(AuthSession session, DateTime dateFrom, DateTime dateTo, IProgress<SyncProgress>? progress = null, CancellationToken ct = default);
    Task<InvoiceSyncJob> SyncSalesInvoicesAsync(AuthSession session, DateTime dateFrom, DateTime dateTo, IProgress<SyncProgress>? progress = null, CancellationToken ct = default);
    Task<int> VerifyInvoiceCountAsync(AuthSession session, DateTime dateFrom, DateTime dateTo, InvoiceDirection direction, CancellationToken ct = default);
    /// <summary>
    /// The nullable result lets it return no InvoiceRaw for the given uuid.
    /// </summary>
    Task<InvoiceRaw?> GetInvoiceDetailAsync(AuthSession session, string invoiceUuid, CancellationToken ct = default);
    Task<bool> RetrySyncAsync(AuthSession session, long invoiceRawId, CancellationToken ct = default);
    
    /// <summary>
    /// Lấy chi tiết JSON của hoá đơn.
    /// </summary>
    Task<string?> FetchInvoiceDetailJsonAsync(AuthSession session, InvoiceHeader header, CancellationToken ct = default, bool batchMode = false);

    /// <summary>
    /// Lấy dữ liệu lưu trữ dạng nhị phân của hóa đơn.
    /// </summary>
    Task<byte[]?> FetchInvoiceArchiveAsync(AuthSession session, InvoiceHeader header, CancellationToken ct = default);
}
