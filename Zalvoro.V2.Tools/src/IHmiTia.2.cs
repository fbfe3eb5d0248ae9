using System.Text.Json;

namespace Zalvoro.V2.Tools;

/// <summary>Contratto minimo dei metodi HMI, riusabile senza TIA reale e verso un futuro backend dedicato.</summary>
public interface IHmiTia
{
    JsonElement InventarioHmi(string progetto, string dispositivo, string ambito,
        string tabella, int inizio, int quanti);
    JsonElement EsportaHmi(string progetto, string dispositivo, string tipo,
        string oggetto, string destinazione);
    JsonElement CompilaHmi(string progetto, string dispositivo, string prova);
    JsonElement ImportaHmi(string progetto, string dispositivo, string tipo,
        string oggetto, string sorgente, string improntaPrecedente,
        string cartellaArchivio);

    /// <summary>Variante con operazione gia certificata da uno stage immutabile in lavoro.</summary>
    JsonElement ImportaHmiRegistrato(string progetto, string dispositivo, string tipo,
        string oggetto, string sorgente, string improntaPrecedente,
        string cartellaArchivio, string operazione)
        => ImportaHmi(progetto, dispositivo, tipo, oggetto, sorgente,
            improntaPrecedente, cartellaArchivio);
}
