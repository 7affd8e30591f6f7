using System.Data;
using Microsoft.Data.SqlClient;

namespace RecoveryWizard;

/// <summary>
/// A user database as listed on connection. A GUID is null where sys.database_recovery_status
/// does not show it to the login.
/// </summary>
internal sealed record DatabaseInfo(
    int Id, string Name, bool IsReadOnly, Guid? DatabaseGuid, Guid? FamilyGuid, Guid? RecoveryForkGuid);

/// <summary>
/// The connected server, shown as "Name · Edition · Version · Authentication".
/// </summary>
internal sealed record SqlServerInfo(string Name, string Edition, string Version, string Authentication);

/// <summary>
/// RESTORE HEADERONLY's BackupType codes.
/// </summary>
internal enum BackupType
{
    Database = 1,
    Log = 2,
    Differential = 5
}

/// <summary>
/// One backup set as RESTORE HEADERONLY lists it. LSNs are numeric(25,0).
/// </summary>
internal sealed record BackupHeader(
    BackupType Type, int Position, bool HasBackupChecksums, bool IsDamaged, bool HasIncompleteMetadata,
    bool IsSnapshot, Guid? FamilyGuid, Guid? BackupSetId, decimal? FirstLsn, decimal? LastLsn,
    decimal? CheckpointLsn, Guid? DifferentialBaseId, decimal? DifferentialBaseLsn, Guid? FirstFork,
    Guid? LastFork, decimal? ForkPointLsn);

internal static class SqlDiscovery
{
    /// <summary>
    /// Opens the connection string as given and reads the server, then the online user databases
    /// the login can access, ordered by name.
    /// </summary>
    public static async Task<(SqlServerInfo Server, List<DatabaseInfo> Databases)> ConnectAsync(
        string connectionString, SqlCredential? credential, CancellationToken cancellation)
    {
        await using var connection = new SqlConnection(connectionString, credential);
        await connection.OpenAsync(cancellation);
        await using var command = new SqlCommand("""
            SELECT CONVERT(nvarchar(128), SERVERPROPERTY('ServerName')),
                   CONVERT(nvarchar(128), SERVERPROPERTY('Edition')),
                   CONVERT(nvarchar(128), SERVERPROPERTY('ProductVersion')),
                   SUSER_SNAME();
            SELECT d.database_id, d.name, d.is_read_only, r.database_guid, r.family_guid, r.recovery_fork_guid
            FROM sys.databases AS d
            LEFT JOIN sys.database_recovery_status AS r ON r.database_id = d.database_id
            WHERE d.database_id > 4 AND d.state = 0 AND HAS_DBACCESS(d.name) = 1
            ORDER BY d.name;
            """, connection) { CommandTimeout = 15 };
        await using var reader = await command.ExecuteReaderAsync(cancellation);
        if (!await reader.ReadAsync(cancellation))
            throw new InvalidOperationException("SQL Server did not describe itself.");
        // Integrated security is the only Windows authentication the wizard builds.
        var authentication = new SqlConnectionStringBuilder(connectionString).IntegratedSecurity
            ? "Windows authentication" : "SQL Server authentication";
        var server = new SqlServerInfo(reader.GetString(0), reader.GetString(1), reader.GetString(2),
            $"{authentication} ({reader.GetString(3)})");
        await reader.NextResultAsync(cancellation);
        var databases = new List<DatabaseInfo>();
        while (await reader.ReadAsync(cancellation))
        {
            databases.Add(new DatabaseInfo(reader.GetInt32(0), reader.GetString(1), reader.GetBoolean(2),
                reader.IsDBNull(3) ? null : reader.GetGuid(3),
                reader.IsDBNull(4) ? null : reader.GetGuid(4),
                reader.IsDBNull(5) ? null : reader.GetGuid(5)));
        }
        return (server, databases);
    }

    /// <summary>
    /// A striped set lists its device files in one path, separated by ';'. For example,
    /// "a.bak; b.bak;" gives a.bak and b.bak.
    /// </summary>
    public static string[] BackupDevices(string path) =>
        path.Split(';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// Builds RESTORE {verb} FROM DISK = @device0, DISK = @device1…{options}, with each device
    /// file of the path passed as a parameter.
    /// </summary>
    public static SqlCommand BackupReadCommand(
        SqlConnection connection, string verb, string path, string options)
    {
        var command = new SqlCommand { Connection = connection, CommandTimeout = 120 };
        var devices = BackupDevices(path).Select((device, index) =>
        {
            var name = $"@device{index}";
            command.Parameters.Add(name, SqlDbType.NVarChar, 4000).Value = device;
            return "DISK = " + name;
        }).ToArray();
        command.CommandText = $"RESTORE {verb} FROM {string.Join(", ", devices)}{options};";
        return command;
    }

    public static async Task<IReadOnlyList<BackupHeader>> ReadBackupHeadersAsync(
        string connectionString, SqlCredential? credential, string path, CancellationToken cancellation)
    {
        await using var connection = new SqlConnection(connectionString, credential);
        await connection.OpenAsync(cancellation);
        await using var command = BackupReadCommand(connection, "HEADERONLY", path, "");
        await using var rows = await command.ExecuteReaderAsync(cancellation);
        T? Optional<T>(string column) where T : struct
        {
            var ordinal = rows.GetOrdinal(column);
            return rows.IsDBNull(ordinal) ? null : rows.GetFieldValue<T>(ordinal);
        }
        bool Flag(string column) => rows.GetBoolean(rows.GetOrdinal(column));
        var headers = new List<BackupHeader>();
        while (await rows.ReadAsync(cancellation))
        {
            headers.Add(new BackupHeader(
                (BackupType)Convert.ToInt32(rows["BackupType"], System.Globalization.CultureInfo.InvariantCulture),
                Convert.ToInt32(rows["Position"], System.Globalization.CultureInfo.InvariantCulture),
                Flag("HasBackupChecksums"), Flag("IsDamaged"), Flag("HasIncompleteMetaData"), Flag("IsSnapshot"),
                Optional<Guid>("FamilyGUID"), Optional<Guid>("BackupSetGUID"),
                Optional<decimal>("FirstLSN"), Optional<decimal>("LastLSN"), Optional<decimal>("CheckpointLSN"),
                Optional<Guid>("DifferentialBaseGUID"), Optional<decimal>("DifferentialBaseLSN"),
                Optional<Guid>("FirstRecoveryForkID"), Optional<Guid>("RecoveryForkID"),
                Optional<decimal>("ForkPointLSN")));
        }
        return headers;
    }
}
