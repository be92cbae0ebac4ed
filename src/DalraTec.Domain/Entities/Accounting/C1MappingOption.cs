namespace DalraTec.Domain.Entities.Accounting;

/// <summary>
/// One existing DMC1 row the accountant may map an otherwise-unknown material to, instead of
/// letting <c>DanhMuc_Sua_Them</c> create a new one.
/// </summary>
public sealed record C1MappingOption(string Code, string Name)
{
    /// <summary>
    /// A blank or whitespace-only name shows the code alone. Otherwise it shows "code — name".
    /// </summary>
    public string Display => string.IsNullOrWhiteSpace(Name) ? Code : Code + " — " + Name;
}
