namespace DalraTec.Domain.Entities.Accounting;

/// <summary>Loại dữ liệu master.</summary>
public enum MasterDataKind
{
    /// <summary>
    /// Dmdv is 0, the value held by an unset field.
    /// </summary>
    Dmdv = 0,
    C1 = 1,
}
