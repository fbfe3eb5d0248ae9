using System.Text.Json;

namespace Zalvoro.V2.Tools;

/// <summary>
/// L'ambiente TIA su cui lavorano gli strumenti: reale (ponte Openness), assente o simulato.
/// I membri che solo l'ambiente reale sa fare hanno un corpo che rifiuta.
/// </summary>
public interface IAmbienteTia
{
    string Versione { get; }
    bool Simulato { get; }
    string Provenienza { get; }
    string? HangOnPhysicalTool { get; }

    IReadOnlyList<TiaSession> Sessioni();
    TiaSession? Attached(string projectId);
    TiaSession Attach(string projectId, int pid, string projectPath);
    void Detach(string projectId);
    TiaSession Require(string projectId);

    IReadOnlyList<DispositivoTia> Dispositivi(string projectId);
    IReadOnlyList<TiaBlock> Blocchi(string projectId, string dispositivo = "");
    CompileOutcome Compila(string projectId, bool soloErrori = false, string dispositivo = "");
    EsitoExport EsportaBlocco(string projectId, string nomeBlocco, string percorsoAssoluto, string dispositivo = "");
    EsitoImport ImportaBlocco(string projectId, string percorsoSorgente, string bloccoAtteso, string? cartellaArchivio, string dispositivo = "");
    IReadOnlyList<TabellaVariabili> Variabili(string projectId, string dispositivo = "", string tabella = "");
    EsitoSalvataggio SalvaProgetto(string projectId);

    TiaSession PreparaCopia(string projectId) => throw SoloReale();
    JsonElement PianificaDb(string projectId, string blocco, string modificheJson, string cartella, string dispositivo = "") => throw SoloReale();
    JsonElement PreparaCandidatoDb(string projectId, string sorgente, string blocco, string cartellaArchivio, string piano, string dispositivo = "") => throw SoloReale();
    TiaSession AdottaCandidatoDb(string projectId, string manifest, string cartellaProve) => throw SoloReale();
    JsonElement Hardware(string projectId, string elemento, int inizio, int quanti) => throw SoloReale();
    JsonElement Esplora(string projectId, string riferimento, string azione, string nome, int inizio, int quanti) => throw SoloReale();
    JsonElement Documentazione(string cerca, string membro, int inizio) => throw SoloReale();

    private InvalidOperationException SoloReale() =>
        new($"Operazione disponibile solo con TIA Portal reale attraverso il ponte Openness; questo ambiente è: {Provenienza}.");
}

/// <summary>Una tabella variabili PLC con le sue variabili.</summary>
public sealed record TabellaVariabili(string Tabella, string Cartella, IReadOnlyList<VariabilePlc> Variabili);

/// <summary>Una variabile di una tabella PLC.</summary>
public sealed record VariabilePlc(string Nome, string Tipo, string Indirizzo, string Commento);

/// <summary>Un tag risolto per nome: indirizzo, tipo, commento e da dove viene.</summary>
public sealed record TagRisoltoPlc(string Nome, string Indirizzo, string Tipo, string Commento, string Fonte);

/// <summary>Una voce del catalogo variabili del progetto PLC.</summary>
public sealed record VariabileCatalogoPlc(string Id, string Simbolo, string Indirizzo, string Tipo,
    string Categoria, string Gruppo, string Commento, string Fonte,
    bool IndirizzoDiretto, string? NomeBloccoDb, string? Offset);
