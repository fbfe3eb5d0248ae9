/*
 * Simulates an engineering environment over a fixed, invented project: two sessions made in the
 * constructor, two CPUs, four program units and one variable table. Apri binds a projectId to one
 * session by matching its full path. Every other operation passes through Richiedi, so it fails
 * until Apri has succeeded for that projectId, and again after Chiudi. Device-bound calls also
 * pass Controlla. Compila returns errors for the first CompilazioniCheFallisconoPrima calls,
 * counted across all projects. Esporta writes a file marked as simulated, and Importa, Salva and
 * Archivia always throw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Zalvoro.V2.Core;
using Zalvoro.V2.Documenti;

namespace Zalvoro.V2.Tools;

/// <summary>
/// Destinatario <b>simulato</b>, attaccabile agli strumenti di ingegneria di <b>qualsiasi</b>
/// costruttore. Il nome dell'ambiente e l'identificativo del costruttore vengono da
/// <see cref="ProfiloEngineering"/>, e da quest'ultimo dipende l'estensione del file di progetto.
/// <para>
/// <b>Nessun percorso è reale</b>: i nomi sono <c>Progetto_Originale</c> e <c>Copia_Lavoro</c>
/// (invenzioni). L'esportazione scrive un file dichiarato SIMULATO; importare, salvare e
/// archiviare falliscono forte, senza inventare un esito.
/// </para>
/// </summary>
public sealed class AmbienteEngineeringSimulato : IAmbienteEngineering
{
    /// <summary>
    /// Static and shared: Dispositivi returns it and Controlla checks device ids against it,
    /// ignoring case.
    /// </summary>
    private static readonly IReadOnlyList<DispositivoEngineering> DueCpu = new[]
    {
        new DispositivoEngineering("CPU_A", "CPU_A", "SIMULATO", "0.0"),
        new DispositivoEngineering("CPU_B", "CPU_B", "SIMULATO", "0.0"),
    };

    private readonly ProfiloEngineering _profilo;
    private readonly List<SessioneEngineering> _sessioni = new();
    /// <summary>
    /// Keyed by projectId with case-sensitive comparison. Several projectIds may be bound to the
    /// same session.
    /// </summary>
    private readonly Dictionary<string, SessioneEngineering> _collegate = new(StringComparer.Ordinal);
    /// <summary>
    /// Counts every Compila call that gets past the checks, for all projects together, and is never
    /// reset.
    /// </summary>
    private int _compilazioni;

    public AmbienteEngineeringSimulato(ProfiloEngineering profilo, string cartellaCopia, string versione)
    {
        _profilo = profilo;
        // A null version becomes "". The sessions then show a placeholder label, but Apri refuses
        // to open them.
        Versione = versione ?? "";
        var v = string.IsNullOrWhiteSpace(Versione) ? "versione non configurata" : Versione;
        // Ids are matched with exact case; any other id gets «.project».
        var ext = EstensioneProgetto(profilo.Id);
        // The original sits under the temporary folder, the working copy under cartellaCopia.
        _sessioni.Add(new SessioneEngineering(null, "Progetto_Originale", Path.Combine(Path.GetTempPath(), "zalvoro-simulato", "Progetto_Originale" + ext), v, false));
        _sessioni.Add(new SessioneEngineering(null, "Copia_Lavoro", Path.Combine(cartellaCopia, "Copia_Lavoro" + ext), v, true));
    }

    public string Costruttore => _profilo.Id;
    public bool Simulato => true;
    public string Provenienza => $"ambiente {_profilo.Ambiente} simulato (nessun IDE dietro)";
    public string Versione { get; }

    /// <summary>Quante <see cref="Compila"/> devono fallire prima di una che passa.</summary>
    public int CompilazioniCheFallisconoPrima { get; set; }

    public IReadOnlyList<SessioneEngineering> Sessioni() => _sessioni;
    public SessioneEngineering Collegata(string projectId) => _collegate.TryGetValue(projectId, out var s) ? s : null;

    public SessioneEngineering Apri(string projectId, string percorsoProgetto, int? pid = null)
    {
        // Checked before the path, so a blank version blocks even a correct path.
        if (string.IsNullOrWhiteSpace(Versione))
            throw new InvalidOperationException(
                $"Versione di {_profilo.Ambiente} non configurata: impostala prima di aprire con «/impostazioni {_profilo.Id} versione <versione>» " +
                $"(impostazione «{_profilo.Id}.versione»). " +
                "Aprire un progetto con la versione sbagliata lo converte, e la conversione non si annulla.");
        string richiesto;
        // Relative paths are resolved against the current directory, and malformed ones are
        // reported as InvalidOperationException.
        try { richiesto = Path.GetFullPath(percorsoProgetto); }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
        { throw new InvalidOperationException($"Percorso di progetto non valido: '{percorsoProgetto}' ({e.Message})."); }
        // Full paths are compared ignoring case, so «copia_lavoro.project» in the copy folder
        // finds Copia_Lavoro.
        var s = _sessioni.FirstOrDefault(x =>
            string.Equals(Path.GetFullPath(x.Percorso), richiesto, StringComparison.OrdinalIgnoreCase));
        if (s is null)
            throw new InvalidOperationException(
                $"Nessun progetto «{percorsoProgetto}». Visibili: {string.Join(", ", _sessioni.Select(x => x.Percorso))}. " +
                "Non si apre «il primo disponibile».");
        // A pid is only checked when it is given.
        if (pid is { } p && s.Pid != p)
            throw new InvalidOperationException(
                $"Il progetto «{s.Percorso}» non e' aperto dal processo {p}: apertura rifiutata.");
        // Opening again replaces the earlier binding for that projectId.
        _collegate[projectId] = s;
        return s;
    }

    /// <summary>
    /// Does nothing if the projectId was never bound.
    /// </summary>
    public void Chiudi(string projectId) => _collegate.Remove(projectId);

    public SessioneEngineering Richiedi(string projectId) =>
        Collegata(projectId) ?? throw new InvalidOperationException(
            $"Nessun progetto {_profilo.Ambiente} aperto per questa commessa. Elenca le sessioni e apri la copia di lavoro indicando il percorso.");

    /// <summary>
    /// Richiedi is called only for its exception; the list is the same for every project.
    /// </summary>
    public IReadOnlyList<DispositivoEngineering> Dispositivi(string projectId) { Richiedi(projectId); return DueCpu; }

    private static void Controlla(string dispositivo)
    {
        if (string.IsNullOrWhiteSpace(dispositivo))
            throw new InvalidOperationException("Il progetto ha 2 CPU: 'CPU_A', 'CPU_B'. Indica quale con id_dispositivo.");
        if (!DueCpu.Any(d => string.Equals(d.Id, dispositivo, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException($"Non c'e' nessuna CPU con id '{dispositivo}'. Ci sono: 'CPU_A', 'CPU_B'.");
    }

    /// <summary>
    /// An empty device is refused here, even though both CPUs list the same units.
    /// </summary>
    public IReadOnlyList<UnitaDiProgramma> Unita(string projectId, string dispositivo = "")
    {
        Richiedi(projectId); Controlla(dispositivo);
        return new[]
        {
            new UnitaDiProgramma("Main", "PROGRAM", "Programma", "ST", false, false),
            new UnitaDiProgramma("FB_Motore", "FUNCTION_BLOCK", "Librerie", "ST", false, false),
            new UnitaDiProgramma("FC_Uscite", "FUNCTION", "Uscite", "ST", false, false),
            new UnitaDiProgramma("Sicurezza_Porte", "PROGRAM", "Sicurezza", "ST", false, true),
        };
    }

    // ----- Compilazione -----------------------------------------------------------------------
    public EsitoCompilazione Compila(string projectId, bool soloErrori = false, string dispositivo = "")
    {
        Richiedi(projectId); Controlla(dispositivo);
        // Counted only after the checks, so a rejected call does not use up a failure. With
        // CompilazioniCheFallisconoPrima = 1, call 1 fails and call 2 passes. Raising the value to
        // 3 after two calls makes call 3 fail again.
        _compilazioni++;
        var avviso = new MessaggioStrutturato("avviso", "Main", 3, 1, "SIM-W1", "SIMULATO — variabile dichiarata e mai usata");
        if (_compilazioni <= CompilazioniCheFallisconoPrima)
        {
            var dettagli = new List<MessaggioStrutturato>
            {
                new("errore", "FB_Motore", 12, 5, "SIM-E1", "SIMULATO — identificatore 'VLV01_Cmd' non dichiarato"),
                new("errore", "FB_Motore", 20, 9, "SIM-E2", "SIMULATO — tipi incompatibili nell'assegnazione"),
            };
            // soloErrori drops only the warning; both errors stay.
            if (!soloErrori) dettagli.Add(avviso);
            return new EsitoCompilazione(2, 1, dettagli, 3);
        }
        // A passing build with soloErrori returns an empty detail list.
        var dettagliOk = soloErrori ? Array.Empty<MessaggioStrutturato>() : (IReadOnlyList<MessaggioStrutturato>)new[] { avviso };
        return new EsitoCompilazione(0, 1, dettagliOk, 1);
    }

    public EsitoExport Esporta(string projectId, string nome, string percorsoAssoluto, string dispositivo = "")
    {
        Richiedi(projectId); Controlla(dispositivo);
        // Going through Unita repeats the device check and ignores case, so «main» exports unit
        // «Main» under that name.
        var u = Unita(projectId, dispositivo).FirstOrDefault(x => string.Equals(x.Nome, nome, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException($"Nessuna unita' «{nome}» nel progetto simulato.");
        // Missing folders are created, and an existing file is overwritten.
        Directory.CreateDirectory(Path.GetDirectoryName(percorsoAssoluto)!);
        File.WriteAllText(percorsoAssoluto, $"(* Export SIMULATO dall'ambiente {_profilo.Ambiente} simulato di Zalvoro. Non proviene da un IDE reale. *)\n{u.Tipo} {u.Nome}\nEND_{u.Tipo}\n");
        return new EsitoExport(u.Nome, u.Linguaggio, new FileInfo(percorsoAssoluto).Length);
    }

    public EsitoImportazione Importa(string projectId, string percorsoSorgente, string nomeAtteso, string cartellaArchivio, string dispositivo = "")
    {
        // Richiedi comes first, so a missing project is reported instead of the simulated one.
        // There is no device check.
        Richiedi(projectId);
        throw new InvalidOperationException(
            $"L'ambiente {_profilo.Ambiente} e' simulato: non c'e' nessun progetto in cui scrivere, e non invento un esito che sembri una scrittura.");
    }

    public IReadOnlyList<TabellaVariabili> Variabili(string projectId, string dispositivo = "", string tabella = "")
    {
        // The device is not checked. An empty tabella returns every table, and the table name is
        // matched ignoring case.
        Richiedi(projectId);
        var tutte = new List<TabellaVariabili>
        {
            new("Variabili globali", "", new[] { new VariabilePlc("Marcia_N01", "BOOL", "", "SIMULATO — consenso di marcia nastro 1"), new VariabilePlc("Livello_Silo", "INT", "", "SIMULATO — livello silo") }),
        };
        return tabella.Length == 0 ? tutte : tutte.Where(t => string.Equals(t.Tabella, tabella, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    public EsitoSalvataggio Salva(string projectId)
    {
        // As in Importa and Archivia, a bound project is required before the fixed refusal.
        Richiedi(projectId);
        throw new InvalidOperationException(
            $"L'ambiente {_profilo.Ambiente} e' simulato: non c'e' nessun file di progetto da salvare, e non dichiaro salvato quello che non esiste.");
    }

    public EsitoArchivio Archivia(string projectId, string cartellaArchivio)
    {
        Richiedi(projectId);
        throw new InvalidOperationException($"L'ambiente {_profilo.Ambiente} e' simulato: non c'e' nessun file di progetto da archiviare.");
    }

    /// <summary>L'estensione del file di progetto del costruttore.</summary>
    private static string EstensioneProgetto(string costruttore) => costruttore switch
    {
        "rockwell" => ".ACD",
        "schneider-control-expert" => ".STU",
        "beckhoff" => ".sln",
        "siemens" => ".ap20",
        _ => ".project",
    };
}
