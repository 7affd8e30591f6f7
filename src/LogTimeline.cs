namespace RecoveryWizard;

/// <summary>
/// The online log's range and its row-changing transactions, ordered by begin LSN. Saved as JSON
/// in the analysis database.
/// </summary>
internal sealed record LogTimeline(DateTime Start, DateTime End, IReadOnlyList<TimelineTransaction> Transactions);

/// <summary>
/// Committed is null while the transaction has no commit record.
/// </summary>
internal sealed record TimelineTransaction(string BeginLsn, DateTime Began, DateTime? Committed, bool Aborted);
