namespace DalraTec.Domain.Entities.Accounting;

/// <summary>
/// One material/ingredient in a dish's recipe, with the amount needed to make ONE
/// serving of the dish. <see cref="QtyPerDish"/> is expressed per serving; multiplying
/// by the batch's dish count gives the total material required for that COGS header.
/// </summary>
public sealed record BomComponent(string Material, string Unit, decimal QtyPerDish)
{
    /// <summary>
    /// Material code (c1no) — e.g. "141600000001". Empty unless filled by the import path.
    /// </summary>
    public string MaterialCode { get; init; } = string.Empty;

    /// <summary>
    /// Accounting account of the material (e.g. "152", "142") — lets the COGS header know if
    /// this component is a direct consumption (152) or a WIP/prepared transfer (142). Empty
    /// unless filled by the import path.
    /// </summary>
    public string MaterialAccount { get; init; } = string.Empty;
}
