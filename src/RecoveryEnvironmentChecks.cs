/*
 * Defines the two ways a database copy can be taken and every end state a recovery run can report.
 */
using System.Text.Json;
using Microsoft.Data.SqlClient;
using Microsoft.Win32;

namespace RecoveryWizard;

enum DatabaseCopyMode
{
    Vss,
    ServerStopped
}

enum RecoveryOutcome
{
    Cancelled,
    RollbackVerified,
    RollbackVerificationPending,
    FailedBeforeCommit,
    CommitUncertain,
    CommittedVerificationPending,
    CommittedVerified
}
