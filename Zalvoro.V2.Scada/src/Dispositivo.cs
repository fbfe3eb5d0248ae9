using System.Text.Json;
using Zalvoro.V2.Drivers;

namespace Zalvoro.V2.Scada;

/// <summary>
/// Dispositivo — un PLC, una bilancia o un lettore da inseguire.
/// Nel progetto precedente non ce n'era uno: il driver
/// era un metodo del runtime e il tag allarme pensava di essere un indirizzo.
/// </summary>
public sealed record Dispositivo(
    string DeviceId,
    string ProjectId,
    string Nome,
    GenereDispositivo Genere,
    string Driver,
    string Articolo,
    string Firmware,
    string ChiaveTia,
    string Revisione,
    DateTimeOffset CreatoIl,
    IReadOnlyDictionary<string, string>? Opzioni = null)
{
    /// <summary>
    /// Protocollo, ricavato dal driver — non dalla scheda. Lasciarlo a testo libero nella scheda
    /// permetteva «define_driver» e al tempo stesso «define_driver_di_rete» senza che nessun
    /// programma obiettasse.
    /// </summary>
    public string Protocollo => Protocolli.DiUnPacchetto(Driver);
}
