/*
 * Archives a project into a folder under a given name, returning JSON.
 */
using System.Text.Json;

namespace Zalvoro.V2.Tools;

public interface ITiaArchivioFinale
{
    JsonElement ArchiviaProgetto(string projectId, string cartella, string nome);
}
