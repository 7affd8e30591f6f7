/*
 * Tests the analysis space estimate, the analysis database's default name, and the update client's
 * version check against a one-shot local HTTP server.
 */
using System.Net;
using System.Text;

namespace RecoveryWizard.Tests;

public class SizesAndUpdatesTests
{
    private const long MiB = 1024 * 1024;

    [Fact]
    public void AnalysisSpaceHasAFloorTriplesTheLogAndThrowsOnOverflow()
    {
        // A 10 MiB log gives the 64 MiB floor, and a 100 MiB log triples to 300 MiB. Tripling
        // long.MaxValue / 2 overflows and throws instead of wrapping.
        Assert.Equal(64 * MiB, new DatabaseSizes(0, 0, 10 * MiB).EstimatedAnalysisBytes);
        Assert.Equal(300 * MiB, new DatabaseSizes(0, 0, 100 * MiB).EstimatedAnalysisBytes);
        Assert.Throws<OverflowException>(() => new DatabaseSizes(0, 0, long.MaxValue / 2).EstimatedAnalysisBytes);
    }

    [Fact]
    public void StorageNameFitsInSysname()
    {
        // A 200-character name is cut to 119 characters, so adding the 9-character "_Analysis"
        // gives 128, the sysname limit.
        Assert.Equal(new string('w', 119) + "_Analysis", AnalysisStorage.DefaultName(new string('w', 200)));
        Assert.Equal("Sales_Copy_Analysis", AnalysisStorage.DefaultName("Sales_Copy"));
    }

    [Fact]
    public async Task UpdateCheckReadsThePublishedVersion()
    {
        var latest = await Serve("""{"version":"99.1.0"}""", SolvetecUpdateClient.GetLatestVersionAsync);

        Assert.Equal(new Version(99, 1, 0), latest);
        Assert.True(SolvetecUpdateClient.IsNewer(latest, AppVersion.Current));
        Assert.False(SolvetecUpdateClient.IsNewer(AppVersion.Current, AppVersion.Current));
        Assert.False(SolvetecUpdateClient.IsNewer(new Version(1, 0), new Version(1, 0, 0, 0)));
    }

    /// <summary>
    /// A body with no version, with an unparsable version, or that is not JSON is refused with
    /// InvalidDataException.
    /// </summary>
    [Theory]
    [InlineData("""{"name":"wizard"}""")]
    [InlineData("""{"version":"next"}""")]
    [InlineData("not json")]
    public async Task UpdateCheckRefusesADocumentWithoutVersion(string body) =>
        await Assert.ThrowsAsync<InvalidDataException>(() => Serve(body, SolvetecUpdateClient.GetLatestVersionAsync));

    /// <summary>
    /// Serves one response with the body from 127.0.0.1 while the request runs.
    /// </summary>
    private static async Task<T> Serve<T>(string body, Func<Uri, CancellationToken, Task<T>> request)
    {
        using var listener = new HttpListener();
        var port = Databases.FreePort();
        var address = new Uri($"http://127.0.0.1:{port}/version.json");
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // Answers exactly one request with the body, then closes the response.
        var served = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            var bytes = Encoding.UTF8.GetBytes(body);
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        });
        var result = await request(address, CancellationToken.None);
        // The server task is awaited after the request so that any error on the serving side fails
        // the test.
        await served;
        return result;
    }
}
