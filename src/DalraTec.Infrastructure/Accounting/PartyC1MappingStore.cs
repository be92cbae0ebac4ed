/*
 * Keeps the 1C party code a user picked for an invoice tax code or name under an account, saved
 * per year as a JSON list. Load rebuilds the store through Set, so saved entries are validated and
 * trimmed again. ApplyTo copies only codes that still exist in the lookup into its tax-code or
 * name tables.
 */
namespace DalraTec.Infrastructure.Accounting;

using System.IO;
using System.Text.Json;

/// <summary>
/// Mã đối tượng 1C người dùng chọn cho Tên + MST hóa đơn chưa có trên sổ. Lưu bền theo năm;
/// khi nạp lại, mã chỉ được áp vào tra cứu nếu vẫn còn tồn tại trên sổ.
/// </summary>
public sealed class PartyC1MappingStore
{
    private const string FileName = "party_c1_map.json";

    /// <summary>
    /// A tax code takes priority over the name: account "131" with tax code "0101" gives
    /// "131|M|0101", while a blank tax code gives "131|N|" plus the normalized name.
    /// </summary>
    private static string Key(string account,string taxCode,string name)
    {
        string mst=(taxCode??string.Empty).Trim();
        return account.Trim()+(mst.Length>0?"|M|"+mst:"|N|"+C1ExistingLookup.NormalizeName(name));
    }

    private readonly Dictionary<string,PartyC1Mapping> _mappings=new(
        StringComparer.OrdinalIgnoreCase);

    public void Set(string account,string taxCode,string sourceName,string code)
    {
        // The entry is skipped when the account or code is blank, or when both the tax code and
        // the name are blank.
        if(string.IsNullOrWhiteSpace(account)
            ||string.IsNullOrWhiteSpace(code)
            ||string.IsNullOrWhiteSpace(taxCode)&&string.IsNullOrWhiteSpace(sourceName))return;
        var mapping=new PartyC1Mapping(account.Trim(),taxCode?.Trim()??
            string.Empty,sourceName?.Trim()??string.Empty,code.Trim());
        // A later Set with the same key replaces the earlier entry, and keys compare ignoring
        // case.
        _mappings[Key(mapping.Account,mapping.TaxCode,mapping.SourceName)]=mapping;
    }

    public void ApplyTo(C1ExistingLookup lookup)
    {
        foreach(var mapping in _mappings.Values)
        {
            // Codes no longer on the ledger for that account are not applied.
            if(!lookup.KeyedByCode.Contains($"{mapping.Account}|{mapping.Code}"))continue;
            if(mapping.TaxCode.Length>0)
                lookup.ByTaxCode[$"{mapping.Account}|{mapping.TaxCode}"]=mapping.Code;
            else lookup.ByItemName[$"{mapping.Account}|{C1ExistingLookup.NormalizeName(mapping.SourceName)}"]=mapping.Code;
        }
    }

    public static PartyC1MappingStore Load(string companyPath,int year)
    {
        var store=new PartyC1MappingStore();
        string file=CompanyDataLayout.ConfigFile(companyPath,YearScopedConfig.FileName(FileName,year));
        if(!File.Exists(file))return store;
        // Any read or parse failure is rethrown as InvalidDataException naming the file.
        try
        {
            var raw=JsonSerializer.Deserialize<List<PartyC1Mapping>>(File.ReadAllText(file));
            if(raw is not null)foreach(var mapping in raw)
                if(mapping is not null)store.Set(mapping.Account,mapping.TaxCode,mapping.SourceName,mapping.Code);
        }
        catch(Exception ex){throw new InvalidDataException($"Không đọc được {file}.",ex);}
        return store;
    }

    private static readonly JsonSerializerOptions JsonOptions=new(){WriteIndented=true};

    public void Save(string companyPath,int year)
    {
        string file=CompanyDataLayout.ConfigFile(companyPath,YearScopedConfig.FileName(FileName,year));
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // The list is written to a .tmp file and then moved over the target, so a failed write
        // leaves the previous file in place.
        string temporary=file+".tmp";
        File.WriteAllText(temporary,JsonSerializer.Serialize(_mappings.Values.ToList(),JsonOptions));
        File.Move(temporary,file,overwrite:true);
    }
}
