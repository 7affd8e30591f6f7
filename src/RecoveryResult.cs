/*
 * Declares records for a recovery outcome with message, and log-row location evidence.
 */
namespace RecoveryWizard;

internal sealed record RecoveryResult(RecoveryOutcome Outcome, string Message);

internal sealed record LogRowEvidence(
    long AllocationId, string PhysicalLocation);
