using System.Globalization;
using DalraTec.Infrastructure.Dbf;

namespace DalraTec.Infrastructure.Accounting;

/// <summary>
/// Tra cứu vật tư/hàng hóa từ danh mục C1 theo mã, theo TK + mã hoặc theo tên.
/// </summary>
public sealed class C1StockLookup
{
    private readonly Dictionary<string, C1Product> _byCode = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keys use the default tuple comparer, which is case-sensitive. Both parts are therefore
    /// upper-cased here and again in TryGetByAccountAndCode.
    /// </summary>
    private readonly Dictionary<(string Account, string Code), C1Product> _byAccountCode = new();
    private readonly List<C1Product> _products = [];

    private void Add(C1Product p)
    {
        var accountKey = (p.Account.ToUpperInvariant(), p.MaC1.ToUpperInvariant());
        // The account and code pair is unique. A later duplicate is dropped from every index and
        // from Products, so the first loaded row wins.
        if (_byAccountCode.ContainsKey(accountKey)) return;
        _byAccountCode[accountKey] = p;
        // _byCode chỉ dùng cho path không có account (Products list). Nếu cùng code có ở
        // nhiều account thì giữ product đầu tiên.
        _byCode.TryAdd(p.MaC1, p);
        _products.Add(p);
    }

    private void Sort() =>
        _products.Sort(static (a, b) => string.Compare(a.TenC1, b.TenC1, StringComparison.OrdinalIgnoreCase));

    public IReadOnlyList<C1Product> Products => _products;


    public bool TryGetTonc(string mac1, out decimal tonc)
    {
        tonc = 0m;
        // Reads through _byCode, so a code that exists under several accounts reports the stock of
        // the first account loaded.
        if (string.IsNullOrWhiteSpace(mac1) || !_byCode.TryGetValue(mac1.Trim(), out var p)) return false;
        tonc = p.Tonc;
        return true;
    }

    public bool TryGetByCode(string mac1, out C1Product? product)
    {
        product = null;
        return !string.IsNullOrWhiteSpace(mac1) && _byCode.TryGetValue(mac1.Trim(), out product);
    }

    public bool TryGetByAccountAndCode(string account, string mac1, out C1Product? product)
    {
        product = null;
        return !string.IsNullOrWhiteSpace(account)
               && !string.IsNullOrWhiteSpace(mac1)
               && _byAccountCode.TryGetValue((account.Trim().ToUpperInvariant(), mac1.Trim().ToUpperInvariant()), out product);
    }

    /// <summary>
    /// Resolve vật tư theo thứ tự: account + code → code → name. Trả về false khi còn nhiều
    /// khả năng không xác định được (caller sẽ fallback FIFO/manual).
    /// </summary>
    public bool TryResolveMaterial(string? account, string? code, string? name, string? unit, out C1Product? product)
    {
        product = null;
        // When an account is given there is no fallback to code or name. A null or blank code
        // makes the lookup fail.
        if (!string.IsNullOrWhiteSpace(account))
            return TryGetByAccountAndCode(account!, code ?? string.Empty, out product);

        // Without a code, candidates are every product whose normalized name equals the given
        // name, across all accounts.
        var candidates = string.IsNullOrWhiteSpace(code)
            ? _products.Where(p => C1ExistingLookup.NormalizeName(p.TenC1) == C1ExistingLookup.NormalizeName(name)).ToList()
            : _products.Where(p => string.Equals(p.MaC1, code.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();

        if (candidates.Count == 0) return false;
        if (candidates.Count == 1) { product = candidates[0]; return true; }

        // Thu hẹp thêm bằng tên rồi đơn vị nếu code trùng ở nhiều TK.
        var byName = candidates.Where(p => C1ExistingLookup.NormalizeName(p.TenC1) == C1ExistingLookup.NormalizeName(name)).ToList();
        // Each narrowing step is kept only if it leaves at least one candidate. A filter that
        // would remove everything is ignored.
        if (byName.Count > 0) candidates = byName;
        var byUnit = candidates.Where(p => string.Equals(p.Dvt, unit, StringComparison.OrdinalIgnoreCase)).ToList();
        if (byUnit.Count > 0) candidates = byUnit;

        if (candidates.Count == 1) { product = candidates[0]; return true; }

        // Nhiều TK chi tiết khác nhau nhưng cùng dẫn về một TK tổng (vd: 15611, 15612 đều
        // là con của 156) thì có thể chọn TK chi tiết nhất vì giá vốn trên C1 phản ánh đúng
        // từng mã. Chỉ làm việc này khi mọi TK còn lại là TK tổng ngắn hơn, làm tiền tố của TK chi
        // tiết nhất; hai mục cùng một TK vẫn là nhập nhằng.
        var detailed = candidates.OrderByDescending(p => p.Account.Length).First();
        if (candidates.All(p => ReferenceEquals(p, detailed) || (p.Account.Length < detailed.Account.Length
                && detailed.Account.StartsWith(p.Account, StringComparison.OrdinalIgnoreCase))))
        {
            product = detailed;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Khớp thông minh theo tên mặt hàng: tách tên thành từ khóa; chọn mục có đủ các từ khóa.
    /// Ưu tiên tên giống hệt, rồi tên bắt đầu bằng tên cần tìm, rồi mục có TONC > 0, cuối cùng là tên ngắn hơn.
    /// </summary>
    public bool TryMatchByName(string? itemName, out C1Product? match)
    {
        match = null;
        var soldNorm = C1ExistingLookup.NormalizeName(itemName);
        if (string.IsNullOrEmpty(soldNorm)) return false;

        var tokens = soldNorm.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (tokens.Length == 0) return false;

        C1Product? best = null;
        var bestScore = int.MinValue;

        foreach (var p in _products)
        {
            var nameNorm = C1ExistingLookup.NormalizeName(p.TenC1);
            // Every token must appear as a substring, not as a whole word, and products with an
            // empty normalized name never match.
            if (nameNorm.Length == 0 || !tokens.All(t => nameNorm.Contains(t, StringComparison.Ordinal)))
                continue;

            // Scores add up. For the query "sua tuoi", an exact name with stock scores 1000 + 200
            // + 100 − 8 = 1292. The name "sua tuoi co duong" with no stock scores 200 − 17 = 183.
            var score = 0;
            if (nameNorm == soldNorm) score += 1000; // tên giống hệt
            if (nameNorm.StartsWith(soldNorm, StringComparison.Ordinal)) score += 200;
            if (p.Tonc > 0) score += 100;          // Mục có TONC > 0
            score -= nameNorm.Length;                 // Ưu tiên mục có tên ngắn

            // On an equal score, higher stock wins. With equal stock the earlier product in name
            // order is kept.
            if (score > bestScore || (score == bestScore && best is not null && p.Tonc > best.Tonc))
            {
                best = p;
                bestScore = score;
            }
        }

        if (best is not null)
        {
            match = best;
            return true;
        }

        return false;
    }

    public bool ContainsCode(string? mac1) => !string.IsNullOrWhiteSpace(mac1) && _byCode.ContainsKey(mac1.Trim());

    public bool TryExactByName(string? itemName, out C1Product? match)
    {
        match = null;
        var soldNorm = C1ExistingLookup.NormalizeName(itemName);
        if (string.IsNullOrEmpty(soldNorm)) return false;

        // Products are sorted by name, so the first exact normalized match in that order is
        // returned.
        foreach (var p in _products)
        {
            var nameNorm = C1ExistingLookup.NormalizeName(p.TenC1);
            if (nameNorm == soldNorm)
            {
                match = p;
                return true;
            }
        }
        return false;
    }

    public IReadOnlyList<C1Product> RankByName(string? itemName, int max = int.MaxValue)
    {
        if (_products.Count == 0) return Array.Empty<C1Product>();
        var soldNorm = C1ExistingLookup.NormalizeName(itemName);
        var tokens = soldNorm.Split(' ', StringSplitOptions.RemoveEmptyEntries);

        // Every product is returned, including ones that match no token. With no tokens all scores
        // are 0 and the order is by normalized name alone.
        return _products
            .Select(p => (Product: p, Score: tokens.Length == 0 ? 0 : ScoreName(p.TenC1, soldNorm, tokens)))
            .OrderByDescending(x => x.Score)
            .ThenBy(x => C1ExistingLookup.NormalizeName(x.Product.TenC1))
            .Take(max)
            .Select(x => x.Product)
            .ToList();
    }

    /// <summary>
    /// Each matching token adds 10. An exact name adds 1000, and a prefix in either direction adds
    /// 100. For example, "a b" against "a b c" scores 10 + 10 + 100 = 120.
    /// </summary>
    private static int ScoreName(string? candidateName, string soldNorm, string[] tokens)
    {
        var candNorm = C1ExistingLookup.NormalizeName(candidateName);
        if (candNorm.Length == 0) return 0;

        var score = 0;
        foreach (var t in tokens)
        {
            // Cộng điểm cho mỗi từ khớp
            if (candNorm.Contains(t, StringComparison.Ordinal)) 
                score += 10;
        }

        // Cộng thêm khi tên giống hệt hoặc là tiền tố của nhau
        if (candNorm == soldNorm)
            score += 1000; // Giống hệt
        else if (candNorm.StartsWith(soldNorm, StringComparison.Ordinal) || soldNorm.StartsWith(candNorm, StringComparison.Ordinal))
            score += 100;       // Bắt đầu giống nhau

        return score;
    }

    /// <summary>
    /// Bỏ các mã bắt đầu bằng tiền tố cho trước.
    /// Trả về chính nó khi tiền tố rỗng, ngược lại trả về một instance mới.
    /// </summary>
    public C1StockLookup WithoutCodePrefix(string? codePrefix)
    {
        // An empty prefix returns the same instance rather than a copy.
        if (string.IsNullOrEmpty(codePrefix)) return this;
        return Create(_products.Where(p => !p.MaC1.StartsWith(codePrefix, StringComparison.OrdinalIgnoreCase)));
    }

    public static C1StockLookup Create(IEnumerable<C1Product> products)
    {
        var lookup = new C1StockLookup();
        foreach (var product in products) lookup.Add(product);
        // Sorting by name after all adds fixes the tie-break order used by the name matchers.
        lookup.Sort();
        return lookup;
    }

    /// <summary>Nạp danh mục theo MATK từ c1yyyy.DBF; TK 152/156 lấy tồn tại ngày 31/12 của năm qua psyyyy.DBF. Trả về rỗng khi thiếu file.</summary>
    public static C1StockLookup Load(string c1Path, string matk = "156")
    {
        var lookup = new C1StockLookup();
        if (!File.Exists(c1Path)) return lookup;

        // Accounts starting with 152 or 156 take stock from the ps file for 31 December of the
        // year in the file name. If the year cannot be read, TONC from the c1 file is used
        // instead.
        if (IsMaterialAccount(matk) && TryYear(c1Path, out var y))
            return StockAsOfLookup.Load(c1Path, PsPath(c1Path, y), new DateOnly(y, 12, 31), matk);

        foreach (var r in DbfReader.EnumerateRecords(c1Path))
        {
            // MATK must equal matk exactly, ignoring case. Sub-accounts are not included, and matk
            // itself is not trimmed.
            if (r.IsDeleted || !string.Equals(r.GetString("MATK").Trim(), matk, StringComparison.OrdinalIgnoreCase)) continue;
            var mac = r.GetString("MAC1").Trim();
            if (mac.Length == 0) continue;
            lookup.Add(new C1Product(mac, r.GetString("TENC1").Trim(), r.GetString("DVT").Trim(), r.GetDecimal("TONC"), matk));
        }
        lookup.Sort();
        return lookup;
    }

    /// <summary>
    /// Đọc toàn bộ danh mục trong C1?.DBF một lần rồi chia theo MATK.
    /// TK 152/156 được nạp lại theo tồn tại ngày 31/12 của năm trong tên file.
    /// </summary>
    public static IReadOnlyDictionary<string, C1StockLookup> LoadByAccount(string c1Path)
    {
        var result = new Dictionary<string, C1StockLookup>(StringComparer.OrdinalIgnoreCase);
        if (!File.Exists(c1Path)) return result;

        foreach (var r in DbfReader.EnumerateRecords(c1Path))
        {
            if (r.IsDeleted) continue;
            var account = r.GetString("MATK").Trim();
            var code = r.GetString("MAC1").Trim();
            if (account.Length == 0 || code.Length == 0) continue;

            if (!result.TryGetValue(account, out var lookup))
            {
                lookup = new C1StockLookup();
                result[account] = lookup;
            }

            lookup.Add(new C1Product(code, r.GetString("TENC1").Trim(), r.GetString("DVT").Trim(), r.GetDecimal("TONC"), account));
        }

        // Every account is sorted here, including 152/156 accounts that are replaced below.
        foreach (var lookup in result.Values) lookup.Sort();

        if (TryYear(c1Path, out var year))
        {
            // ToList copies the keys first, because assigning into the dictionary while
            // enumerating its Keys would throw.
            foreach (var account in result.Keys.Where(IsMaterialAccount).ToList())
                result[account] = StockAsOfLookup.Load(c1Path, PsPath(c1Path, year), new DateOnly(year, 12, 31), account);
        }

        return result;
    }

    private static bool IsMaterialAccount(string account) =>
        account.StartsWith("152", StringComparison.OrdinalIgnoreCase)
        || account.StartsWith("156", StringComparison.OrdinalIgnoreCase);

    private static bool TryYear(string c1Path, out int year)
    {
        var name = Path.GetFileNameWithoutExtension(c1Path);
        year = 0;
        // The name must be exactly "c1" plus four characters, for example "c12024" gives 2024. The
        // range check also rejects signed values and keeps the DateOnly constructor below from
        // throwing.
        return name.Length == 6 && name.StartsWith("c1", StringComparison.OrdinalIgnoreCase)
               && int.TryParse(name.AsSpan(2), out year)
               && year is >= 1900 and <= 9999;
    }

    private static string PsPath(string c1Path, int year) =>
        Path.Combine(Path.GetDirectoryName(c1Path) ?? string.Empty,
            $"ps{year.ToString(CultureInfo.InvariantCulture)}.DBF");
}
/// <summary>Một dòng TK chi tiết của vật tư/hàng hóa (C2?.DBF).</summary>
public sealed record C2Row(
    string MaC1,
    string MaC2,
    string TenC2,
    string Dvt,
    decimal Ton,
    decimal DonGia,
    decimal Tonc);

/// <summary>Đọc danh sách TK và từng dòng C2 theo TK người dùng chọn.</summary>
public static class C2ManagerService
{
    public static IReadOnlyList<string> ListAccounts(string? c2Path)
    {
        if (c2Path is null || !File.Exists(c2Path)) return [];
        return DbfReader.EnumerateRecords(c2Path)
            .Where(r => !r.IsDeleted)
            .Select(r => r.GetString("MATK").Trim())
            .Where(account => account.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(account => account, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public static IReadOnlyList<C2Row> Load(string? c2Path, string? account)
    {
        if (c2Path is null || !File.Exists(c2Path) || string.IsNullOrWhiteSpace(account)) return [];
        var rows = new List<C2Row>();
        foreach (var r in DbfReader.EnumerateRecords(c2Path))
        {
            if (r.IsDeleted) continue;
            var rowAccount = r.GetString("MATK").Trim();
            // The trimmed MATK is compared with the account argument as given, so a padded
            // argument matches nothing. Duplicate MAC2 rows are kept here.
            if (!string.Equals(rowAccount, account, StringComparison.OrdinalIgnoreCase)) continue;
            var mac1 = r.GetString("MAC1").Trim();
            var mac2 = r.GetString("MAC2").Trim();
            if (mac1.Length == 0 || mac2.Length == 0) continue;
            rows.Add(new C2Row(
                mac1,
                mac2,
                r.GetString("TENC2").Trim(),
                r.GetString("DVT").Trim(),
                r.GetDecimal("TON"),
                r.GetDecimal("DONGIA"),
                r.GetDecimal("TONC")));
        }
        return rows;
    }
}

/// <summary>
/// Danh mục C2 dùng để tự chọn và kiểm tra khi tạo phiếu.
/// C2 chỉ được nhận khi cặp MATK + MAC1 có trong c1?.DBF,
/// tránh chọn mặt hàng nằm sai TK.
/// </summary>
public sealed class C2PostingCatalog
{
    private readonly Dictionary<string, List<C2Row>> _children = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _required = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Trimming here plus the case-insensitive set comparers makes " 156|A " and "156|a" the same
    /// key.
    /// </summary>
    private static string Key(string account, string c1) => account.Trim() + "|" + c1.Trim();

    public static C2PostingCatalog Load(string companyPath, int year)
    {
        var result = new C2PostingCatalog();
        var c1ByAccount = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // c1 must be read before c2, because C2 rows are accepted only for account and C1 pairs
        // found in c1.
        var c1Path = Path.Combine(companyPath, $"c1{year}.DBF");
        if (File.Exists(c1Path))
        {
            foreach (var row in DbfReader.EnumerateRecords(c1Path))
            {
                if (row.IsDeleted) continue;
                var account = row.GetString("MATK").Trim();
                var c1 = row.GetString("MAC1").Trim();
                if (account.Length == 0 || c1.Length == 0) continue;
                var key = Key(account, c1);
                c1ByAccount.Add(key);
                // Only a true COC2 marks the pair as required; null or false do not.
                if (row.GetBool("COC2") == true) result._required.Add(key);
            }
        }

        var c2Path = Path.Combine(companyPath, $"c2{year}.DBF");
        if (File.Exists(c2Path))
        {
            foreach (var row in DbfReader.EnumerateRecords(c2Path))
            {
                if (row.IsDeleted) continue;
                var account = row.GetString("MATK").Trim();
                var c1 = row.GetString("MAC1").Trim();
                var c2 = row.GetString("MAC2").Trim();
                if (account.Length == 0 || c1.Length == 0 || c2.Length == 0) continue;
                var key = Key(account, c1);
                if (!c1ByAccount.Contains(key)) continue;

                if (!result._children.TryGetValue(key, out var children))
                    result._children[key] = children = [];
                // The first row for a MAC2 under a pair wins, and later duplicates are skipped.
                if (children.Any(existing => string.Equals(existing.MaC2, c2, StringComparison.OrdinalIgnoreCase)))
                    continue;

                children.Add(new C2Row(
                    c1,
                    c2,
                    row.GetString("TENC2").Trim(),
                    row.GetString("DVT").Trim(),
                    row.GetDecimal("TON"),
                    row.GetDecimal("DONGIA"),
                    row.GetDecimal("TONC")));
                // Any accepted C2 row makes its pair require a C2, even when COC2 is not set.
                result._required.Add(key);
            }
        }

        return result;
    }

    public IReadOnlyList<C2Row> Options(string account, string c1)
    {
        if (string.IsNullOrWhiteSpace(account) || string.IsNullOrWhiteSpace(c1)) return [];
        return _children.TryGetValue(Key(account, c1), out var children) ? children : [];
    }

    public bool RequiresC2(string account, string c1)
    {
        return !string.IsNullOrWhiteSpace(account) && !string.IsNullOrWhiteSpace(c1) && _required.Contains(Key(account, c1));
    }

    /// <summary>
    /// Returns null when valid, otherwise a message that includes side. An empty C2 is an error
    /// only when the pair requires one.
    /// </summary>
    public string? Validate(string account, string c1, string? c2, string side)
    {
        var value = c2?.Trim() ?? string.Empty;
        if (value.Length == 0)
            return RequiresC2(account, c1) ? $"Thiếu C2 {side} cho TK {account}, C1 {c1}" : null;

        if (string.IsNullOrWhiteSpace(account) || string.IsNullOrWhiteSpace(c1))
            return $"C2 {side} '{value}' chưa có tài khoản và C1 tương ứng";
        return Options(account, c1).Any(row => string.Equals(row.MaC2, value, StringComparison.OrdinalIgnoreCase))
            ? null
            : $"C2 {side} '{value}' không thuộc TK {account}, C1 {c1}";
    }

    public string SingleOption(string account, string c1)
    {
        var options = Options(account, c1);
        // Returns empty when there are no options or several, so the caller can auto-fill only a
        // single choice.
        return options.Count == 1 ? options[0].MaC2 : string.Empty;
    }
}
/// <summary>Nhóm và tên cho một TK chi tiết.</summary>
public sealed class AccountGroupSetting
{
    public string Group { get; set; } = "";
    public string Account { get; set; } = "";
    public string Name { get; set; } = "";
}

public sealed class C1AccountRequirement
{
    public string Account { get; set; } = string.Empty;
    public bool Required { get; set; }
}

public sealed class C1CodeNamingRule
{
    public string Account { get; set; } = string.Empty;
    public C1CodeNamingMode Mode { get; set; }
}

/// <summary>Mẫu hạch toán gộp một hóa đơn thành một dòng hàng và một dòng thuế.
/// Giá trị mặc định tùy theo loại chứng từ.
/// </summary>
public sealed class GroupedAccountingTemplate
{
    public const string InvoiceNumberToken = "{SoHoaDon}";
    public const string DefaultGoodsDescription = "Hạch toán gộp HĐ " + InvoiceNumberToken;
    public const string DefaultTaxDescription = "Thuế GTGT HĐ " + InvoiceNumberToken;

    public string ItemName { get; set; } = "Gộp mặt hàng";
    public string TaxItemName { get; set; } = "Thuế GTGT";
    public string GoodsDescriptionTemplate { get; set; } = DefaultGoodsDescription;
    public string TaxDescriptionTemplate { get; set; } = DefaultTaxDescription;

    public string GoodsDescriptionFor(string? invoiceNumber) =>
        RenderDescription(GoodsDescriptionTemplate, DefaultGoodsDescription, invoiceNumber);

    public string TaxDescriptionFor(string? invoiceNumber) =>
        RenderDescription(TaxDescriptionTemplate, DefaultTaxDescription, invoiceNumber);

    private static string RenderDescription(string? template, string fallback, string? invoiceNumber)
    {
        // A blank template falls back to the default. The token match ignores case, and a null
        // invoice number removes the token.
        var text = string.IsNullOrWhiteSpace(template) ? fallback : template.Trim();
        return text.Replace(InvoiceNumberToken, invoiceNumber, StringComparison.OrdinalIgnoreCase);
    }

    public string GoodsDebitAccount { get; set; } = "";
    public string GoodsDebitC1 { get; set; } = "";
    public string GoodsCreditAccount { get; set; } = "";
    public string GoodsCreditC1 { get; set; } = "";
    public string TaxDebitAccount { get; set; } = "";
    public string TaxDebitC1 { get; set; } = "";
    public string TaxCreditAccount { get; set; } = "";
    public string TaxCreditC1 { get; set; } = "";

    public static GroupedAccountingTemplate DefaultFor(Domain.Entities.Accounting.VoucherType type)
    {
        // Only PhieuChi gets preset accounts. Every other voucher type starts with blank
        // accounts and C1 codes.
        return type == Domain.Entities.Accounting.VoucherType.PhieuChi
            ? new GroupedAccountingTemplate
            {
                GoodsDebitAccount = "64227",
                GoodsCreditAccount = "1111",
                TaxDebitAccount = "1331",
                TaxCreditAccount = "1111",
            }
            : new GroupedAccountingTemplate();
    }
}
