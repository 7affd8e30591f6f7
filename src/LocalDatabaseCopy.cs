/*
 * Makes a local copy of a user database by copying its single data file and single log file beside
 * the originals, then attaching the copies under the name with "_Copy" appended. PrepareAsync runs
 * every check first: it requires administrator rights, confirms the database identity by GUID,
 * requires exactly one data file and one log file, refuses an existing copy database or copy file,
 * and records the volume of each file. CreateAsync then takes that record and copies the files in
 * one of two ways. In the first, it stops the SQLEXPRESS service around a plain file copy. In the
 * second, it suspends writes, takes VSS shadow copies of the volumes, records a metadata-only
 * snapshot backup and copies from the shadows. It then attaches the copied files and reads the new
 * database back through SqlDiscovery.ConnectAsync. The copy paths derived from the record are
 * shared by the existence check, both copy modes and the attach.
 */
using System.Data;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.ServiceProcess;
using Microsoft.Data.SqlClient;

namespace RecoveryWizard;

/// <summary>
/// A checked request to copy one database's data and log file and attach them as the database's
/// name with "_Copy" appended. The volumes are the mount points that hold the original files.
/// </summary>
internal sealed record LocalDatabaseCopy(
    DatabaseInfo Database, string CopyName, string DataFile, string LogFile, string DataVolume, string LogVolume)
{
    /// <summary>
    /// The stopped-server mode always stops and restarts this one Windows service; the name is not
    /// taken from the connection string.
    /// </summary>
    private const string ServiceName = "MSSQL$SQLEXPRESS";
    /// <summary>
    /// Applied separately to each wait: the server stopping, the server starting, and each
    /// dependent service starting.
    /// </summary>
    private static readonly TimeSpan ServiceTimeout = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Beside the original, named as NativeRestorePlan names its files, e.g. Sales_Copy.mdf.
    /// </summary>
    public string CopyDataFile => Path.Combine(Path.GetDirectoryName(DataFile)!, CopyName + ".mdf");

    /// <summary>
    /// Placed beside the original log file, so D:\Logs\Sales.ldf for copy name Sales_Copy gives
    /// D:\Logs\Sales_Copy_log.ldf.
    /// </summary>
    public string CopyLogFile => Path.Combine(Path.GetDirectoryName(LogFile)!, CopyName + "_log.ldf");

    /// <summary>
    /// Runs every check that can fail before the lead confirms any downtime.
    /// </summary>
    public static async Task<LocalDatabaseCopy> PrepareAsync(
        string connectionString, SqlCredential? credential, DatabaseInfo database, DatabaseCopyMode mode,
        CancellationToken cancellation)
    {
        // Stopping a service and creating a shadow copy both need an elevated process.
        using (var identity = WindowsIdentity.GetCurrent())
            if (!new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator))
                throw new InvalidOperationException("Both copy modes require running the wizard as a Windows administrator.");
        // The same name is checked against DB_ID below and used for both copy file names, so the
        // two checks agree.
        var copyName = database.Name + "_Copy";
        await using var connection = new SqlConnection(connectionString, credential);
        await connection.OpenAsync(cancellation);
        // A missing GUID is sent as NULL and never matches, so it fails as a changed identity.
        await using var files = new SqlCommand("""
            IF NOT EXISTS (SELECT 1 FROM sys.database_recovery_status WHERE database_id = @id AND database_guid = @guid)
                THROW 51400, 'The selected database changed since it was listed.', 1;
            IF (SELECT COUNT(*) FROM sys.master_files WHERE database_id = @id) <> 2
                OR (SELECT COUNT(DISTINCT type) FROM sys.master_files WHERE database_id = @id AND type IN (0, 1)) <> 2
                THROW 51401, 'A database copy requires exactly one data file and one log file.', 1;
            IF DB_ID(@copy) IS NOT NULL
                THROW 51402, 'A database with the copy''s name already exists.', 1;
            SELECT f.physical_name, v.volume_mount_point
            FROM sys.master_files AS f
            CROSS APPLY sys.dm_os_volume_stats(f.database_id, f.file_id) AS v
            WHERE f.database_id = @id
            ORDER BY f.type;
            """, connection) { CommandTimeout = 15 };
        // The id and GUID together pin the database that was listed, so a database dropped and
        // recreated under the same id fails with error 51400.
        files.Parameters.Add("@id", SqlDbType.Int).Value = database.Id;
        files.Parameters.Add("@guid", SqlDbType.UniqueIdentifier).Value = database.DatabaseGuid ?? (object)DBNull.Value;
        // A length of 128 matches sysname, the type of database names.
        files.Parameters.Add("@copy", SqlDbType.NVarChar, 128).Value = copyName;
        var located = new List<(string File, string Volume)>();
        // Each THROW in the batch ends the command with a SqlException, so no rows are read unless
        // all three checks pass.
        await using (var rows = await files.ExecuteReaderAsync(cancellation))
        {
            // Each of the two files yields one row through CROSS APPLY, giving the file path and
            // the mount point of its volume.
            while (await rows.ReadAsync(cancellation))
                located.Add((rows.GetString(0), rows.GetString(1)));
        }
        // Ordered by type, so the data file comes first.
        if (located is not [var data, var log])
            throw new InvalidOperationException("SQL Server did not report the volumes of the database files.");
        // The record is built before the existence check because CopyDataFile and CopyLogFile are
        // derived from it.
        var request = new LocalDatabaseCopy(database, copyName, data.File, log.File, data.Volume, log.Volume);
        // sys.dm_os_file_exists tests the paths as the server sees them, and a directory with the
        // copy's name is refused as well as a file.
        await using var exists = new SqlCommand("""
            IF EXISTS (SELECT 1 FROM sys.dm_os_file_exists(@data) WHERE file_exists = 1 OR file_is_a_directory = 1)
                OR EXISTS (SELECT 1 FROM sys.dm_os_file_exists(@log) WHERE file_exists = 1 OR file_is_a_directory = 1)
                THROW 51403, 'A file for the copy already exists beside the database files.', 1;
            """, connection) { CommandTimeout = 15 };
        exists.Parameters.Add("@data", SqlDbType.NVarChar, 4000).Value = request.CopyDataFile;
        exists.Parameters.Add("@log", SqlDbType.NVarChar, 4000).Value = request.CopyLogFile;
        // Nothing is read back; a THROW surfaces as a SqlException, and success returns the
        // request.
        await exists.ExecuteNonQueryAsync(cancellation);
        return request;
    }

    /// <summary>
    /// Copies the files in the chosen mode, attaches them and returns the copy as ConnectAsync
    /// lists it.
    /// </summary>
    public static async Task<DatabaseInfo> CreateAsync(
        string connectionString, SqlCredential? credential, LocalDatabaseCopy request, DatabaseCopyMode mode)
    {
        // Stopping and starting services blocks for up to ServiceTimeout per wait, so that work
        // runs on a pool thread.
        if (mode == DatabaseCopyMode.ServerStopped)
            await Task.Run(request.CopyWithServerStopped);
        else
            await request.CopyFromShadowAsync(connectionString, credential);
        // A new connection is opened after copying, since the stopped-server mode has restarted
        // the server in the meantime.
        await using (var connection = new SqlConnection(connectionString, credential))
        {
            await connection.OpenAsync();
            // sp_attach_db attaches the two copied files as a new database named CopyName.
            await using var attach = new SqlCommand(
                "EXEC sys.sp_attach_db @dbname = @name, @filename1 = @data, @filename2 = @log;", connection)
            { CommandTimeout = 120 };
            attach.Parameters.Add("@name", SqlDbType.NVarChar, 128).Value = request.CopyName;
            attach.Parameters.Add("@data", SqlDbType.NVarChar, 260).Value = request.CopyDataFile;
            attach.Parameters.Add("@log", SqlDbType.NVarChar, 260).Value = request.CopyLogFile;
            await attach.ExecuteNonQueryAsync();
        }
        // The list is read again so the returned DatabaseInfo has the id and GUIDs the server
        // assigned. It holds only online databases this login can access, so a copy outside that
        // list throws.
        var (_, databases) = await SqlDiscovery.ConnectAsync(connectionString, credential, CancellationToken.None);
        return databases.SingleOrDefault(database => database.Name == request.CopyName)
            ?? throw new InvalidOperationException("The attached copy is not accessible to this login.");
    }

    /// <summary>
    /// Copies the files while the database engine is stopped, so they are read while nothing writes
    /// to them.
    /// </summary>
    private void CopyWithServerStopped()
    {
        // DependentServices is captured before the stop, because after the stop none of the
        // dependent services would show as running.
        using var server = new ServiceController(ServiceName);
        // Stop also stops the dependent services, so those running now are started again after
        // the server.
        var running = server.DependentServices
            .Where(service => service.Status == ServiceControllerStatus.Running).ToArray();
        try
        {
            // Stop returns before the service has stopped; the wait that follows throws a
            // TimeoutException if it takes longer than ServiceTimeout.
            server.Stop();
            server.WaitForStatus(ServiceControllerStatus.Stopped, ServiceTimeout);
            // File.Copy does not overwrite here, so an existing target throws; PrepareAsync has
            // already refused existing copy files.
            try
            {
                File.Copy(DataFile, CopyDataFile);
                File.Copy(LogFile, CopyLogFile);
            }
            finally
            {
                // Runs whether or not the copy succeeded, so a failed copy still brings the server
                // back before the error propagates.
                server.Start();
                server.WaitForStatus(ServiceControllerStatus.Running, ServiceTimeout);
                // Only the dependents that were running before the stop are restarted. Each one is
                // started after the server, because it cannot run without the server.
                foreach (var dependent in running)
                {
                    dependent.Start();
                    dependent.WaitForStatus(ServiceControllerStatus.Running, ServiceTimeout);
                }
            }
        }
        catch (System.ServiceProcess.TimeoutException error)
        {
            // A timeout in either the stop or a start is reported as one InvalidOperationException
            // that keeps the original as its inner exception.
            throw new InvalidOperationException("A SQL Server service did not stop or start in time.", error);
        }
    }

    /// <summary>
    /// Suspends the database, takes one shadow per distinct volume, records a metadata-only backup
    /// that resumes writes, copies from the shadows and always deletes them. Writes are resumed on
    /// each path: by the OFF statement if a shadow fails, otherwise by the backup.
    /// </summary>
    private async Task CopyFromShadowAsync(string connectionString, SqlCredential? credential)
    {
        // The name is quoted as an identifier by doubling each closing bracket, so a]b becomes
        // [a]]b].
        var database = "[" + Database.Name.Replace("]", "]]") + "]";
        await using var connection = new SqlConnection(connectionString, credential);
        await connection.OpenAsync();
        await ExecuteAsync(connection, $"ALTER DATABASE {database} SET SUSPEND_FOR_SNAPSHOT_BACKUP = ON;");
        // Keys compare ignoring case, so "C:\" and "c:\" name the same shadow.
        var shadows = new Dictionary<string, ManagementObject>(StringComparer.OrdinalIgnoreCase);
        try
        {
            try
            {
                // If the data and log files share a volume, only one shadow is created and both
                // files are read from it.
                foreach (var volume in new[] { DataVolume, LogVolume }.Distinct(StringComparer.OrdinalIgnoreCase))
                    shadows[volume] = await Task.Run(() => CreateShadow(volume));
            }
            catch
            {
                // Without a snapshot, writes resume and no snapshot backup is recorded.
                await ExecuteAsync(connection, $"ALTER DATABASE {database} SET SUSPEND_FOR_SNAPSHOT_BACKUP = OFF;");
                // After writes resume, the original error is rethrown, and the finally block still
                // deletes any shadow already created.
                throw;
            }
            // Recording the snapshot backup resumes writes.
            await ExecuteAsync(connection, $"BACKUP DATABASE {database} TO DISK = @file WITH METADATA_ONLY;",
                Path.ChangeExtension(CopyDataFile, ".bkm"));
            // The copies run after writes resume; the shadows still hold the files as they were
            // while suspended.
            await Task.Run(() =>
            {
                File.Copy(ShadowPath(shadows[DataVolume], DataVolume, DataFile), CopyDataFile);
                File.Copy(ShadowPath(shadows[LogVolume], LogVolume, LogFile), CopyLogFile);
            });
        }
        finally
        {
            // Holds only the shadows that were actually created, so a failure partway through
            // creating them deletes just those.
            foreach (var shadow in shadows.Values)
            {
                // Delete removes the shadow copy from the system; Dispose only releases the WMI
                // object.
                shadow.Delete();
                shadow.Dispose();
            }
        }
    }

    private static async Task ExecuteAsync(SqlConnection connection, string sql, string? file = null)
    {
        await using var command = new SqlCommand(sql, connection) { CommandTimeout = 120 };
        if (file is not null)
            command.Parameters.Add("@file", SqlDbType.NVarChar, 4000).Value = file;
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Creates a client-accessible VSS shadow copy of a volume such as C:\ through WMI.
    /// </summary>
    private static ManagementObject CreateShadow(string volume)
    {
        try
        {
            using var shadowCopies = new ManagementClass(@"root\cimv2", "Win32_ShadowCopy", null);
            using var input = shadowCopies.GetMethodParameters("Create");
            input["Volume"] = volume;
            input["Context"] = "ClientAccessible";
            using var output = shadowCopies.InvokeMethod("Create", input, null);
            // Any nonzero ReturnValue is a failure, and the error message quotes the code
            // unchanged.
            if (Convert.ToUInt32(output["ReturnValue"], System.Globalization.CultureInfo.InvariantCulture) != 0)
                throw new InvalidOperationException($"The shadow copy of {volume} failed (code {output["ReturnValue"]}).");
            // The new shadow is loaded by its ID so the caller can read DeviceObject for
            // ShadowPath and later delete it.
            var shadow = new ManagementObject($@"root\cimv2:Win32_ShadowCopy.ID='{output["ShadowID"]}'");
            shadow.Get();
            return shadow;
        }
        catch (Exception error) when (error is ManagementException or COMException)
        {
            // WMI and COM failures are wrapped with the volume in the message, matching the error
            // thrown for a nonzero return code.
            throw new InvalidOperationException($"The shadow copy of {volume} failed. {error.Message}", error);
        }
    }

    /// <summary>
    /// For example, C:\Data\Sales.mdf on volume C:\ reads from
    /// \\?\GLOBALROOT\Device\HarddiskVolumeShadowCopy1\Data\Sales.mdf.
    /// </summary>
    private static string ShadowPath(ManagementObject shadow, string volume, string file) =>
        Path.Join((string)shadow["DeviceObject"], file[volume.Length..]);
}
