using System.Collections.Generic;

namespace RecoveryWizard;

internal sealed record LogUndoPreview(
    RecoveryBatch Batch,
    string TransactionId,
    string BeginLsn,
    string CommitLsn,
    IReadOnlyList<LogUndoRow> Rows,
    IReadOnlyList<string> ForeignKeys)
{
    /// <summary>
    /// Rows must hold at least one row, or this throws.
    /// </summary>
    public string ChangeLsn => Rows[0].Lsn;
}

/// <summary>
/// One decoded change. A null value means the row is absent in that state.
/// </summary>
internal sealed record LogUndoRow(
    string Lsn, string Table, int Key, string Operation, string? CurrentValue, string? RestoredValue);
