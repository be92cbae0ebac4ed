/*
 * Holds a company's accounting settings, stores them as JSON in the company's config directory,
 * and turns them into posting accounts for each voucher. Load reads either a year-scoped file or a
 * shared file. The shared load falls back to the most recently written year file. Save validates
 * everything first, then writes a .tmp file and moves it over the target. Apply builds a new
 * AccountingRule from a base rule plus these settings, and EffectiveBookType uses the stored
 * BookType or, when it is null, SVAR.DBF. CompanyAccountRuleStore keeps account rules keyed by tax
 * code, loaded and saved the same way under a file name fixed at load time.
 */
using System.IO;
using System.Text.Json;
using DalraTec.Domain.Entities.Accounting;
using DalraTec.Infrastructure.Dbf;
namespace DalraTec.Infrastructure.Accounting;
public sealed class CompanyAccountingSettings
{
	/// <summary>
	/// ApplyTemplate compares the type against three of these exact strings with ordinal equality,
	/// so a spelling change here must be matched there.
	/// </summary>
	public static readonly string[] BuiltInTypes = ["Thương mại", "Dịch vụ", "Sản xuất", "Xây dựng – xây lắp", "Nhà hàng"];

	/// <summary>
	/// Must be non-blank, or SaveFile throws before writing anything.
	/// </summary>
	public string BusinessType { get; set; } = "";
	public List<string> CustomTypes { get; set; } = new();
	public string RevenueAccount { get; set; } = "5112";
	public string PurchaseAccount { get; set; } = "152";
	public string CashAccount { get; set; } = "1111";
	public string BankAccount { get; set; } = "1121";
	public string SalesDebitAccount { get; set; } = "";
	public string SalesDebitAccountAboveThreshold { get; set; } = "";
	/// <summary>
	/// Apply compares the sales total against this with &gt;=, and only when
	/// SalesDebitAccountAboveThreshold is non-blank.
	/// </summary>
	public decimal SalesThreshold { get; set; } = 5000000;
	public string PayableAccount { get; set; } = "331";
	public string InputTaxAccount { get; set; } = "1331";
	public string OutputTaxAccount { get; set; } = "33311";
	public string GoodsRevenueAccount { get; set; } = "5111";
	/// <summary>
	/// Comma- or semicolon-separated list; Apply splits it, trims the pieces and drops empty ones.
	/// </summary>
	public string GoodsUnits { get; set; } = "";
	public decimal PurchaseThreshold { get; set; } = 5_000_000;
	public bool IncludePurchaseReceipt { get; set; } = true;
	public bool RegeneratePostedFromInvoice { get; set; } = false;
	public GroupedAccountingTemplate? GroupedPurchase { get; set; }
	public GroupedAccountingTemplate? GroupedPurchaseReceipt { get; set; }
	public GroupedAccountingTemplate? GroupedSales { get; set; }

	/// <summary>
	/// PhieuChi and PhieuNhapKho have their own overrides, and every other voucher type uses
	/// GroupedSales; a null override falls back to DefaultFor(type).
	/// </summary>
	public GroupedAccountingTemplate GroupedTemplateFor(VoucherType type) => type switch
	{
		VoucherType.PhieuChi => GroupedPurchase ?? GroupedAccountingTemplate.DefaultFor(type),
		VoucherType.PhieuNhapKho => GroupedPurchaseReceipt ?? GroupedAccountingTemplate.DefaultFor(type),
		_ => GroupedSales ?? GroupedAccountingTemplate.DefaultFor(type),
	};
	public LegalEntityType LegalEntityType { get; set; } = LegalEntityType.Company;
	public List<C1AccountRequirement>? C1Requirements { get; set; }
	public List<C1CodeNamingRule> C1CodeNamingRules { get; set; } = new();

	public C1CodeNamingMode NamingModeFor(string account)
	{
		// Account codes are trimmed and compared ignoring case, and the first matching rule wins.
		// If nothing matches, or the list is null, the result is the enum's default value. A mode
		// outside the enum, such as a stray number from JSON, is also turned into Default.
		C1CodeNamingMode mode = C1CodeNamingRules?.FirstOrDefault(rule => string.Equals(rule.Account?.Trim(), account?.Trim(), StringComparison.OrdinalIgnoreCase))?.Mode ?? default;
		return Enum.IsDefined(mode) ? mode : C1CodeNamingMode.Default;
	}
	public string PurchaseInvoiceTypeCode { get; set; } = "";
	public string PurchaseNoTaxInvoiceTypeCode { get; set; } = "";
	public string SalesInvoiceTypeCode { get; set; } = "";
	public string PhieuChiMactu { get; set; } = "02";
	public string PhieuNhapKhoMactu { get; set; } = "05";
	public string PhieuThuTienMatMactu { get; set; } = "01";
	public string PhieuThuMactu { get; set; } = "08";
	/// <summary>Hình thức ghi sổ khai ở mục Cấu hình. Null nghĩa là đọc từ SVAR.DBF kho.</summary>
	public AccountingBookType? BookType { get; set; }

	public void ApplyTemplate(string type)
	{
		BusinessType = type;
		// Traces: "Thương mại" gives 5111/156, "Dịch vụ" gives 5113/154, "Xây dựng – xây lắp"
		// gives 5113/152, and any other or custom type gives 5112/152. All other accounts keep
		// their current values.
		RevenueAccount = type == "Thương mại" ? "5111" : type is "Dịch vụ" or "Xây dựng – xây lắp" ? "5113" : "5112";
		PurchaseAccount = type == "Thương mại" ? "156" : type == "Dịch vụ" ? "154" : "152";
		GoodsUnits = "";
	}

	/// <summary>Cấu hình theo năm; null khi chưa có file.</summary>
	public static CompanyAccountingSettings? Load(string folder, int year)
	{
		string path = YearScopedConfig.ReadPath(folder, "accounting_settings.json", year);
		// A missing year file is reported as null, not as an empty settings object.
		if (!File.Exists(path)) return null;
		// A file whose JSON is the literal null throws InvalidDataException; malformed JSON
		// surfaces the serializer's own exception.
		return JsonSerializer.Deserialize<CompanyAccountingSettings>(File.ReadAllText(path))
			?? throw new InvalidDataException("Cấu hình hạch toán không hợp lệ.");
	}

	/// <summary>File cấu hình chung; chưa có thì lấy file theo năm mới nhất trong thư mục cấu hình.</summary>
	public static CompanyAccountingSettings? Load(string folder)
	{
		string? path = CompanyDataLayout.ConfigFile(folder, "accounting_settings.json");
		if (!File.Exists(path))
		{
			string directory = CompanyDataLayout.ConfigDirectory(folder);
			if (!Directory.Exists(directory)) return null;
			// Picks the year file written most recently, with ties broken by the higher ordinal
			// name.
			path = Directory.EnumerateFiles(directory, "accounting_settings_*.json")
				.OrderByDescending(file => File.GetLastWriteTimeUtc(file))
				.ThenByDescending(file => file, StringComparer.Ordinal)
				.FirstOrDefault();
			if (path is null) return null;
		}
		return JsonSerializer.Deserialize<CompanyAccountingSettings>(File.ReadAllText(path))
			?? throw new InvalidDataException("Cấu hình hạch toán không hợp lệ.");
	}

	/// <summary>Hình thức ghi sổ áp dụng: ưu tiên cấu hình kho; chưa có mới đọc SVAR.DBF.</summary>
	public AccountingBookType EffectiveBookType(string folder) =>
		BookType.HasValue ? ValidateBookType(BookType.Value) : ReadBookTypeFromSvar(folder);

	/// <summary>
	/// With no year file, a fresh instance has a null BookType, so SVAR.DBF alone decides the
	/// result.
	/// </summary>
	public static AccountingBookType ResolveBookType(string folder, int year) =>
		Load(folder, year)?.EffectiveBookType(folder) ?? new CompanyAccountingSettings().EffectiveBookType(folder);

	/// <summary>Hình thức ghi sổ khai trong SVAR.DBF của phần kho. 1 là CTGS, 2 là NKC.</summary>
	public static AccountingBookType ReadBookTypeFromSvar(string folder)
	{
		// A missing folder or a missing svar.DBF defaults to VoucherRegister. The file name is
		// matched ignoring case.
		if (!Directory.Exists(folder)) return AccountingBookType.VoucherRegister;
		string? path = Directory.EnumerateFiles(folder, "*", SearchOption.TopDirectoryOnly)
			.FirstOrDefault(static file => Path.GetFileName(file).Equals("svar.DBF", StringComparison.OrdinalIgnoreCase));
		if (path is null) return AccountingBookType.VoucherRegister;
		// Only the first non-deleted record is read. A file with no such record throws, and so
		// does any GHTSOSACH other than 1 or 2.
		DbfRecord? row = DbfReader.EnumerateRecords(path).FirstOrDefault(static row => !row.IsDeleted)
			?? throw new InvalidDataException($"Không đọc được hình thức ghi sổ trong {path}.");
		return row.GetDecimal("GHTSOSACH") switch
		{
			1 => AccountingBookType.VoucherRegister,
			2 => AccountingBookType.GeneralJournal,
			_ => throw new InvalidDataException($"GHTSOSACH trong {path} phải là 1 hoặc 2.")
		};
	}

	private static AccountingBookType ValidateBookType(AccountingBookType bookType) =>
		bookType is AccountingBookType.VoucherRegister or AccountingBookType.GeneralJournal
			? bookType
			: throw new InvalidDataException("Hình thức ghi sổ phải là Chứng từ ghi sổ hoặc Nhật ký chung.");

	/// <summary>
	/// Passing the year also lets ValidateInvoiceTypeCodes check code length against ps{year}.DBF;
	/// the shared Save skips that check.
	/// </summary>
	public void Save(string folder, int year) =>
		SaveFile(folder, YearScopedConfig.FileName("accounting_settings.json", year), year);

	public void Save(string folder) => SaveFile(folder, "accounting_settings.json", null);

	private void SaveFile(string folder, string fileName, int? year = null)
	{
		// Every check runs before the directory or file is touched, so a failed validation leaves
		// the existing file unchanged.
		if (string.IsNullOrWhiteSpace(folder) || string.IsNullOrWhiteSpace(BusinessType)) throw new InvalidOperationException("Chưa chọn công ty hoặc loại hình.");
		if (!Enum.IsDefined(LegalEntityType)) throw new InvalidOperationException("Loại hình doanh nghiệp không hợp lệ.");
		if (BookType is { } bookType) ValidateBookType(bookType);
		ValidateInvoiceTypeCodes(folder, year);
		Directory.CreateDirectory(CompanyDataLayout.ConfigDirectory(folder));
		var path = CompanyDataLayout.ConfigFile(folder, fileName);
		// The target is replaced only after the whole JSON has been written to the .tmp file, so a
		// failed write never leaves a half-written settings file.
		File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
		File.Move(path + ".tmp", path, true);
	}

	public AccountingRule Apply(AccountingRule rule, decimal? salesInvoiceTotalAmount = null)
	{
		bool purchase = rule.VoucherType.IsPurchase();
		string selectedCode = purchase ? PurchaseInvoiceTypeCode : SalesInvoiceTypeCode;
		// Sales have no separate no-tax setting, so both codes come from SalesInvoiceTypeCode.
		string? noTaxCode = purchase ? PurchaseNoTaxInvoiceTypeCode : SalesInvoiceTypeCode;
		// For purchases, the credit account is PayableAccount for receipts without an invoice and
		// CashAccount otherwise. For sales, the debit account is chosen in this order: the
		// above-threshold account, then SalesDebitAccount, then cash for PhieuThuTienMat and bank for
		// the rest. With a threshold of 5,000,000, a total of exactly 5,000,000 already counts as
		// above. A null total never does.
		string cashOrReceivableAccount = purchase
			? rule.VoucherType == VoucherType.PhieuNhapKho ? PayableAccount : CashAccount
			: salesInvoiceTotalAmount is decimal total && total >= SalesThreshold && !string.IsNullOrWhiteSpace(SalesDebitAccountAboveThreshold)
				? SalesDebitAccountAboveThreshold.Trim()
				: !string.IsNullOrWhiteSpace(SalesDebitAccount) ? SalesDebitAccount.Trim()
				: rule.VoucherType == VoucherType.PhieuThuTienMat ? CashAccount : BankAccount;
		// A blank configured code keeps the base rule's code and its source, while a set code is
		// trimmed and marked CompanySettings. Example: a sale of 6,000,000 with threshold
		// 5,000,000 and an above-threshold account "131" gives TKNo 131 and TKCo RevenueAccount.
		// GoodsUnits "kg; thùng," becomes ["kg", "thùng"].
		return new AccountingRule
		{
			VoucherType = rule.VoucherType,
			DefaultTKNo = purchase ? PurchaseAccount : cashOrReceivableAccount,
			DefaultTKCo = purchase ? cashOrReceivableAccount : RevenueAccount,
			CashOrReceivableAccount = cashOrReceivableAccount,
			TaxAccount = purchase ? InputTaxAccount : OutputTaxAccount,
			InvoiceTypeCode = string.IsNullOrWhiteSpace(selectedCode) ? rule.InvoiceTypeCode : selectedCode.Trim(),
			InvoiceTypeCodeNoTax = string.IsNullOrWhiteSpace(noTaxCode) ? rule.InvoiceTypeCodeNoTax : noTaxCode.Trim(),
			InvoiceTypeSource = string.IsNullOrWhiteSpace(selectedCode) ? rule.InvoiceTypeSource : InvoiceTypeCodeSource.CompanySettings,
			InvoiceTypeNoTaxSource = string.IsNullOrWhiteSpace(noTaxCode) ? rule.InvoiceTypeNoTaxSource : InvoiceTypeCodeSource.CompanySettings,
			GoodsRevenueAccount = GoodsRevenueAccount,
			GoodsUnits = GoodsUnits.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
		};
	}

	public void ValidateInvoiceTypeCodes(string folder, int? year = null)
	{
		// Blank codes are skipped; when all are blank the catalog is never loaded.
		var codes = new[] { PurchaseInvoiceTypeCode, PurchaseNoTaxInvoiceTypeCode, SalesInvoiceTypeCode }.Where(code => !string.IsNullOrWhiteSpace(code)).ToList();
		if (codes.Count == 0) return;
		var catalog = InvoiceTypeCatalog.Load(folder);
		foreach (var code in codes) catalog.Require(code);
		// The second pass checks code length too, but only when a year is given and ps{year}.DBF
		// exists in the folder.
		if (year is not null && File.Exists(Path.Combine(folder, $"ps{year}.DBF")))
			foreach (var code in codes) catalog.Require(code, InvoiceTypeCatalog.ReadPsCodeLength(Path.Combine(folder, $"ps{year}.DBF")));
	}
}
public sealed record CompanyAccountRule(string TkNo, string CompanyName);

/// <summary>
/// User-defined rules per company: tax-code → MKNMUA (TK no),
/// stored in the company's config directory.
/// </summary>
public sealed class CompanyAccountRuleStore
{
	public const string DebitFileName = "company_account_rules.json";
	public const string CreditFileName = "company_credit_account_rules.json";
	public const string PurchaseCreditFileName = "company_purchase_credit_account_rules.json";
	public const string RetailKey = "(KHÁCH LẺ)";

	/// <summary>
	/// Keys are compared ignoring case; Set and TryGet trim the tax code before use.
	/// </summary>
	private readonly Dictionary<string, CompanyAccountRule> _rules =
		new(StringComparer.OrdinalIgnoreCase);
	/// <summary>
	/// Load fixes this, so a store loaded for a year saves back to the year-scoped file name.
	/// </summary>
	private string _fileName = DebitFileName;

	public IReadOnlyDictionary<string, CompanyAccountRule> Rules => _rules;

	public bool TryGet(string taxCode, out string tkNo)
	{
		tkNo = string.Empty;
		var key = (taxCode ?? string.Empty).Trim();
		// A blank tax code never matches and leaves tkNo empty.
		if (key.Length == 0) return false;
		if (_rules.TryGetValue(key, out var rule)) { tkNo = rule.TkNo; return true; }
		return false;
	}

	public void Set(string taxCode, string tkNo, string companyName)
	{
		var key = (taxCode ?? string.Empty).Trim();
		// A blank tax code is silently ignored, and an existing key is overwritten. Only tkNo is
		// trimmed; the company name is stored as given.
		if (key.Length == 0) return;
		_rules[key] = new CompanyAccountRule((tkNo ?? string.Empty).Trim(), companyName ?? string.Empty);
	}

	public void ReplaceAndSave(Dictionary<string, CompanyAccountRule> rules, string companyDataPath)
	{
		// The file is written before memory is replaced, so if the write throws, the in-memory
		// rules stay as they were. An empty path writes nothing but still replaces memory.
		SaveRules(companyDataPath, rules);
		_rules.Clear();
		foreach (var (key, rule) in rules) _rules.Add(key, rule);
	}

	private static readonly System.Text.Json.JsonSerializerOptions JsonOpts =
		new() { WriteIndented = true };

	public static CompanyAccountRuleStore Load(string companyDataPath, string fileName, int year)
	{
		string stem = string.IsNullOrWhiteSpace(fileName) ? DebitFileName : fileName;
		// Reads from the year's read path but records the year-scoped file name as the save
		// target.
		return LoadFile(companyDataPath, YearScopedConfig.ReadPath(companyDataPath, stem, year), YearScopedConfig.FileName(stem, year));
	}

	/// <summary>Unscoped config file, without a year.</summary>
	public static CompanyAccountRuleStore Load(string companyDataPath, string fileName = DebitFileName)
	{
		string stem = string.IsNullOrWhiteSpace(fileName) ? DebitFileName : fileName;
		return LoadFile(companyDataPath, CompanyDataLayout.ConfigFile(companyDataPath, stem), stem);
	}

	private static CompanyAccountRuleStore LoadFile(string? companyDataPath, string path, string saveFileName)
	{
		var store = new CompanyAccountRuleStore { _fileName = saveFileName };
		// An empty data path or a missing file yields an empty store rather than an error.
		if (string.IsNullOrEmpty(companyDataPath)) return store;
		if (!File.Exists(path)) return store;
		try
		{
			var raw = System.Text.Json.JsonSerializer.Deserialize<
				Dictionary<string, CompanyAccountRule>>(File.ReadAllText(path), JsonOpts);
			// Literal null JSON gives an empty store. Blank keys and null rules are dropped, and
			// keys are trimmed. Any read or parse error is rethrown as InvalidDataException.
			if (raw is not null)
				foreach (var (key, rule) in raw)
					if (!string.IsNullOrWhiteSpace(key) && rule is not null)
						store._rules[key.Trim()] = rule;
		}
		catch (Exception ex) { throw new InvalidDataException($"Không đọc được {path}.", ex); }
		return store;
	}

	public void Save(string? companyDataPath)
	{
		SaveRules(companyDataPath, _rules);
	}

	private void SaveRules(string? companyDataPath, Dictionary<string, CompanyAccountRule> rules)
	{
		// With no data path, saving does nothing and does not signal it.
		if (string.IsNullOrEmpty(companyDataPath)) return;
		Directory.CreateDirectory(CompanyDataLayout.ConfigDirectory(companyDataPath));
		string path = CompanyDataLayout.ConfigFile(companyDataPath, _fileName);
		string json = System.Text.Json.JsonSerializer.Serialize(rules, JsonOpts);
		string tmp = path + ".tmp";
		File.WriteAllText(tmp, json);
		File.Move(tmp, path, overwrite: true);
	}
}
