using DalraTec.Domain.Entities;

namespace DalraTec.Domain.Interfaces;

public interface IInvoiceParserService
{
    /// <summary>
    /// The unit of work is handed in after construction, which lets callers choose the storage that
    /// parsing writes to.
    /// </summary>
    void SetUnitOfWork(IUnitOfWork unitOfWork);
    Task<InvoiceHeader> ParseRawInvoiceAsync(InvoiceRaw raw, CancellationToken ct = default);
    /// <summary>
    /// This overload takes no progress reporting; the overload below reports through IProgress.
    /// </summary>
    Task<int> ParseAllPendingAsync(long syncJobId, CancellationToken ct = default);
    
    /// <summary>
    /// Chạy parse batch cho các hóa đơn thô đang chờ xử lý trong SyncJob chỉ định.
    /// </summary>
    /// <param name="syncJobId">ID của phiên đồng bộ.</param>
    /// <param name="progress">Callback báo cáo tiến độ.</param>
    /// <param name="ct">Hủy bỏ tác vụ.</param>
    /// <returns>Số lượng hóa đơn đã xử lý.</returns>
    Task<int> ParseAllPendingAsync(long syncJobId, IProgress<SyncProgress> progress, CancellationToken ct = default);

    /// <summary>
    /// Re-parse danh sách chi tiết hàng hóa từ JSON mới cho hóa đơn chỉ định.
    /// Trả về số dòng chi tiết đã cập nhật.
    /// </summary>
    Task<int> ReparseDetailLinesAsync(long invoiceHeaderId, string detailJson, CancellationToken ct = default);
}
