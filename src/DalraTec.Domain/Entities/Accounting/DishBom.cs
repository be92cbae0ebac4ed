using System.Collections.Generic;

namespace DalraTec.Domain.Entities.Accounting;

/// <summary>
/// One dish's bill of materials — the materials (with per-serving qty) that go into
/// making one serving of <see cref="Dish"/>.
/// </summary>
public sealed class DishBom
{
    public string Dish { get; set; } = string.Empty;
    /// <summary>
    /// Settable as a whole and not guarded against null. Quantities in it are per serving.
    /// </summary>
    public List<BomComponent> Components { get; set; } = new();
}
