/*
 * Adapts engineering environments to the common IAmbienteEngineering contract.
 * AmbienteTiaComeEngineering forwards each call to an IAmbienteTia driver and copies the driver's
 * records into flat engineering records, translating compiler severities into Italian labels on
 * the way. AmbienteEngineeringAssente represents a manufacturer with no environment behind it: it
 * declares no version and is never simulated. Every operation on it except Collegata and Chiudi
 * throws an InvalidOperationException whose text explains how to switch to a declared simulation.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Zalvoro.V2.Core;
using Zalvoro.V2.Documenti;

namespace Zalvoro.V2.Tools;

/// <summary>
/// Il destinatario reale: un <see cref="IAmbienteEngineering"/> — solo TIA oggi, gli altri
/// entreranno qui senza toccare gli strumenti.
/// </summary>
/// <devdoc>
/// I risultati sono proiezioni piatte dei dati del driver, così gli strumenti restano
/// scritti contro tipi semplici. Il driver resta l'unico dipendente da TIA.
/// </devdoc>
public sealed class AmbienteTiaComeEngineering : IAmbienteEngineering
{
    private readonly IAmbienteTia tia;
    public AmbienteTiaComeEngineering(IAmbienteTia tia) { this.tia = tia; }

    /// <summary>
    /// The manufacturer is fixed to "siemens". The other three properties are read from the driver
    /// on each access.
    /// </summary>
    public string Costruttore => "siemens";
    public bool Simulato => tia.Simulato;
    public string Provenienza => tia.Provenienza;
    public string Versione => tia.Versione;

    public IReadOnlyList<SessioneEngineering> Sessioni() =>
        tia.Sessioni().Select(Di).ToList();
    /// <summary>
    /// Returns null rather than throwing when the driver reports no attached session for the
    /// project.
    /// </summary>
    public SessioneEngineering Collegata(string projectId)
    {
        var s = tia.Attached(projectId);
        return s is null ? null : Di(s);
    }
    /// <summary>
    /// Only attaching to an already open session is supported. With a pid, the driver attaches
    /// using that pid and the project path. Without one, the call throws before the driver is
    /// touched.
    /// </summary>
    public SessioneEngineering Apri(string projectId, string percorsoProgetto, int? pid = null) =>
        pid is { } p ? Di(tia.Attach(projectId, p, percorsoProgetto))
        : throw new System.InvalidOperationException("TIA Portal si collega a una sessione aperta: servono il PID e il percorso insieme. Zalvoro non apre progetti TIA da solo.");
    public void Chiudi(string projectId) => tia.Detach(projectId);
    public SessioneEngineering Richiedi(string projectId) => Di(tia.Require(projectId));

    public IReadOnlyList<DispositivoEngineering> Dispositivi(string projectId) =>
        tia.Dispositivi(projectId).Select(d => new DispositivoEngineering(d.Id, d.Nome, d.Articolo, d.Firmware)).ToList();
    /// <summary>
    /// Every unit is projected with its last flag set to false. The driver's block name, kind,
    /// folder, language and protection flag are copied unchanged.
    /// </summary>
    public IReadOnlyList<UnitaDiProgramma> Unita(string projectId, string dispositivo = "") =>
        tia.Blocchi(projectId, dispositivo).Select(b => new UnitaDiProgramma(b.Name, b.Kind, b.Folder, b.Linguaggio, b.Protetto, false)).ToList();

    public EsitoCompilazione Compila(string projectId, bool soloErrori = false, string dispositivo = "")
    {
        var e = tia.Compila(projectId, soloErrori, dispositivo);
        // The driver's structured details are used when there is at least one. Otherwise each
        // plain message becomes an entry with empty severity and location. In both cases the error
        // and warning counts, the total and the truncation flag pass through unchanged.
        var strutturati = e.Dettagli is { Count: > 0 }
            ? e.Dettagli.Select(d => new MessaggioStrutturato(Gravita(d.Stato), d.Dove, null, null, "", d.Testo)).ToList()
            : e.Messages.Select(m => new MessaggioStrutturato("", "", null, null, "", m)).ToList();
        return new EsitoCompilazione(e.Errors, e.Warnings, strutturati, e.QuantiInTutto, e.Troncato);
    }

    public EsitoExport Esporta(string projectId, string nome, string percorsoAssoluto, string dispositivo = "") =>
        tia.EsportaBlocco(projectId, nome, percorsoAssoluto, dispositivo);

    public EsitoImportazione Importa(string projectId, string percorsoSorgente, string nomeAtteso, string cartellaArchivio, string dispositivo = "")
    {
        var e = tia.ImportaBlocco(projectId, percorsoSorgente, nomeAtteso, cartellaArchivio, dispositivo);
        // Driver fields are copied by position, and the constant 1 is passed in the eighth
        // position for every import.
        return new EsitoImportazione(e.Blocco, e.Tipo, e.Sostituito, e.LinguaggioPrima, e.Linguaggio, e.ArchivioProgetto, e.CopiaDelBloccoPrecedente, 1, e.FinestreDiTia, e.Progetto, e.Percorso);
    }

    public IReadOnlyList<TabellaVariabili> Variabili(string projectId, string dispositivo = "", string tabella = "") =>
        tia.Variabili(projectId, dispositivo, tabella);

    public EsitoSalvataggio Salva(string projectId) => tia.SalvaProgetto(projectId);

    public EsitoArchivio Archivia(string projectId, string cartellaArchivio)
    {
        // Require is called first, so any failure it raises for the project reaches the caller
        // before the generic refusal below.
        tia.Require(projectId);
        // Il driver non invoca l'archivio come azione autonoma: lo fa dentro l'importazione,
        // prima di ogni scrittura, e si rifiuta senza. Esporlo qui inventerebbe un comando.
        throw new System.InvalidOperationException("Il ponte TIA non espone l'archivio come operazione a se': lo fa dentro l'import, prima di ogni scrittura.");
    }

    private static SessioneEngineering Di(TiaSession s) => new(s.Pid, s.ProjectName, s.ProjectPath, s.Version, s.IsWorkingCopy);
    /// <summary>
    /// The state is trimmed and lowercased before matching, so " Warning " maps to "avviso". Any
    /// unrecognized state maps to the empty string.
    /// </summary>
    private static string Gravita(string stato) => stato.Trim().ToLowerInvariant() switch
    {
        "error" => "errore",
        "warning" => "avviso",
        "info" or "information" => "informazione",
        _ => "",
    };
}

/// <summary>
/// Per qualsiasi costruttore che non abbia un ambiente dietro — Siemens senza TIA qui,
/// o un costruttore di cui non si trova il programma. Ogni operazione fallisce forte e guida
/// al simulato, e <b>non dichiara nessuna versione</b>: inventarne una farebbe parere "configurata".
/// </summary>
public sealed class AmbienteEngineeringAssente : IAmbienteEngineering
{
    private readonly string costruttore; private readonly string motivo;
    public AmbienteEngineeringAssente(string costruttore, string motivo) { this.costruttore = costruttore; this.motivo = motivo; }

    public string Costruttore => costruttore;
    public bool Simulato => false;
    public string Provenienza => "nessun ambiente di ingegneria disponibile su questa macchina";
    public string Versione => "";
    public string Motivo => motivo;

    /// <summary>
    /// Builds a new exception on each call. The message starts with motivo and names the
    /// manufacturer in both settings commands: for example, costruttore "siemens" yields
    /// «/impostazioni siemens simulato on».
    /// </summary>
    private System.InvalidOperationException Fermo() => new(
        $"{motivo} Finche' resta cosi', gli strumenti di ingegneria di questo costruttore non sono disponibili. " +
        $"Per lavorare su una simulazione accendila con «/impostazioni {costruttore} simulato on» e dichiara la versione dell'IDE con «/impostazioni {costruttore} versione <versione>»: " +
        $"cosi' e' una scelta, e ogni risultato lo dichiara.");

    public IReadOnlyList<SessioneEngineering> Sessioni() => throw Fermo();
    /// <summary>
    /// These two members do not throw. Asking for an attached session finds none, and closing one
    /// does nothing.
    /// </summary>
    public SessioneEngineering Collegata(string projectId) => null;
    public SessioneEngineering Apri(string projectId, string percorsoProgetto, int? pid = null) => throw Fermo();
    public void Chiudi(string projectId) { }
    public SessioneEngineering Richiedi(string projectId) => throw Fermo();
    public IReadOnlyList<DispositivoEngineering> Dispositivi(string projectId) => throw Fermo();
    public IReadOnlyList<UnitaDiProgramma> Unita(string projectId, string dispositivo = "") => throw Fermo();
    public EsitoCompilazione Compila(string projectId, bool soloErrori = false, string dispositivo = "") => throw Fermo();
    public EsitoExport Esporta(string projectId, string nome, string percorsoAssoluto, string dispositivo = "") => throw Fermo();
    public EsitoImportazione Importa(string projectId, string percorsoSorgente, string nomeAtteso, string cartellaArchivio, string dispositivo = "") => throw Fermo();
    public IReadOnlyList<TabellaVariabili> Variabili(string projectId, string dispositivo = "", string tabella = "") => throw Fermo();
    public EsitoSalvataggio Salva(string projectId) => throw Fermo();
    public EsitoArchivio Archivia(string projectId, string cartellaArchivio) => throw Fermo();
}
