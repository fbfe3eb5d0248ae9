namespace Zalvoro.V2.Tools;

/// <summary>
/// L'ambiente tiene un'interfaccia finche' nessuno decide se TIA e' disponibile. Senza questa classe
/// quella scelta non la fa nessuno e si torna alla simulazione per default. E' la scelta giusta quando
/// il Zalvoro gira gia' su una macchina con TIA: una risposta finta in quel caso e' peggio di un errore.
///
/// Rifiuta alla radice ogni operazione: non e' un ambiente parziale ne' un simulatore, e' il segnale che
/// manca un TIA raggiungibile e che l'operatore deve capirlo <i>prima</i>, non dopo una sessione di prova
/// che ha prodotto progetti fittizi.
/// </summary>
public sealed class AmbienteTiaAssente : IAmbienteTia
{
    private readonly string motivoAssenza;

    public AmbienteTiaAssente(string motivo) { motivoAssenza = motivo; }
    public bool Simulato => false;
    public string Provenienza => "nessun TIA disponibile su questa macchina";
    public string Versione => "";
    public string? HangOnPhysicalTool => null;
    public string Motivo => motivoAssenza;

    private InvalidOperationException Fermo() =>
        new($"{motivoAssenza} Finch\u00e9 resta cos\u00ec, gli strumenti TIA non sono disponibili. " +
            "Se vuoi lavorare comunque su una simulazione, accendi \u00abtia.simulato\u00bb nelle impostazioni: " +
            "cos\u00ec \u00e8 una scelta, e ogni risultato lo dichiara.");

    public IReadOnlyList<TiaSession> Sessioni() => throw Fermo();
    public IReadOnlyList<DispositivoTia> Dispositivi(string projectId) => throw Fermo();
    public TiaSession? Attached(string projectId) => null;
    public TiaSession Attach(string projectId, int pid, string projectPath) => throw Fermo();
    public void Detach(string projectId) { }
    public TiaSession Require(string projectId) => throw Fermo();
    public IReadOnlyList<TiaBlock> Blocchi(string projectId, string dispositivo = "") => throw Fermo();
    public CompileOutcome Compila(string projectId, bool soloErrori = false, string dispositivo = "") => throw Fermo();
    public EsitoExport EsportaBlocco(string projectId, string nomeBlocco, string percorsoAssoluto,
                                     string dispositivo = "") => throw Fermo();
    public EsitoImport ImportaBlocco(string projectId, string percorsoSorgente, string bloccoAtteso,
                                     string cartellaArchivio, string dispositivo = "") => throw Fermo();
    public IReadOnlyList<TabellaVariabili> Variabili(string projectId, string dispositivo = "",
                                                     string tabella = "") => throw Fermo();
    public EsitoSalvataggio SalvaProgetto(string projectId) => throw Fermo();
}
