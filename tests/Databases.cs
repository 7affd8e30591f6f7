using System.Net;
using System.Net.Sockets;

namespace RecoveryWizard.Tests;

/// <summary>
/// Databases and endpoints shared by the tests. Nothing listens on the loopback port.
/// </summary>
internal static class Databases
{
    public const string Local = "Data Source=tcp:127.0.0.1,1;Connect Timeout=3";

    public static readonly DatabaseInfo Copy = new(7, "SqlLogRecovery_Fixture_1_Copy", false,
        Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());

    public static RecoveryBatch Update(string table, int key, string current, string restored,
        IReadOnlyList<RecoveryForeignKey>? foreignKeys = null) =>
        new(Local, null, Copy, "dbo", table, "Id", key, "Value", current, restored, null, foreignKeys);

    /// <summary>
    /// A loopback port that was free a moment ago.
    /// </summary>
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
