/*
 * Declares the contract for the HMI adapter. It covers paged inventory, export, compilation and
 * import of classic HMI objects, and each call returns its result as raw JSON.
 * ImportaHmiRegistrato has a default body that ignores the operazione argument and forwards
 * everything else to ImportaHmi.
 */
using System.Text.Json;

namespace Zalvoro.V2.Tools;

/// <summary>Prima adapter HMI gestito da Zalvoro. Non trasferisce, registra o installa Runtime.</summary>
public interface IHmiTia
{
    JsonElement InventarioHmi(string progetto, string dispositivo, string ambito,
        string tabella, int inizio, int quanti);
    JsonElement EsportaHmi(string progetto, string dispositivo, string tipo,
        string oggetto, string destinazione);
    JsonElement CompilaHmi(string progetto, string dispositivo, string prova);
    JsonElement ImportaHmi(string progetto, string dispositivo, string tipo, string oggetto,
        string sorgente, string improntaPrecedente, string cartellaArchivio);
    /// <summary>
    /// Implementers that do not override this method get plain ImportaHmi behaviour, so the
    /// operation name has no effect for them.
    /// </summary>
    public JsonElement ImportaHmiRegistrato(string progetto, string dispositivo, string tipo,
        string oggetto, string sorgente, string improntaPrecedente, string cartellaArchivio, string operazione)
        => ImportaHmi(progetto, dispositivo, tipo, oggetto, sorgente, improntaPrecedente, cartellaArchivio);
}
