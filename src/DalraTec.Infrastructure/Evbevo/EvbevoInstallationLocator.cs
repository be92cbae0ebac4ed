using DalraTec.Domain.Enums;

namespace DalraTec.Infrastructure.Evbevo;

/// <summary>
/// Một bản cài Kế toán Việt Nam (EVBEVO10 / EVBEVO20), xác thực bằng cấu trúc tại
/// chỗ (layout-verify): thư mục gốc có đủ DATA và đúng host .exe của phiên bản.
/// </summary>
public sealed record EvbevoInstallation(EvbevoVersion Version, string RootPath)
{
    /// <summary>Thư mục dữ liệu theo phiên bản (DATA cùng cấp với host .exe).</summary>
    public string DataPath => Path.Combine(RootPath, "DATA");
}

/// <summary>
/// Sinh các gốc ứng viên cho 2 phiên bản EVBEVO (cục bộ hoặc theo server UNC) và
/// dò tìm phiên bản có thật (DATA + host .exe). Mọi gốc đều đi qua Detect, nên
/// lựa chọn phiên bản dựa trên cấu trúc tại chỗ chứ không dựa tên thư mục.
/// </summary>
public static class EvbevoInstallationLocator
{
    /// <summary>
    /// EVBEVO20 is listed before EVBEVO10, and drives are tried in the order D:, C:, E:. Discover keeps
    /// the first hit for each version, so earlier drives win.
    /// </summary>
    private static readonly string[] RootNames = ["EVBEVO20", "EVBEVO10"];
    private static readonly string[] LocalDrives = ["D:\\", "C:\\", "E:\\"];

    /// <summary>
    /// Thuần — xác thực MỘT gốc tại chỗ, KHÔNG đoán: trả null nếu không đủ cả hai
    /// (thư mục DATA tồn tại VÀ KTVNWFAPP.exe/evbevo.exe tồn tại). Nhận diện theo thực
    /// thể thật trên hệ thống; lỗi I/O ở lần kiểm tra nào coi như chưa tìm thấy.
    /// </summary>
    public static EvbevoInstallation? Detect(string rootPath)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(rootPath) || !Directory.Exists(Path.Combine(rootPath, "DATA")))
                return null;

            // Trailing separators are removed so RootPath has none and DataPath becomes
            // RootPath\DATA. The DATA check above used the untrimmed path.
            var trimmed = rootPath.TrimEnd('\\', '/');
            // KTVNWFAPP.exe is checked first, so a root that holds both host files is reported as
            // Evbevo20.
            if (File.Exists(Path.Combine(trimmed, "KTVNWFAPP.exe")))
                return new EvbevoInstallation(EvbevoVersion.Evbevo20, trimmed);
            if (File.Exists(Path.Combine(trimmed, "evbevo.exe")))
                return new EvbevoInstallation(EvbevoVersion.Evbevo10, trimmed);
            return null;
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// Sinh chuỗi gốc ứng viên theo DẠNG đường dẫn để Detect xác nhận có thật trên
    /// hệ thống hiện tại: exe chạy trên UNC (\\SERVER\EVBEVO20\...) → các gốc cùng server
    /// (\\SERVER\EVBEVO20, \\SERVER\EVBEVO10); còn lại → ổ D:/C:/E:.
    /// </summary>
    public static IReadOnlyList<string> CandidateRoots(string? exeDir)
    {
        // For a UNC path such as \\SERVER\share\dir, the server name is "SERVER" and the
        // candidates are \\SERVER\EVBEVO20 and \\SERVER\EVBEVO10. If the server name is empty, the
        // code falls through to the local drives.
        if (!string.IsNullOrWhiteSpace(exeDir) && exeDir.StartsWith(@"\\", StringComparison.Ordinal))
        {
            var unc = exeDir.TrimStart('\\', '/');
            var sep = unc.IndexOfAny(['\\', '/']);
            var server = sep < 0 ? unc : unc[..sep];
            if (!string.IsNullOrWhiteSpace(server))
                return RootNames.Select(n => @"\\" + server + @"\" + n).ToArray();
        }

        // This yields six roots: D:\EVBEVO20, D:\EVBEVO10, C:\EVBEVO20, C:\EVBEVO10, E:\EVBEVO20, E:\EVBEVO10.
        return LocalDrives.SelectMany(drive => RootNames.Select(name => drive + name)).ToArray();
    }

    /// <summary>
    /// Dò + xác thực TẤT CẢ bản cài thật có mặt. Trả có thể rỗng; mỗi
    /// phiên bản tối đa 1.
    /// </summary>
    public static IReadOnlyList<EvbevoInstallation> Discover(string? exeDir)
        => Discover(CandidateRoots(exeDir));

    /// <summary>
    /// Cùng việc dò nhưng nhận trực tiếp danh sách gốc. Gốc nào cũng phải qua
    /// Detect trước khi chấp nhận.
    /// </summary>
    public static IReadOnlyList<EvbevoInstallation> Discover(IEnumerable<string> candidateRoots)
    {
        var found = new Dictionary<EvbevoVersion, EvbevoInstallation>();
        foreach (var root in candidateRoots)
        {
            if (Detect(root) is { } inst)
                found.TryAdd(inst.Version, inst);
        }
        // Results are ordered by descending EvbevoVersion value, with at most one entry per version.
        return [.. found.Values.OrderByDescending(i => i.Version)];
    }
}
