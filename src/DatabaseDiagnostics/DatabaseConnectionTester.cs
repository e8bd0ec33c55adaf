/*
 * Runs a fixed sequence of connection checks against an MS SQL configuration and builds a readable
 * report in Result. TestAsync resolves the host, opens a plain server connection, and reads the
 * stored database version twice: once through raw SQL and once through the Entity Framework
 * context. It then asks DatabasePropertiesManager for the READ_COMMITTED_SNAPSHOT flag. Each step
 * writes its label before it runs, so after a failure the report shows which step was running.
 * Result is assigned only when the sequence ends, so it stays null until the first call completes.
 */
using System;
using System.Data.SqlClient;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Lorviza.WpfAsystentRecoveryTools.Modules.DatabaseDiagnostics
{
    internal class DatabaseConnectionTester
    {
        public string Result { get; private set; }

        public async Task TestAsync(MsSqlConnectionConfig config, CancellationToken ct)
        {
            var sb = new StringBuilder();

            // Any exception from a step ends the whole sequence. The error marker and exception
            // text land right after the pending label, and the remaining checks are skipped.
            try
            {
                sb.Append(@"[DNS] Sprawdzanie hosta... ");
                // GetServerIp catches its own errors, so a DNS failure appears inline and the
                // connection checks still run.
                var ip = await GetServerIp(config);
                sb.AppendLine(ip);

                sb.Append(@"[SqlConnection] Sprawdzanie połączenia z serwerem... ");
                CheckServerConnection(config);
                sb.AppendLine(@"OK");

                sb.Append(@"[SqlConnection] Sprawdzanie wersji bazy danych... ");
                var versionNumber = await GetVersionNumberSql(config, ct);
                sb.AppendLine(versionNumber);

                sb.Append(@"[Entity Framework] Sprawdzanie wersji bazy danych... ");
                versionNumber = GetVersionNumberEF(config);
                sb.AppendLine(versionNumber);

                sb.Append(@"[SqlConnection] Sprawdzanie flagi READ_COMMITTED_SNAPSHOT... ");
                var rcsiResult = await DatabasePropertiesManager.CheckReadCommittedSnapshot(config, ct);
                sb.AppendLine(rcsiResult ? "ON" : "OFF");
            }
            catch (Exception exc)
            {
                sb.AppendLine("BŁĄD");
                sb.Append(exc);
                sb.AppendLine();
            }

            // Reached on both success and failure, so Result always holds the report of the latest
            // run.
            Result = sb.ToString();
        }

        /// <summary>
        /// Keeps only the part before the first comma, so "db01,1433" gives "db01". An address
        /// without a comma is returned unchanged.
        /// </summary>
        internal static string ExtractServerName(string address) => address.Contains(@",")
            // separate server,port
            ? address.Split(',')[0]
            : address;

        private static async Task<string> GetServerIp(MsSqlConnectionConfig config)
        {
            try
            {
                var server = ExtractServerName(config.ServerAddress);

                if (IPAddress.TryParse(server, out var ip))
                {
                    return ip.ToString();
                }

                var ips = await Dns.GetHostAddressesAsync(server);
                // All resolved addresses are joined, so a host with two records yields "addr1,
                // addr2".
                return string.Join(", ", ips.Select(address => address.ToString()));
            }
            catch (Exception exc)
            {
                // The error is returned as text instead of thrown, so the caller appends it to the
                // same report line.
                return $"BŁĄD: {exc.Message} [{exc.GetType()}]";
            }
        }

        private static void CheckServerConnection(MsSqlConnectionConfig config)
        {
            // Opening and closing is the whole check. A failure surfaces as an exception that
            // TestAsync catches.
            var conn = new SqlConnection(config.PlainServerConnectionString);
            conn.Open();
            conn.Close();
        }

        private static string GetVersionNumberEF(MsSqlConnectionConfig config)
        {
            using (var dbContext = new WpfAsystentDbContext(config.ConnectionString, config.CommandTimeout))
            {
                // Looks up the configuration row whose Pole is WersjaDb. A missing row gives the
                // placeholder text, not an exception.
                var wersja = dbContext.Konfiguracja.FirstOrDefault(_ => _.Pole == @"WersjaDb");
                return wersja?.Wartosc ?? @"[nie znaleziono wiersza]";
            }
        }

        private static async Task<string> GetVersionNumberSql(MsSqlConnectionConfig config, CancellationToken ct)
        {
            using (var conn = new SqlConnection(config.PlainServerConnectionString))
            {
                await conn.OpenAsync(ct);

                // The connection opens with the server-level string and only then switches to
                // config.DatabaseName, so a bad database name fails at this call.
                conn.ChangeDatabase(config.DatabaseName);
                var cmd = conn.CreateCommand();
                cmd.CommandText = @"SELECT [Wartosc] FROM [dbo].[Konfiguracja] WHERE [Pole] = 'WersjaDb'";
                // ExecuteScalarAsync gives null when no row matches, which becomes the BRAK DANYCH
                // placeholder.
                return (await cmd.ExecuteScalarAsync(ct))?.ToString() ?? @"BRAK DANYCH";
            }
        }
    }
}
