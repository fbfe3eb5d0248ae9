/*
 * Project engineering operations. DestinazioneProgetto resolves a destination as a string; the
 * rest return JSON. They create a project, page through the catalog by start index and count, and
 * read engineering state. They also add devices or insert modules at a numbered position under a
 * parent, passing a hardware fingerprint along.
 */
using System.Text.Json;

namespace Zalvoro.V2.Tools;

public interface ITiaProjectEngineering
{
    string DestinazioneProgetto(string nome, string operazione);
    JsonElement CreaProgetto(string projectId, string nome, string operazione, string prove);
    JsonElement CercaCatalogo(string projectId, string filtro, string compatibileCon, int inizio, int quanti);
    JsonElement StatoEngineering(string projectId);
    JsonElement AggiungiDispositivo(string projectId, string typeIdentifier, string nome, string nomeElemento, string improntaHardware, string operazione, string prove);
    JsonElement InserisciModulo(string projectId, string padre, string typeIdentifier, string nome, int posizione, string improntaHardware, string operazione, string prove);
}
