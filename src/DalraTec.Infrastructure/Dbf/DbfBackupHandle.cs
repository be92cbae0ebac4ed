namespace DalraTec.Infrastructure.Dbf;

/// <summary>
/// Handle file .dbf.bak vừa tạo trước khi SYNC ghi vào MST DBF. Dùng để rollback
/// khi appender giữa chừng throw — restore về trạng thái pre-write tránh DBF
/// tồn-tại-nhưng-không-parse-được.
/// </summary>
public sealed record DbfBackupHandle(
    string OriginalPath,
    string BackupPath,
    long OriginalSize,
    int OriginalRecordCount);
