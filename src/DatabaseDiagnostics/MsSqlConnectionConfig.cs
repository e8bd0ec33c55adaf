using System.Data.SqlClient;

namespace Lorviza.WpfAsystentRecoveryTools.Modules.DatabaseDiagnostics
{
    /// <summary>
    /// The server, database and login that the diagnostics connect with.
    /// </summary>
    internal class MsSqlConnectionConfig
    {
        public string ServerAddress { get; set; }
        public string DatabaseName { get; set; }
        /// <summary>
        /// An empty user name means a Windows login (integrated security).
        /// </summary>
        public string UserName { get; set; }
        public string Password { get; set; }
        public int CommandTimeout { get; set; }

        public string ConnectionString => BuildConnectionString(DatabaseName);

        /// <summary>
        /// Names no database, so it opens on the login's default database.
        /// </summary>
        public string PlainServerConnectionString => BuildConnectionString(null);

        private string BuildConnectionString(string databaseName)
        {
            var builder = new SqlConnectionStringBuilder
            {
                DataSource = ServerAddress,
                IntegratedSecurity = string.IsNullOrEmpty(UserName)
            };

            if (databaseName != null)
            {
                builder.InitialCatalog = databaseName;
            }

            if (builder.IntegratedSecurity == false)
            {
                builder.UserID = UserName;
                builder.Password = Password;
            }

            return builder.ConnectionString;
        }
    }
}
