using System.Data.Entity;

namespace Lorviza.WpfAsystentRecoveryTools.Modules.DatabaseDiagnostics
{
    /// <summary>
    /// Entity Framework 6 view of an existing WPF Asystent database.
    /// </summary>
    public class WpfAsystentDbContext : DbContext
    {
        static WpfAsystentDbContext()
        {
            // The tool only reads, so no initializer creates or checks the database.
            Database.SetInitializer<WpfAsystentDbContext>(null);
        }

        public WpfAsystentDbContext(string connectionString, int commandTimeout)
            : base(connectionString)
        {
            Database.CommandTimeout = commandTimeout;
        }

        public DbSet<Konfiguracja> Konfiguracja { get; set; }
    }
}
