using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Lorviza.WpfAsystentRecoveryTools.Modules.DatabaseDiagnostics
{
    /// <summary>
    /// A row of [dbo].[Konfiguracja]: a setting's name and its value.
    /// </summary>
    [Table("Konfiguracja", Schema = "dbo")]
    public class Konfiguracja
    {
        [Key]
        public string Pole { get; set; }

        public string Wartosc { get; set; }
    }
}
