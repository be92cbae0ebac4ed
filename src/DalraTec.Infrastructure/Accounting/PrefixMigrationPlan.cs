namespace DalraTec.Infrastructure.Accounting;

/// <summary>Per-DBF impact report, one row per file the migration touches.</summary>
public sealed record PrefixFileImpact(string FileName, string Kind, int RecordsAffected);

/// <summary>
/// Pre-computed change set for a C1 prefix migration.
/// </summary>
public sealed record PrefixMigrationPlan(
    string OldPrefix,
    string NewPrefix,
    IReadOnlyList<(string OldCode, string NewCode)> Renames,
    IReadOnlyList<string> SkippedCollisions,
    IReadOnlyList<PrefixFileImpact> Files)
{
    public int CodeCount => Renames.Count;

    public int TotalRecords => Files.Sum(f => f.RecordsAffected);

    /// <summary>
    /// Renames with no affected records, or records with no renames, still count as no work.
    /// </summary>
    public bool HasWork => Renames.Count > 0 && TotalRecords > 0;
}

/// <summary>Result of an applied migration — files written, records changed, backups taken, errors.</summary>
public sealed record PrefixMigrationResult(
    int FilesChanged,
    int RecordsChanged,
    IReadOnlyList<string> Backups,
    IReadOnlyList<string> Errors)
{
    /// <summary>
    /// Ok depends only on Errors, so a run that changed nothing still counts as Ok.
    /// </summary>
    public bool Ok => Errors.Count == 0;
}
