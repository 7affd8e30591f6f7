namespace RecoveryWizard;

using System.Text.Json;

/// <summary>Saved fingerprints and stable LSNs for an analysed copy.</summary>
/// <param name="Version">Run file schema version.</param>
/// <param name="RunId">Identifier for the analysed batch.</param>
/// <param name="CreatedUtc">Time at which the record was created.</param>
/// <param name="SourceName">Source database name recorded at analysis time.</param>
/// <param name="SourceId">Source database GUID recorded at analysis time.</param>
/// <param name="CopyName">Recovery copy name recorded at analysis time.</param>
/// <param name="CopyId">Recovery copy GUID recorded at analysis time.</param>
/// <param name="FamilyId">Database family GUID recorded at analysis time.</param>
/// <param name="ForkId">Recovery fork GUID recorded at analysis time.</param>
/// <param name="BeginLsn">Beginning log sequence number.</param>
/// <param name="ChangeLsn">Change log sequence number.</param>
/// <param name="CommitLsn">Commit log sequence number.</param>
/// <param name="TransactionId">Transaction identifier.</param>
/// <param name="BatchSha256">Fingerprint of the generated SQL text.</param>
/// <param name="ForeignKeys">Foreign keys recorded for the generated batch, or <see langword="null"/> when there are none.</param>
/// <param name="RestorePoint">Exact UTC restore point recorded for the analysed copy, or <see langword="null"/> when derived from a log record.</param>
/// <param name="DeferForeignKeys">Whether the edited batch used deferred foreign-key checking.</param>
internal sealed record AnalysisRun(
    int Version,
    Guid RunId,
    DateTimeOffset CreatedUtc,
    string SourceName,
    Guid SourceId,
    string CopyName,
    Guid CopyId,
    Guid FamilyId,
    Guid ForkId,
    string BeginLsn,
    string ChangeLsn,
    string CommitLsn,
    string TransactionId,
    string BatchSha256,
    IReadOnlyList<string>? ForeignKeys = null,
    DateTime? RestorePoint = null,
    bool DeferForeignKeys = false)
{
    static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    const int MaximumBytes = 16 * 1024;

    /// <summary>Builds a durable analysis record from one regenerated preview.</summary>
    /// <param name="source">Source database raw identity.</param>
    /// <param name="copy">Recovery copy raw identity.</param>
    /// <param name="preview">Generated undo preview.</param>
    /// <param name="restorePoint">Exact UTC restore point recorded for the copy, or <see langword="null"/> for the source marked-transaction selector.</param>
    /// <param name="deferForeignKeys">Whether the edited batch used deferred foreign-key checking.</param>
    public static AnalysisRun Create(
        DatabaseInfo? source,
        DatabaseInfo copy,
        LogUndoPreview preview,
        DateTime? restorePoint = null,
        bool deferForeignKeys = false) =>
        new(
            Version: 1,
            RunId: Guid.NewGuid(),
            CreatedUtc: DateTimeOffset.UtcNow,
            SourceName: source?.Name ?? "",
            SourceId: source?.DatabaseGuid ?? Guid.Empty,
            CopyName: copy.Name,
            CopyId: copy.DatabaseGuid!.Value,
            FamilyId: copy.FamilyGuid!.Value,
            ForkId: copy.RecoveryForkGuid!.Value,
            BeginLsn: preview.BeginLsn,
            ChangeLsn: preview.ChangeLsn,
            CommitLsn: preview.CommitLsn,
            TransactionId: preview.TransactionId,
            BatchSha256: preview.Batch.Fingerprint,
            ForeignKeys: preview.ForeignKeys.Count == 0 ? null : preview.ForeignKeys,
            RestorePoint: restorePoint,
            DeferForeignKeys: deferForeignKeys);

    /// <summary>Writes an adjacent same-directory temporary file and replaces the final path.</summary>
    /// <param name="path">Wizard-owned ".run" file path.</param>
    /// <param name="cancellation">Cancellation token.</param>
    public async Task SaveAsync(string path, CancellationToken cancellation)
    {
        // The temporary file sits beside the target with a unique suffix, so the move stays in one
        // directory and a leftover from another save cannot be reused.
        var temporary = $"{path}.{Guid.NewGuid():N}.tmp";
        try
        {
            // The stream is disposed before the move so the file is flushed and closed when it
            // replaces the target.
            await using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write))
                await JsonSerializer.SerializeAsync(stream, this, Json, cancellation);
            // Overwrite is allowed, so an existing run file is replaced.
            File.Move(temporary, path, true);
        }
        finally
        {
            // This removes the temporary file after a serialization failure or cancellation. After
            // a successful move it no longer exists.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    /// <summary>Reads and validates a small wizard-owned analysis file.</summary>
    /// <param name="path">Run file path.</param>
    /// <param name="cancellation">Cancellation token.</param>
    public static async Task<AnalysisRun> ReadAsync(string path, CancellationToken cancellation)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The length is checked before parsing, so files over 16384 bytes or zero-length files are
        // rejected without being read.
        if (stream.Length is <= 0 or > MaximumBytes)
            throw new InvalidDataException("The analysis run file is empty or too large.");
        try
        {
            var run = await JsonSerializer.DeserializeAsync<AnalysisRun>(stream, Json, cancellation);
            // A valid run needs version 1, a nonempty RunId and CreatedUtc, a BeginLsn and a
            // 64-character fingerprint.
            if (run is null || run.Version != 1 || run.RunId == Guid.Empty
                || run.CreatedUtc == default || string.IsNullOrWhiteSpace(run.BeginLsn)
                || run.BatchSha256 is not { Length: 64 })
                throw new InvalidDataException("The analysis run file is incomplete or has an unsupported version.");
            return run;
        }
        catch (JsonException exception)
        {
            // Parse errors are rethrown as the same exception type that validation uses.
            throw new InvalidDataException("The file is not a valid analysis run.", exception);
        }
    }

    /// <summary>Regenerates the batch and verifies the selected copy is the analysed copy.</summary>
    /// <param name="connectionString">Connection string.</param>
    /// <param name="source">Selected source, or <see langword="null"/> when none was recorded.</param>
    /// <param name="copy">Selected recovery copy.</param>
    /// <param name="cancellation">Cancellation token.</param>
    /// <param name="credential">Credential used for every connection.</param>
    public async Task<LogUndoPreview> ResumeAsync(
        string connectionString,
        DatabaseInfo? source,
        DatabaseInfo copy,
        CancellationToken cancellation,
        Microsoft.Data.SqlClient.SqlCredential? credential = null)
    {
        // A source recorded as absent is stored as an empty name and Guid.Empty, so a null source
        // only matches a run saved without one. The source family is compared only when a source
        // is selected, while the copy's family and recovery fork must always match.
        if ((source?.Name ?? "") != SourceName
            || (source?.DatabaseGuid ?? Guid.Empty) != SourceId
            || copy.Name != CopyName
            || copy.DatabaseGuid != CopyId
            || (source is not null && source.FamilyGuid != FamilyId)
            || copy.FamilyGuid != FamilyId
            || copy.RecoveryForkGuid != ForkId)
            throw new InvalidOperationException("The selected databases do not match the saved run.");
        // A recorded restore point selects regeneration at that time with the saved deferral flag.
        // Otherwise regeneration starts from the saved BeginLsn with the recorded foreign keys.
        LogUndoPreview preview = RestorePoint is { } restorePoint
            ? await SyntheticLogUndo.GenerateAtAsync(connectionString, copy, restorePoint, DeferForeignKeys, cancellation, credential)
            : await SyntheticLogUndo.GenerateAsync(connectionString, source, copy, BeginLsn, cancellation, ForeignKeys, credential);
        // Every regenerated value is compared, including the batch fingerprint, so any change in
        // the log evidence or the generated SQL stops the resume. BeginLsn is not compared here.
        if (preview.ChangeLsn != ChangeLsn || preview.CommitLsn != CommitLsn
            || preview.TransactionId != TransactionId || preview.Batch.Fingerprint != BatchSha256)
            throw new InvalidOperationException("The current log evidence and batch do not match the saved run.");
        return preview;
    }
}
