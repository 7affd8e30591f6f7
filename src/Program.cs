using System.Net.Http;
using System.Security.Principal;
using System.Text.Json;
using System.Windows;
using Microsoft.Data.SqlClient;

namespace RecoveryWizard;

internal sealed record DatabaseSizes(long DataBytes, long LogBytes, long UsedLogBytes)
{
    /// <summary>
    /// Floor 64 MiB: 10 MiB used gives 64 MiB. Overflow throws.
    /// </summary>
    public long EstimatedAnalysisBytes => Math.Max(64L * 1024 * 1024, checked(UsedLogBytes * 3));
}
