/*
 * Connects to the server without a catalog, reads one database's flag from sys.databases and
 * returns it as a bool. Any connection or SQL error passes to the awaiting caller.
 */
using System.Data;
using System.Data.SqlClient;
using System.Threading;
using System.Threading.Tasks;

namespace Lorviza.WpfAsystentRecoveryTools.Modules.DatabaseDiagnostics
{
    internal static class DatabasePropertiesManager
    {
        /// <summary>
        /// Reads is_read_committed_snapshot_on of config.DatabaseName from sys.databases, which
        /// the server alone answers, so no database is opened.
        /// </summary>
        public static async Task<bool> CheckReadCommittedSnapshot(MsSqlConnectionConfig config, CancellationToken ct)
        {
            using (var conn = new SqlConnection(config.PlainServerConnectionString))
            {
                await conn.OpenAsync(ct);

                var cmd = conn.CreateCommand();
                cmd.CommandText = @"SELECT [is_read_committed_snapshot_on] FROM [sys].[databases] WHERE [name] = @name";
                cmd.CommandTimeout = config.CommandTimeout;
                // 128 characters is the length of a sysname, the type of sys.databases.name.
                cmd.Parameters.Add(@"@name", SqlDbType.NVarChar, 128).Value = config.DatabaseName;
                // When no database has that name, the scalar is null and the unboxing cast throws
                // a NullReferenceException.
                return (bool)await cmd.ExecuteScalarAsync(ct);
            }
        }
    }
}
