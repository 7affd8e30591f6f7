/*
 * Holds database size figures with an analysis space estimate, exposes the running assembly's
 * version, and reads the latest release version from a remote JSON document. The update check
 * fetches the document over one shared HttpClient, extracts its "version" string, and IsNewer can
 * compare the result with AppVersion.Current.
 */
using System.Net.Http;
using System.Security.Principal;
using System.Text.Json;
using System.Windows;
using Microsoft.Data.SqlClient;

namespace RecoveryWizard;

internal sealed record DatabaseSizes(long DataBytes, long LogBytes, long UsedLogBytes)
{
    /// <summary>
    /// Three times the used log, floored at 64 MiB: 10 MiB used gives 30 MiB, raised to 64 MiB.
    /// checked throws OverflowException rather than wrapping.
    /// </summary>
    public long EstimatedAnalysisBytes => Math.Max(64L * 1024 * 1024, checked(UsedLogBytes * 3));
}

internal static class AppVersion
{
    /// <summary>
    /// The assembly version that the project's Version sets.
    /// </summary>
    public static Version Current { get; } = typeof(AppVersion).Assembly.GetName().Version ?? new Version(0, 0);
}

internal static class SolvetecUpdateClient
{
    private static readonly Uri VersionDocument = new("https://downloads.example/mssqllogundo/version.json");
    /// <summary>
    /// One static client serves every check; a request ends after 10 seconds or on cancellation.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    public static Task<Version> GetLatestVersionAsync(CancellationToken cancellation) =>
        GetLatestVersionAsync(VersionDocument, cancellation);

    /// <summary>
    /// Reads a document such as {"version":"1.2.0"}. A body without a parsable version throws
    /// InvalidDataException; a failed request throws HttpRequestException.
    /// </summary>
    public static async Task<Version> GetLatestVersionAsync(Uri address, CancellationToken cancellation)
    {
        using var response = await Http.GetAsync(address, cancellation);
        response.EnsureSuccessStatusCode();
        var body = await response.Content.ReadAsStringAsync(cancellation);
        try
        {
            using var document = JsonDocument.Parse(body);
            // A non-object root, a missing key, a non-string value or text like "1" (TryParse
            // needs major.minor) falls through to the throw below.
            if (document.RootElement.ValueKind == JsonValueKind.Object &&
                document.RootElement.TryGetProperty("version", out var version) &&
                version.ValueKind == JsonValueKind.String &&
                Version.TryParse(version.GetString(), out var latest))
                return latest;
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("The update document is not valid JSON.", exception);
        }
        throw new InvalidDataException("The update document has no valid version.");
    }

    /// <summary>
    /// Missing parts count as 0, so 1.2 and 1.2.0.0 are the same version.
    /// </summary>
    public static bool IsNewer(Version latest, Version current)
    {
        // Absent Build and Revision read as -1, so the raw comparison would rank 1.2 below
        // 1.2.0.0.
        static Version Full(Version value) =>
            new(value.Major, value.Minor, Math.Max(value.Build, 0), Math.Max(value.Revision, 0));
        return Full(latest) > Full(current);
    }
}
