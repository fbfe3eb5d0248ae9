using Zalvoro.V2.Sorgenti;

namespace Zalvoro.V2.Tools;

/// <summary>
/// Ambiente PLC <strong>simulato</strong>: sessioni TIA con PID e percorso, blocchi, due CPU, una tabella
/// variabili e una compilazione che può fallire un numero stabilito di volte. Dietro non c'è nessun TIA Portal.
/// </summary>
public sealed class SimulatedTiaEnvironment : IAmbienteTia
{
    /// <summary>Versione dichiarata per questo ambiente. Vuota = non configurata (il default reale);
    /// nei test la si imposta affinché il gate non scatti sull'assenza di una configurazione esterna
    /// che qui non esiste.</summary>
    public string Versione { get; private set; } = "";

    /* Il simulatore dichiara di esserlo: dietro non c'è nessun TIA Portal. */
    public bool Simulato => true;
    public string Provenienza => "adattatore TIA simulato (nessun TIA Portal dietro)";

    private readonly List<TiaSession> _sessions = new();
    private readonly Dictionary<int, List<TiaBlock>> _blocks = new();
    private readonly Dictionary<string, TiaSession> _attachedByProject = new(StringComparer.Ordinal);
    private readonly Dictionary<int, int> _compileAttempts = new();

    /// <summary>Le prime N compilazioni di ciascun PID falliscono (cicli di ripetizione). Default 0:
    /// nessun errore simulato.</summary>
    public int FailCompilesBeforeSuccess { get; set; } = 0;

    public string? HangOnPhysicalTool { get; set; } = null;

    public IReadOnlyList<TiaSession> Sessions => _sessions;

    public IReadOnlyList<TiaSession> Sessioni() => _sessions;

    /// <summary>Le due CPU del progetto simulato.</summary>
    public IReadOnlyList<DispositivoTia> Dispositivi() =>
    [
        new DispositivoTia("CPU_A", "CPU_A", "6ES7 000-0AA00-0AA0", "V2.9"),
        new DispositivoTia("CPU_B", "CPU_B", "6ES7 000-0AA00-0AA0", "V2.9")
    ];

    public static SimulatedTiaEnvironment WithTwoOpenSessions(string workingCopyPath, string versione = "")
    {
        var env = new SimulatedTiaEnvironment { Versione = versione };
        var v = string.IsNullOrWhiteSpace(versione) ? "versione non configurata" : versione;
        // Due istanze con PID diversi: solo una è la copia di lavoro.
        env.AddSession(new TiaSession(16528, "Progetto_Originale",
            @"D:\TIA\Progetto_Originale\Progetto_Originale.ap20", v),
            Blocchi("Originale"));
        env.AddSession(new TiaSession(22384, "Copia_Lavoro", workingCopyPath, v, IsWorkingCopy: true),
            Blocchi("Copia_Lavoro"));
        return env;
    }

    private static List<TiaBlock> Blocchi(string tag) =>
    [
        new TiaBlock("Main", "OB", "00_Programma", 1),
        new TiaBlock("FC_MOTOR_OUTPUTS", "FC", "12_Uscite", 12),
        new TiaBlock("FC_VALVE_OUTPUTS", "FC", "12_Uscite", 13),
        new TiaBlock("FB_MOTOR_ONOFF", "FB", "90_Librerie", 41),
        new TiaBlock("DB_MOTORS", "DB", "20_Dati", 20),
        new TiaBlock($"DB_{tag.ToUpperInvariant()}_INFO", "DB", "20_Dati", 99)
    ];

    /// <summary>Aggiunge una sessione con i suoi blocchi. Punto di estensione per gli scenari di test.</summary>
    public void AddSession(TiaSession s, List<TiaBlock> blocks)
    {
        _sessions.Add(s);
        _blocks[s.Pid] = blocks;
    }

    // -------------------------------------------------------------- Collegamento

    public TiaSession? Attached(string projectId) =>
        _attachedByProject.TryGetValue(projectId, out var s) ? s : null;

    /// <exception cref="InvalidOperationException">Versione non configurata, PID inesistente, oppure PID e
    /// percorso non coincidono.</exception>
    public TiaSession Attach(string projectId, int pid, string projectPath)
    {
        if (string.IsNullOrWhiteSpace(Versione))
            throw new InvalidOperationException(
                "Versione di TIA non configurata: impostala prima di collegarti (impostazione «tia.versione»). " +
                "Aprire un progetto con la versione sbagliata lo converte, e la conversione non si annulla.");
        var s = _sessions.FirstOrDefault(x => x.Pid == pid)
                ?? throw new InvalidOperationException(
                    $"Nessuna sessione TIA con PID {pid}. Sessioni aperte: {string.Join(", ", _sessions.Select(x => $"PID {x.Pid} → {x.ProjectName}"))}.");
        // Il PID e il percorso di progetto devono coincidere prima di collegarsi.
        string atteso, ricevuto;
        try {
            atteso = System.IO.Path.GetFullPath(s.ProjectPath);
            ricevuto = System.IO.Path.GetFullPath(projectPath);
        } catch (Exception ex) when (ex is ArgumentException or NotSupportedException or System.IO.PathTooLongException) {
            // Percorsi malformati o troppo lunghi.
            throw new InvalidOperationException(
                $"Percorso di progetto non valido: '{projectPath}' ({ex.Message}). Indica il percorso completo mostrato dall'elenco delle sessioni.");
        }
        if (!string.Equals(atteso, ricevuto, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(
                $"Il PID {pid} ha aperto '{s.ProjectPath}', non '{projectPath}'. " +
                "Il collegamento è rifiutato: PID e progetto devono corrispondere. Verifica quale sessione è quella giusta prima di ripetere.");
        _attachedByProject[projectId] = s;
        return s;
    }

    public void Detach(string projectId) => _attachedByProject.Remove(projectId);

    public TiaSession Require(string projectId) =>
        Attached(projectId) ?? throw new InvalidOperationException(
            "Nessuna sessione TIA collegata per questo progetto. " +
            "Elenca le sessioni aperte e collegati indicando PID e percorso del progetto.");

    IReadOnlyList<DispositivoTia> IAmbienteTia.Dispositivi(string projectId)
    {
        Require(projectId);
        return Dispositivi();
    }

    IReadOnlyList<TiaBlock> IAmbienteTia.Blocchi(string projectId, string dispositivo)
    {
        var s = Require(projectId);
        Controlla(dispositivo);
        return Blocks(s.Pid);
    }

    /// <summary>Il dispositivo va indicato e deve essere una delle CPU del progetto.</summary>
    private void Controlla(string dispositivo)
    {
        if (string.IsNullOrWhiteSpace(dispositivo))
            throw new InvalidOperationException(
                $"Il progetto ha {Dispositivi().Count} CPU: {string.Join(", ", Dispositivi().Select(d => $"'{d.Id}'"))}. Indica quale con id_dispositivo.");
        if (!Dispositivi().Any(d => string.Equals(d.Id, dispositivo, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException(
                $"Non c'è nessuna CPU con id '{dispositivo}'. Ci sono: {string.Join(", ", Dispositivi().Select(d => $"'{d.Id}'"))}.");
    }

    CompileOutcome IAmbienteTia.Compila(string projectId, bool soloErrori, string dispositivo)
    {
        var s = Require(projectId);
        Controlla(dispositivo);
        return Compile(s.Pid);
    }

    EsitoExport IAmbienteTia.EsportaBlocco(string projectId, string nomeBlocco, string percorsoAssoluto, string dispositivo)
    {
        var s = Require(projectId);
        Controlla(dispositivo);
        return EsportaBlocco(s.Pid, nomeBlocco, percorsoAssoluto);
    }

    /// <remarks>
    /// La sessione è collegata, ma non c'è nessun progetto in cui scrivere: non inventiamo un esito che
    /// sembri una scrittura.
    /// </remarks>
    EsitoImport IAmbienteTia.ImportaBlocco(string projectId, string percorsoSorgente,
        string bloccoAtteso, string? cartellaArchivio, string dispositivo)
    {
        Require(projectId);
        throw new InvalidOperationException(
            "L'adattatore TIA e' simulato: non c'e' nessun progetto in cui scrivere, e non invento un esito " +
            "che sembri una scrittura. Per importare un blocco serve il TIA Portal vero su questa macchina.");
    }

    /// <remarks>
    /// Stesso criterio dell'importazione: qui non c'è nessun progetto su disco da salvare, e dichiararlo
    /// "salvato" sarebbe mentire.
    /// </remarks>
    EsitoSalvataggio IAmbienteTia.SalvaProgetto(string projectId)
    {
        Require(projectId);
        throw new InvalidOperationException(
            "L'adattatore TIA e' simulato: non c'e' nessun progetto su disco da salvare, e non dichiaro salvato " +
            "quello che non esiste. Per salvare serve il TIA Portal vero su questa macchina.");
    }

    /// <remarks>
    /// Filtra solo per tabella; il dispositivo è ignorato.
    /// </remarks>
    IReadOnlyList<TabellaVariabili> IAmbienteTia.Variabili(string projectId, string dispositivo, string tabella)
    {
        Require(projectId);
        List<TabellaVariabili> tutte = new()
        {
            new TabellaVariabili("Tabella variabili standard", "",
            [
                new VariabilePlc("Marcia_N01", "Bool", "%I0.0", "SIMULATO — consenso di marcia nastro 1"),
                new VariabilePlc("TH_N01", "Bool", "%I0.1", "SIMULATO — termico nastro 1, contatto a riposo chiuso"),
                new VariabilePlc("Livello_Silo", "Int", "%IW64", "SIMULATO — analogica livello silo, 0..27648"),
                new VariabilePlc("Nastro_N01_KM", "Bool", "%Q0.0", "SIMULATO — comando teleruttore nastro 1"),
            ]),
        };
        return tabella.Length == 0
            ? tutte
            : tutte.Where(t => string.Equals(t.Tabella, tabella, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    public IReadOnlyList<TiaBlock> Blocks(int pid) =>
        _blocks.TryGetValue(pid, out var b) ? b : new List<TiaBlock>();

    public CompileOutcome Compile(int pid)
    {
        _compileAttempts[pid] = _compileAttempts.GetValueOrDefault(pid) + 1;
        if (_compileAttempts[pid] <= FailCompilesBeforeSuccess)
            return new CompileOutcome(2, 1,
            [
                "FC_VALVE_OUTPUTS: errore di compilazione — operando 'VLV01_Cmd' non dichiarato nella tabella variabili",
                "FC_VALVE_OUTPUTS: errore di compilazione — tipo incompatibile nell'assegnazione alla riga 44",
                "OB40: avviso preesistente — nessun evento di trigger assegnato"
            ]);
        return new CompileOutcome(0, 1, ["OB40: avviso preesistente — nessun evento di trigger assegnato"]);
    }

    public EsitoExport EsportaBlocco(int pid, string nomeBlocco, string percorsoAssoluto)
    {
        var b = Blocks(pid).FirstOrDefault(b => string.Equals(b.Name, nomeBlocco, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException(
                    $"Blocco '{nomeBlocco}' non presente nel progetto collegato. Blocchi disponibili: {string.Join(", ", Blocks(pid).Select(b => b.Name))}.");

        /* Contenuto minimale, marcato come export simulato nel commento XML. */
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(percorsoAssoluto)!);
        System.IO.File.WriteAllText(percorsoAssoluto,
            $"""
            <?xml version="1.0" encoding="utf-8"?>
            <!-- Export SIMULATO dall'adattatore TIA della V2. Non proviene da TIA Portal reale. -->
            <Document>
              <SW.Blocks.{b.Kind} ID="0">
                <AttributeList>
                  <Name>{b.Name}</Name>
                  <Number>{b.Number}</Number>
                  <ProgrammingLanguage>SCL</ProgrammingLanguage>
                </AttributeList>
              </SW.Blocks.{b.Kind}>
            </Document>
            """.Replace("\r\n", "\n"));
        return new EsitoExport(b.Name, "SCL", new System.IO.FileInfo(percorsoAssoluto).Length);
    }
}
