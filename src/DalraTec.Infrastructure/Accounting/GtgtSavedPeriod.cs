using System;
using System.Collections.Generic;
using DalraTec.Domain.Entities.Accounting;

namespace DalraTec.Infrastructure.Accounting;

/// <summary>One quarterly GTGT declaration with its purchase and sale rows. <see cref="IsSaved"/>
/// and <see cref="SavedAt"/> are set when the period is saved through the store.</summary>
public sealed class GtgtSavedPeriod
{
    public int Quy { get; set; }
    public int Nam { get; set; }
    public string Mst { get; set; } = string.Empty;
    public string TenNNT { get; set; } = string.Empty;
    /// <summary>
    /// These defaults keep the values non-null on construction. JSON can still set them to null,
    /// which the store refills.
    /// </summary>
    public Gtgt01Declaration Declaration { get; set; } = new();
    public List<GtgtMuaVaoRow> MuaVao { get; set; } = new();
    public List<GtgtBanRaRow> BanRa { get; set; } = new();
    /// <summary>
    /// Stays false on a quarter created only to receive a carry.
    /// </summary>
    public bool IsSaved { get; set; }
    public DateTimeOffset? SavedAt { get; set; }
}
