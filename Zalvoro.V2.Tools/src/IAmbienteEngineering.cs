/*
 * Contract for an engineering environment. It reports Costruttore, whether it is simulated, its
 * origin and version. It keeps sessions keyed by projectId that can be opened with an optional
 * pid, looked up and closed. Further projectId-based calls list devices, program units and
 * variable tables, and compile, export, import, save and archive, each returning its own result
 * type.
 */
using System.Collections.Generic;

namespace Zalvoro.V2.Tools;

public interface IAmbienteEngineering
{
    string Costruttore { get; }

    bool Simulato { get; }

    string Provenienza { get; }

    string Versione { get; }

    IReadOnlyList<SessioneEngineering> Sessioni();

    SessioneEngineering Collegata(string projectId);

    SessioneEngineering Apri(string projectId, string percorsoProgetto, int? pid = null);

    void Chiudi(string projectId);

    SessioneEngineering Richiedi(string projectId);

    IReadOnlyList<DispositivoEngineering> Dispositivi(string projectId);

    IReadOnlyList<UnitaDiProgramma> Unita(string projectId, string dispositivo = "");

    EsitoCompilazione Compila(string projectId, bool soloErrori = false, string dispositivo = "");

    /// <summary>
    /// Esporta takes an absolute destination path. Importa instead takes a source path, the
    /// expected name and an archive folder.
    /// </summary>
    EsitoExport Esporta(string projectId, string nome, string percorsoAssoluto, string dispositivo = "");

    EsitoImportazione Importa(string projectId, string percorsoSorgente, string nomeAtteso, string cartellaArchivio, string dispositivo = "");

    IReadOnlyList<TabellaVariabili> Variabili(string projectId, string dispositivo = "", string tabella = "");

    EsitoSalvataggio Salva(string projectId);

    EsitoArchivio Archivia(string projectId, string cartellaArchivio);
}
